/*
 * Holds a SIP message's headers as typed objects and turns them to and from name/value text.
 * SipHeaders.AddHeader maps each incoming name, long or compact form, to a canonical name and
 * either parses the value into a typed header (Via, From/To, CSeq, Contact and the rest) or keeps
 * it in Others. ToHttpHeaders writes everything back out in a fixed order. Clone rebuilds a copy
 * by feeding that output back through AddHeader. The header classes split their text on ';', '<',
 * '>' and spaces, and leave parameter parsing to SipParameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
    /// <summary>A header kept as its text.</summary>
    public class SipValueHeader
    {
        public SipValueHeader(string value) { Value = value; }
        public string Value { get; set; }
        public override string ToString() { return Value; }
    }

    /// <summary>A header of the form "value;param=x" (Event, Content-Type).</summary>
    public class SipParameterHeader : SipValueHeader
    {
        public SipParameterHeader(string value) : base(value) { }

        /// <summary>The value without its parameters.</summary>
        public string ParamterLessValue
        {
            get
            {
                // A null Value reads as empty, so this never throws; "application/dtmf-relay;x=1"
                // gives "application/dtmf-relay", and " text/plain " gives "text/plain".
                string v = Value ?? "";
                int semi = v.IndexOf(';');
                return (semi < 0 ? v : v.Substring(0, semi)).Trim();
            }
        }
    }

    public class ContentTypeHeader : SipParameterHeader
    {
        public ContentTypeHeader(string value) : base(value) { }
        /// <summary>
        /// Both checks compare the value without parameters and ignore case, so "Application/DTMF;
        /// charset=x" still counts as DTMF.
        /// </summary>
        public bool IsDtmf { get { return ParamterLessValue.Equals("application/dtmf-relay", StringComparison.OrdinalIgnoreCase) || ParamterLessValue.Equals("application/dtmf", StringComparison.OrdinalIgnoreCase); } }
        public bool IsPlainText { get { return ParamterLessValue.Equals("text/plain", StringComparison.OrdinalIgnoreCase); } }
    }

    /// <summary>WWW-Authenticate / Proxy-Authenticate: the challenge and its realm.</summary>
    public class AuthenticateHeader : SipValueHeader
    {
        public AuthenticateHeader(string value) : base(value) { }
        public string Realm { get { return DigestParameter(Value, "realm"); } }

        /// <summary>A parameter of a digest challenge or answer (quotes removed), or null.</summary>
        public static string DigestParameter(string text, string name)
        {
            if (text == null)
                return null;
            // Walks every case-insensitive hit of name and accepts only one that starts the text
            // or follows a space or comma. For example, "xrealm=a" is not read as realm.
            int i = 0;
            while ((i = text.IndexOf(name, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                bool start = i == 0 || text[i - 1] == ' ' || text[i - 1] == ',';
                // Spaces are allowed between the name and '='. A hit followed by anything else,
                // such as "realmx=", is skipped and the search goes on after it.
                int eq = i + name.Length;
                while (eq < text.Length && text[eq] == ' ') eq++;
                if (start && eq < text.Length && text[eq] == '=')
                {
                    int v = eq + 1;
                    while (v < text.Length && text[v] == ' ') v++;
                    // For "Digest realm=\"a.b\", nonce=\"n\"" the realm is found after a space and
                    // the quoted text a.b is returned. If the closing quote is missing, everything
                    // after the opening quote is returned.
                    if (v < text.Length && text[v] == '"')
                    {
                        int end = text.IndexOf('"', v + 1);
                        return end < 0 ? text.Substring(v + 1) : text.Substring(v + 1, end - v - 1);
                    }
                    // An unquoted value runs to the next comma and is trimmed, so "algorithm=MD5,
                    // qop=auth" gives "MD5" for algorithm.
                    int comma = text.IndexOf(',', v);
                    return (comma < 0 ? text.Substring(v) : text.Substring(v, comma - v)).Trim();
                }
                i += name.Length;
            }
            return null;
        }
    }

    /// <summary>From, To, Contact, Refer-To style header: [display] &lt;uri&gt;;parameters.</summary>
    public class SipAddressHeader
    {
        public SipAddressHeader(string text)
        {
            Parameters = new SipParameters();
            text = (text ?? "").Trim();
            // "Alice <sip:a@h>;tag=1" gives DisplayName "Alice", Uri "sip:a@h" and paramText
            // ";tag=1". If there is no '>', the URI runs to the end of the text.
            int lt = text.IndexOf('<');
            string paramText = null;
            if (lt >= 0)
            {
                int gt = text.IndexOf('>', lt);
                DisplayName = text.Substring(0, lt).Trim();
                Uri = new SipURI(text.Substring(lt + 1, (gt < 0 ? text.Length : gt) - lt - 1));
                // Text after '>' is parsed as parameters only if it contains a ';'. Everything
                // before the first ';' in it is dropped.
                if (gt >= 0 && gt + 1 < text.Length)
                    paramText = text.Substring(gt + 1);
            }
            else
            {
                // Without angle brackets, the first ';' ends the URI. So in "sip:a@h;tag=1", tag
                // becomes a header parameter and not a URI parameter.
                int semi = text.IndexOf(';');
                Uri = new SipURI(semi < 0 ? text : text.Substring(0, semi));
                if (semi >= 0)
                    paramText = text.Substring(semi);
            }
            if (paramText != null)
            {
                int s = paramText.IndexOf(';');
                if (s >= 0)
                    Parameters.Parse(paramText.Substring(s + 1));
            }
        }

        public SipAddressHeader(SipURI uri)
        {
            Uri = uri;
            Parameters = new SipParameters();
        }

        public string DisplayName { get; set; }
        public SipURI Uri { get; set; }
        public SipParameters Parameters { get; private set; }

        public override string ToString()
        {
            // Angle brackets are always written, so a header parsed from a bare URI is sent back
            // in the bracketed form.
            return (string.IsNullOrEmpty(DisplayName) ? "" : DisplayName + " ") + "<" + Uri + ">" + Parameters;
        }
    }

    /// <summary>Via: SIP/2.0/UDP host:port;branch=...</summary>
    public class ViaHeader
    {
        public ViaHeader(string text)
        {
            Parameters = new SipParameters();
            text = (text ?? "").Trim();
            // Parameters are split off at the first ';' before the head is split at its first
            // space. "SIP/2.0/UDP host:5060;branch=z1" gives Protocol "SIP/2.0/UDP", SentBy
            // "host:5060" and branch z1.
            int semi = text.IndexOf(';');
            string head = semi < 0 ? text : text.Substring(0, semi);
            if (semi >= 0)
                Parameters.Parse(text.Substring(semi + 1));
            int sp = head.IndexOf(' ');
            Protocol = sp < 0 ? head : head.Substring(0, sp).Trim();
            SentBy = sp < 0 ? "" : head.Substring(sp + 1).Trim();
        }

        public ViaHeader(string protocol, string sentBy, string branch)
        {
            Parameters = new SipParameters();
            Protocol = protocol;
            SentBy = sentBy;
            Parameters.Branch = branch;
        }

        public string Protocol { get; set; }
        public string SentBy { get; set; }
        public SipParameters Parameters { get; private set; }
        /// <summary>
        /// Only the end of Protocol is checked, so "SIP/2.0/udp" also counts as UDP.
        /// </summary>
        public bool Udp { get { return Protocol.EndsWith("UDP", StringComparison.OrdinalIgnoreCase); } }

        public override string ToString() { return Protocol + " " + SentBy + Parameters; }
    }

    /// <summary>CSeq: sequence number and method.</summary>
    public partial class CSeqHeader
    {
        public CSeqHeader(string text)
        {
            // Spaces and tabs both separate the parts, and runs of them count as one. "42  invite"
            // gives Sequence 42 and Verb "INVITE".
            string[] parts = (text ?? "").Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int seq;
            // A missing or non-numeric sequence becomes 0, not an error.
            Sequence = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out seq) ? seq : 0;
            Verb = parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
        }

        public int Sequence { get; set; }
        public string Verb { get; set; }

        public void Increment() { Sequence++; }

        public override string ToString() { return Sequence.ToString(CultureInfo.InvariantCulture) + " " + Verb; }
    }

    /// <summary>A header with a SIP address and its parameters (Refer-To, Referred-By...): Uri.</summary>
    public partial class IdentityHeader : SipAddressHeader
    {
        public IdentityHeader(string text) : base(text) { }

        /// <summary>The SIP URI, or null when the header names something else (e.g. a web page).</summary>
        public new SipURI Uri { get { return base.Uri.IsValid ? base.Uri : null; } }
    }

    /// <summary>Replaces: call-id;to-tag=x;from-tag=y (RFC 3891); DialogKey as SipDialog keys its dialogs.</summary>
    public partial class ReplacesHeader
    {
        [Obsolete]
        public const string HeaderName = "Replaces";

        public ReplacesHeader(string text)
        {
            // The call-id is the text before the first ';'. The same tail is parsed for the tags,
            // so "abc@h;to-tag=1;from-tag=2" gives CallId "abc@h", ToTag "1" and FromTag "2".
            SipParameterHeader h = new SipParameterHeader(text);
            SipParameters p = new SipParameters();
            int semi = (text ?? "").IndexOf(';');
            if (semi >= 0)
                p.Parse(text.Substring(semi + 1));
            CallId = h.ParamterLessValue;
            ToTag = p["to-tag"];
            FromTag = p["from-tag"];
        }

        public string CallId { get; private set; }
        public string ToTag { get; private set; }
        public string FromTag { get; private set; }

        /// <summary>The replaced dialog as seen from this side: our tag is the to-tag.</summary>
        public string DialogKey { get { return SipDialog.MakeKey(CallId, ToTag, FromTag); } }
    }

    /// <summary>The headers of a SIP message: the ones the stack reads by name, and the others in order.</summary>
    public class SipHeaders
    {
        /// <summary>
        /// AllowEvents and ContentType start as objects holding a null value, not as null.
        /// ToHttpHeaders reads their Value without a null check and skips them while it is empty.
        /// </summary>
        public SipHeaders()
        {
            Via = new List<ViaHeader>();
            Contact = new List<SipAddressHeader>();
            Others = new HttpHeaderCollection();
            AllowEvents = new SipValueHeader(null);
            ContentType = new ContentTypeHeader(null);
            // -1 marks a missing Expires, so an Expires of 0 can still be sent.
            Expires = -1;
        }

        public List<ViaHeader> Via { get; private set; }
        public SipAddressHeader From { get; set; }
        public SipAddressHeader To { get; set; }
        public SipValueHeader CallID { get; set; }
        public CSeqHeader CSeq { get; set; }
        public List<SipAddressHeader> Contact { get; private set; }
        /// <summary>-1 when the message has none.</summary>
        public int Expires { get; set; }
        public SipParameterHeader Event { get; set; }
        public SipValueHeader ReferTo { get; set; }
        public ContentTypeHeader ContentType { get; set; }
        public SipValueHeader AllowEvents { get; set; }
        public AuthenticateHeader WWWAuthenticate { get; set; }
        public AuthenticateHeader ProxyAuthenticate { get; set; }
        public SipValueHeader Authorization { get; set; }
        public SipValueHeader ProxyAuthorization { get; set; }
        public HttpHeaderCollection Others { get; private set; }

        /// <summary>Adds a header by name, into its typed place when it has one.</summary>
        public void AddHeader(string name, string value)
        {
            // Via and Contact add to their lists. Every other typed header replaces the one
            // already held, so a repeated From keeps only the last value. The value must be
            // non-null, because most branches trim it.
            switch (Canonical(name))
            {
                case "via":
                    foreach (string v in SplitList(value))
                        Via.Add(new ViaHeader(v));
                    break;
                case "from": From = new SipAddressHeader(value); break;
                case "to": To = new SipAddressHeader(value); break;
                case "call-id": CallID = new SipValueHeader(value.Trim()); break;
                case "cseq": CSeq = new CSeqHeader(value); break;
                case "contact":
                    // One header line may carry several comma-separated entries. A "*" entry adds
                    // no Contact.
                    foreach (string v in SplitList(value))
                        if (v.Trim() != "*")
                            Contact.Add(new SipAddressHeader(v));
                    break;
                case "expires":
                    int e;
                    // Parsing uses the current culture here. Text that does not parse resets
                    // Expires to -1.
                    Expires = int.TryParse(value.Trim(), out e) ? e : -1;
                    break;
                case "event": Event = new SipParameterHeader(value.Trim()); break;
                case "refer-to": ReferTo = new SipValueHeader(value.Trim()); break;
                case "content-type": ContentType = new ContentTypeHeader(value.Trim()); break;
                case "allow-events": AllowEvents = new SipValueHeader(value.Trim()); break;
                case "www-authenticate": WWWAuthenticate = new AuthenticateHeader(value.Trim()); break;
                case "proxy-authenticate": ProxyAuthenticate = new AuthenticateHeader(value.Trim()); break;
                case "authorization": Authorization = new SipValueHeader(value.Trim()); break;
                case "proxy-authorization": ProxyAuthorization = new SipValueHeader(value.Trim()); break;
                // Content-Length is read and dropped, so it never appears in Others or in
                // ToHttpHeaders.
                case "content-length": break;
                // Others keeps the name exactly as received, so compact or oddly cased names of
                // untyped headers are stored and later sent unchanged.
                default: Others.Add(name, value.Trim()); break;
            }
        }

        /// <summary>The header of that name as name and text, or null.</summary>
        public IHttpHeader Get(string name)
        {
            // Only the six cases below are read from typed properties. Any other name, including
            // Via or From, is looked up in Others using the name as given, not the canonical form.
            string c = Canonical(name);
            string value = null;
            switch (c)
            {
                case "authorization": value = Authorization == null ? null : Authorization.Value; break;
                case "proxy-authorization": value = ProxyAuthorization == null ? null : ProxyAuthorization.Value; break;
                case "www-authenticate": value = WWWAuthenticate == null ? null : WWWAuthenticate.Value; break;
                case "proxy-authenticate": value = ProxyAuthenticate == null ? null : ProxyAuthenticate.Value; break;
                case "refer-to": value = ReferTo == null ? null : ReferTo.Value; break;
                case "event": value = Event == null ? null : Event.Value; break;
                default: return Others[name];
            }
            // The result carries the caller's spelling of the name and is built fresh on each
            // call.
            return value == null ? null : new HttpHeader(name, value);
        }

        public void Remove(string name)
        {
            // Remove follows the same split as Get. Names outside these cases only affect Others.
            switch (Canonical(name))
            {
                case "authorization": Authorization = null; break;
                case "proxy-authorization": ProxyAuthorization = null; break;
                case "refer-to": ReferTo = null; break;
                case "event": Event = null; break;
                case "expires": Expires = -1; break;
                default: Others.Remove(name); break;
            }
        }

        private static string Canonical(string name)
        {
            // Compact one-letter SIP names map to their full names, so "i" and "Call-ID" both
            // reach the "call-id" case. Other names are only trimmed and lower-cased.
            string n = name.Trim().ToLowerInvariant();
            switch (n)
            {
                case "v": return "via";
                case "f": return "from";
                case "t": return "to";
                case "i": return "call-id";
                case "m": return "contact";
                case "c": return "content-type";
                case "l": return "content-length";
                case "o": return "event";
                case "r": return "refer-to";
                case "u": return "allow-events";
                default: return n;
            }
        }

        /// <summary>Splits a comma-separated header list, leaving commas inside quotes and angle brackets.</summary>
        private static IEnumerable<string> SplitList(string value)
        {
            // depth counts open angle brackets and quoted toggles at every '"'. A comma splits the
            // list only outside both, so "<sip:a@h>, \"Doe, J\" <sip:b@h;x=1,2>" gives two
            // entries.
            int depth = 0;
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '"') quoted = !quoted;
                else if (!quoted && ch == '<') depth++;
                else if (!quoted && ch == '>') depth--;
                else if (!quoted && depth == 0 && ch == ',')
                {
                    // Adjacent commas produce an empty entry. A trailing comma adds nothing,
                    // because the check after the loop needs text after the last split.
                    yield return value.Substring(start, i - start).Trim();
                    start = i + 1;
                }
            }
            if (start < value.Length)
                yield return value.Substring(start).Trim();
        }

        public SipHeaders Clone()
        {
            // The copy is built by rendering the headers and parsing them again, so it shares no
            // header objects with this one. Anything the round trip drops, such as Contact "*" or
            // Content-Length, stays dropped.
            SipHeaders c = new SipHeaders();
            foreach (HttpHeader h in ToHttpHeaders())
                c.AddHeader(h.Name, h.Value);
            return c;
        }

        /// <summary>All headers in the order they are sent.</summary>
        public HttpHeaderCollection ToHttpHeaders()
        {
            // Via comes first and Content-Type last, after the untyped headers. Each Via and each
            // Contact becomes its own header line, not a comma list.
            HttpHeaderCollection h = new HttpHeaderCollection();
            foreach (ViaHeader v in Via) h.Add("Via", v.ToString());
            if (From != null) h.Add("From", From.ToString());
            if (To != null) h.Add("To", To.ToString());
            if (CallID != null) h.Add("Call-ID", CallID.Value);
            if (CSeq != null) h.Add("CSeq", CSeq.ToString());
            foreach (SipAddressHeader c in Contact) h.Add("Contact", c.ToString());
            if (Expires >= 0) h.Add("Expires", Expires.ToString(CultureInfo.InvariantCulture));
            if (Event != null) h.Add("Event", Event.Value);
            if (ReferTo != null) h.Add("Refer-To", ReferTo.Value);
            if (!string.IsNullOrEmpty(AllowEvents.Value)) h.Add("Allow-Events", AllowEvents.Value);
            if (WWWAuthenticate != null) h.Add("WWW-Authenticate", WWWAuthenticate.Value);
            if (ProxyAuthenticate != null) h.Add("Proxy-Authenticate", ProxyAuthenticate.Value);
            if (Authorization != null) h.Add("Authorization", Authorization.Value);
            if (ProxyAuthorization != null) h.Add("Proxy-Authorization", ProxyAuthorization.Value);
            foreach (HttpHeader o in Others) h.Add(o.Name, o.Value);
            if (!string.IsNullOrEmpty(ContentType.Value)) h.Add("Content-Type", ContentType.Value);
            return h;
        }
    }
}
