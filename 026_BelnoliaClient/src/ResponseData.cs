/*
 * Turns a reply from the web service into a key/value map sorted by key, keeping its status code
 * and raw text beside it. Each non-empty line of the reply becomes one entry, and Valid reports
 * whether the status is 200 or 204.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Belnolia.Client
{
    /// <summary>
    /// Generic handler for a response from the web service.
    /// </summary>
    public class ResponseData : SortedDictionary<string, string>
    {
        /// <summary>
        /// One shared instance with status 403 and no entries, returned by Forbidden; every caller
        /// gets the same object, so any entry added to it is seen by all.
        /// </summary>
        private static ResponseData m_Forbidden = new ResponseData(403);

        protected int m_StatusCode;
        protected string m_RawResponse;

        public static ResponseData Forbidden { get { return ResponseData.m_Forbidden; } }

        private ResponseData()
        {
        }


        internal ResponseData(int statusCode)
            : this(statusCode, null)
        {
        }

        internal ResponseData(int statusCode, string rawResponse)
            : this(statusCode, rawResponse, false)
        {
        }

        /// <summary>
        /// Ordinal comparison sorts keys by character code, so uppercase keys come before lowercase
        /// ones whatever the culture.
        /// </summary>
        static ResponseKeyComparer m_Comparer = new ResponseKeyComparer();

        class ResponseKeyComparer : IComparer<string>
        {
            #region IComparer<string> Members

            public int Compare(string x, string y)
            {
                return string.CompareOrdinal(x, y);
            }

            #endregion
        }

        internal ResponseData(int statusCode, string rawResponse, bool rawOnly)
            : base(m_Comparer)
        {
            m_StatusCode = statusCode;
            m_RawResponse = rawResponse;

            // With rawOnly the text is kept unparsed. Otherwise the reply is split into lines on
            // ProtocolOptions.LineSeparator, dropping empty ones, and each line is split at its
            // first ValueSeparator only, so a value may itself contain the separator. A line
            // without a separator becomes a key with a null value, and a repeated key makes Add
            // throw ArgumentException.
            if (!rawOnly && !String.IsNullOrEmpty(rawResponse))
            {
                string[] tokens = rawResponse.Split(ProtocolOptions.LineSeparator, StringSplitOptions.RemoveEmptyEntries);
                foreach (string token in tokens)
                {
                    var elements = token.Split(ProtocolOptions.ValueSeparator, 2);

                    this.Add(elements[0], (elements.Length > 1) ? elements[1] : null);
                }
            }
        }

        public int StatusCode
        {
            get
            {
                return m_StatusCode;
            }
        }

        public string RawResponse
        {
            get
            {
                return m_RawResponse;
            }
        }

        public bool Valid
        {
            get
            {
                return (m_StatusCode == 200) || (m_StatusCode == 204);
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (var keyValue in this)
            {
                // A key without a value is written alone through AppendLine, which ends with
                // Environment.NewLine, while a pair ends with a bare line feed; keys and values
                // are both unescaped.
                if (keyValue.Value == null)
                {
                    sb.AppendLine(Microsoft.JScript.GlobalObject.unescape(keyValue.Key));
                }
                else
                {
                    sb.AppendFormat("{0}={1}\n", Microsoft.JScript.GlobalObject.unescape(keyValue.Key), Microsoft.JScript.GlobalObject.unescape(keyValue.Value));
                }
            }

            return sb.ToString();
        }
    }
}
