using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Belnolia.Client
{
    /// <summary>
    /// Real time state of an agent.
    /// </summary>
    public class AgentRealtimeState
    {
        public string AgentId;
        public string Account;
        public string Description;
        public int State;
        public string StateDescription;
        public string VoiceStateDescription;
        public string ChatStateDescription;
        public string MailStateDescription;
        public bool VoiceAvailable;
        public bool ChatAvailable;
        public bool MailAvailable;
        private HttpLink m_ClientLink;

        public AgentRealtimeState(HttpLink clientLink, string agentId)
        {
            m_ClientLink = clientLink;
            AgentId = agentId;
        }

        /// <summary>
        /// Requests some information related to agent.
        /// </summary>
        public string GetPrivateInfo(string key)
        {
            // The request body is three CRLF-separated lines: 7, the agent id, then the key.
            // Neither the id nor the key is escaped.
            string request = 7.ToString() + "\r\n" +
                              AgentId + "\r\n" +
                              key;

            var data = m_ClientLink.GetResponseData(m_ClientLink.BuildRequest("~getinfo&fmt=uri", null, request));

            // The reply carries key=value with the value escaped like the one SetPrivateInfo sends.
            string value;
            if (data.Valid && data.TryGetValue(key, out value) && value != null)
                return Microsoft.JScript.GlobalObject.unescape(value);
            return null;
        }

        /// <summary>
        /// Sets or changes some information related to agent.
        /// </summary>
        public void SetPrivateInfo(string key, string value)
        {
            // Same layout plus a fourth line with the value, escaped with JScript escape so line
            // breaks in it cannot split the body; "a b" becomes "a%20b".
            string request = 7.ToString() + "\r\n" +
                              AgentId + "\r\n" +
                              key + "\r\n" +
                              Microsoft.JScript.GlobalObject.escape(value);

            var data = m_ClientLink.GetResponseData(m_ClientLink.BuildRequest("~setinfo&fmt=uri", null, request));
        }
    }

    /// <summary>
    /// List of agents that can be supervised.
    /// </summary>
    public class AgentRealtimeStateCollection : System.Collections.ObjectModel.KeyedCollection<string, AgentRealtimeState>
    {
        #region KeyedCollection<string,AgentRealtimeState> Members

        /// <summary>
        /// Keyed by AgentId; adding a second agent with the same id throws ArgumentException.
        /// </summary>
        protected override string GetKeyForItem(AgentRealtimeState item)
        {
            return item.AgentId;
        }

        #endregion
    }
}
