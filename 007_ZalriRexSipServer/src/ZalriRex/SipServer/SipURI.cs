/*
 * Parses and prints SIP URIs and their ";name=value" parameter lists. A SipURI is built from text,
 * which may be a bare URI or a name-addr with the URI inside angle brackets. The constructor takes
 * the text apart from the outside in: first the "?" headers, then the ";" parameters, then the
 * "user:password@" part and the port. What is left is the host. SipParameters keeps its pairs in
 * insertion order and is shared by URIs and headers; ToString on either type writes the parts back
 * in the same layout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
    /// <summary>The parameters of a SIP URI or header (";name=value"), names case-insensitive, in order.</summary>
    public class SipParameters
    {
        /// <summary>
        /// Kept as a list rather than a dictionary so the order in which parameters were read or
        /// set is kept when printed. Parse does not merge duplicates, so a name can appear more
        /// than once.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> m_Values = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Lookup ignores case and returns the first pair with a matching name. Absent gives null;
        /// a flag parameter such as ";lr" gives an empty string.
        /// </summary>
        public string this[string name]
        {
            get
            {
                foreach (KeyValuePair<string, string> p in m_Values)
                    if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase))
                        return p.Value ?? string.Empty;
                return null;
            }
            // Setting removes every pair with the name, in any case, and then appends the new pair
            // at the end, so a changed parameter moves last. Setting null just removes it.
            set
            {
                m_Values.RemoveAll(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
                if (value != null)
                    m_Values.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        public string Tag { get { return this["tag"]; } set { this["tag"] = value; } }
        public string Branch { get { return this["branch"]; } set { this["branch"] = value; } }
        public string Transport { get { return this["transport"]; } set { this["transport"] = value; } }
        public string Received { get { return this["received"]; } set { this["received"] = value; } }
        public string RPort { get { return this["rport"]; } set { this["rport"] = value; } }

        /// <summary>Reads ";a=b;c" (the text after the first ';').</summary>
        public void Parse(string text)
        {
            foreach (string part in text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits, so ";a=b=c" reads as name "a" with value "b=c".
                int eq = part.IndexOf('=');
                if (eq < 0)
                    m_Values.Add(new KeyValuePair<string, string>(part.Trim(), string.Empty));
                else
                    m_Values.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
            }
        }

        public SipParameters Clone()
        {
            SipParameters copy = new SipParameters();
            // KeyValuePair is a struct of immutable strings, so the copy's list can change without
            // affecting this one.
            copy.m_Values.AddRange(m_Values);
            return copy;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> p in m_Values)
            {
                sb.Append(';').Append(p.Key);
                // An empty value prints as a bare flag, so a parameter set to "" comes back as
                // ";name" with no "=".
                if (!string.IsNullOrEmpty(p.Value))
                    sb.Append('=').Append(p.Value);
            }
            return sb.ToString();
        }
    }

    /// <summary>A sip: or sips: URI: sip:user@host:port;parameters?headers.</summary>
    public partial class SipURI
    {
        public SipURI(string text)
        {
            Parameters = new SipParameters();
            Headers = new HttpHeaderCollection();
            if (string.IsNullOrEmpty(text))
                return;
            text = text.Trim();
            // For "\"Bob\" <sip:bob@host>" only the text between '<' and the next '>' is kept;
            // with no closing '>' the rest of the text is used.
            int lt = text.IndexOf('<');
            if (lt >= 0)
            {
                int gt = text.IndexOf('>', lt);
                text = gt > lt ? text.Substring(lt + 1, gt - lt - 1) : text.Substring(lt + 1);
            }
            string scheme;
            if (text.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            {
                scheme = "sips";
                Secure = true;
            }
            else if (text.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                scheme = "sip";
            else
                return;
            string rest = text.Substring(scheme.Length + 1);
            int q = rest.IndexOf('?');
            if (q >= 0)
            {
                // Header pairs without a name before '=' are dropped; names and values are
                // percent-decoded.
                foreach (string h in rest.Substring(q + 1).Split('&'))
                {
                    int eq = h.IndexOf('=');
                    if (eq > 0)
                        Headers.Add(Uri.UnescapeDataString(h.Substring(0, eq)), Uri.UnescapeDataString(h.Substring(eq + 1)));
                }
                rest = rest.Substring(0, q);
            }
            int semi = rest.IndexOf(';');
            // The '@' is searched for only before the first ';'. In "sip:bob@host;transport=tcp",
            // semi is 12, and searching back from there finds at = 3.
            int at = rest.LastIndexOf('@', semi < 0 ? rest.Length - 1 : semi);
            if (semi >= 0 && semi < at)
                semi = rest.IndexOf(';', at);
            if (semi >= 0)
            {
                Parameters.Parse(rest.Substring(semi + 1));
                rest = rest.Substring(0, semi);
            }
            // A password is taken only when the user part has a ':'; otherwise Password stays null
            // so ToString writes no ':'.
            if (at >= 0)
            {
                string userInfo = rest.Substring(0, at);
                int colon = userInfo.IndexOf(':');
                User = colon >= 0 ? userInfo.Substring(0, colon) : userInfo;
                Password = colon >= 0 ? userInfo.Substring(colon + 1) : null;
                rest = rest.Substring(at + 1);
            }
            // Taking the last ':' and requiring it to come after any ']' keeps IPv6 literals
            // whole. For "[::1]:5060" the port is 5060 and the host is "[::1]"; for "[::1]" the
            // last ':' sits before ']', so no port is taken.
            int pc = rest.LastIndexOf(':');
            if (pc > 0 && rest.IndexOf(']') < pc)
            {
                int port;
                // A non-numeric port stops parsing here, leaving Host null and IsValid false.
                if (!int.TryParse(rest.Substring(pc + 1), out port))
                    return;
                Port = port;
                rest = rest.Substring(0, pc);
            }
            Host = rest;
            IsValid = Host.Length > 0;
        }

        public bool IsValid { get; private set; }
        public bool Secure { get; private set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Host { get; set; }
        /// <summary>0 when the URI names no port.</summary>
        public int Port { get; set; }
        public SipParameters Parameters { get; private set; }
        public HttpHeaderCollection Headers { get; private set; }

        /// <summary>The URI reduced to scheme, user, host and port, as devices and registrations are keyed.</summary>
        public string CanonicalForm
        {
            get
            {
                return (Secure ? "sips:" : "sip:") + (string.IsNullOrEmpty(User) ? "" : User + "@") + (Host ?? "").ToLowerInvariant() + (Port > 0 ? ":" + Port : "");
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(Secure ? "sips:" : "sip:");
            if (!string.IsNullOrEmpty(User))
            {
                sb.Append(User);
                // The password is written only when there is a user to attach it to.
                if (Password != null)
                    sb.Append(':').Append(Password);
                sb.Append('@');
            }
            sb.Append(Host);
            if (Port > 0)
                sb.Append(':').Append(Port);
            // Parameters are written as stored, without escaping; only the header names and values
            // are percent-encoded.
            sb.Append(Parameters.ToString());
            bool first = true;
            foreach (HttpHeader h in Headers)
            {
                sb.Append(first ? '?' : '&').Append(Uri.EscapeDataString(h.Name)).Append('=').Append(Uri.EscapeDataString(h.Value ?? ""));
                first = false;
            }
            return sb.ToString();
        }
    }
}
