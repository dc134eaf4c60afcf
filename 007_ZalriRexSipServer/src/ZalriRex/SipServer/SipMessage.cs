/*
 * Turns raw bytes into SIP request or response objects and back, and builds new requests and
 * responses from existing ones. Parse reads the start line to choose between request and response,
 * joins folded header lines and copies the body bytes. It rejects anything without Via, CSeq,
 * Call-ID, From and To, so the rest of the code can read those headers without checks. ToBytes
 * writes the message back out with a Content-Length taken from Body. FromUri, FromOther and Derive
 * build outgoing requests, and the SipResponse constructor copies the routing headers from the
 * request it answers. GetHashString caches a key from Call-ID, CSeq and the To tag, so RemoveHash
 * or UnPrepare must run after those headers change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
    /// <summary>A SIP request or response: start line, headers, body, and where it came from or goes to.</summary>
    public abstract partial class SipMessage
    {
        /// <summary>
        /// Cached result of GetHashString. It is null until first asked for, and again after
        /// RemoveHash.
        /// </summary>
        private string m_Hash;

        protected SipMessage()
        {
            SipHeaders = new SipHeaders();
            // Local time at construction. For a received message this is when it was parsed, and
            // Expired measures from this point.
            CreatedAt = DateTime.Now;
        }

        public SipHeaders SipHeaders { get; protected set; }
        /// <summary>
        /// Each access wraps the same SipHeaders in a new view, so a Remove through the view
        /// changes this message.
        /// </summary>
        public SipHeaderView Headers { get { return new SipHeaderView(SipHeaders); } }
        public byte[] Body { get; set; }
        /// <summary>The transaction this message belongs to.</summary>
        public object Transaction { get; set; }
        public SipDialog Dialog { get; set; }
        public DateTime CreatedAt { get; protected set; }
        /// <summary>True for a message that came from the network, false for one this side builds.</summary>
        public bool IsReceived { get; set; }
        /// <summary>The peer: where a received message came from, where a sent one goes.</summary>
        public IPEndPoint RemoteEndPoint { get; set; }
        /// <summary>The channel it came in or goes out on.</summary>
        public ChannelSettings Channel { get; set; }

        /// <summary>Names the transaction exchange: Call-ID, CSeq and the To tag.</summary>
        public string GetHashString()
        {
            // The key is built once and kept, so later edits to Call-ID, CSeq or To are not seen
            // until RemoveHash. A missing Call-ID or To tag adds an empty part, e.g. "abc@host|1
            // INVITE|" for a request whose To has no tag yet.
            if (m_Hash == null)
                m_Hash = (SipHeaders.CallID == null ? "" : SipHeaders.CallID.Value) + "|" + SipHeaders.CSeq + "|" + (SipHeaders.To == null ? "" : SipHeaders.To.Parameters.Tag);
            return m_Hash;
        }

        public void RemoveHash()
        {
            m_Hash = null;
        }

        protected abstract string StartLine { get; }

        public byte[] ToBytes()
        {
            StringBuilder sb = new StringBuilder();
            // The order is start line, each header as "Name: value", a Content-Length, then the
            // blank line. Only the head is text.
            sb.Append(StartLine).Append("\r\n");
            foreach (HttpHeader h in SipHeaders.ToHttpHeaders())
                sb.Append(h.Name).Append(": ").Append(h.Value).Append("\r\n");
            // Content-Length counts body bytes, not characters. It stays correct for non-ASCII
            // content because the body is appended as raw bytes, and it is 0 when Body is null.
            sb.Append("Content-Length: ").Append(Body == null ? 0 : Body.Length).Append("\r\n\r\n");
            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            // When there is no body, the encoded head is returned as it is, with no extra copy.
            if (Body == null || Body.Length == 0)
                return head;
            byte[] all = new byte[head.Length + Body.Length];
            Buffer.BlockCopy(head, 0, all, 0, head.Length);
            Buffer.BlockCopy(Body, 0, all, head.Length, Body.Length);
            return all;
        }

        public override string ToString()
        {
            // The whole message, body included, is decoded as UTF-8. A body that is not valid
            // UTF-8 shows replacement characters here, but ToBytes still holds the exact bytes.
            return Encoding.UTF8.GetString(ToBytes());
        }

        /// <summary>Reads one message; null when it is not SIP.</summary>
        public static SipMessage Parse(byte[] data, int length)
        {
            // The text is only used to find the head. The body is later copied from the original
            // byte array, so its exact bytes are kept.
            string text = Encoding.UTF8.GetString(data, 0, length);
            // The CRLF CRLF separator is tried first and a bare LF LF second. sepLength records
            // which one matched so the body offset comes out right. If neither is found, all the
            // data is treated as head and the message gets no body.
            int headEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int sepLength = 4;
            if (headEnd < 0)
            {
                headEnd = text.IndexOf("\n\n", StringComparison.Ordinal);
                sepLength = 2;
            }
            string head = headEnd < 0 ? text : text.Substring(0, headEnd);
            // CRLF is turned into LF so both line-ending styles split the same way.
            string[] lines = head.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0)
                return null;
            // The limit of 3 keeps the spaces in a reason phrase. "SIP/2.0 486 Busy Here" gives
            // ["SIP/2.0", "486", "Busy Here"], and "INVITE sip:a@b SIP/2.0" gives method, URI and
            // version.
            string[] start = lines[0].Split(new char[] { ' ' }, 3);
            if (start.Length < 3)
                return null;
            SipMessage message;
            if (start[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            {
                int code;
                // A status line whose code is not an integer is treated as not SIP.
                if (!int.TryParse(start[1], out code))
                    return null;
                message = new SipResponse(new SipResponse.ResponseStatus(code, start[2])) { IsReceived = true };
            }
            else
            {
                // For a request the third token must be the version. A method name not in the enum
                // becomes Method.NONE instead of failing.
                if (!start[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
                    return null;
                message = new SipRequest(SipRequest.ParseMethod(start[0]), start[1]) { IsReceived = true };
            }
            // name and value hold the header being built. It is added only when the next header
            // line starts or the lines run out, so continuation lines can still be appended to it.
            string name = null, value = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                // A line that starts with a space or tab continues the previous header and is
                // joined to it with a single space.
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && name != null)
                {
                    value += " " + line.Trim();
                    continue;
                }
                if (name != null)
                    message.SipHeaders.AddHeader(name, value);
                int colon = line.IndexOf(':');
                // A line with no colon, or one that starts with a colon, closes the current header
                // and is itself skipped.
                if (colon <= 0) { name = null; continue; }
                name = line.Substring(0, colon).Trim();
                value = line.Substring(colon + 1).Trim();
            }
            if (name != null)
                message.SipHeaders.AddHeader(name, value);
            if (headEnd >= 0)
            {
                // The body offset is in bytes: the UTF-8 size of the head plus the separator. For
                // example, a 300-byte head with CRLF CRLF puts the body at 304, and a length of
                // 404 gives a 100-byte body. The size comes from length, not from the
                // Content-Length header.
                int bodyStart = Encoding.UTF8.GetByteCount(text.Substring(0, headEnd)) + sepLength;
                int bodyLength = length - bodyStart;
                if (bodyLength > 0)
                {
                    message.Body = new byte[bodyLength];
                    Buffer.BlockCopy(data, bodyStart, message.Body, 0, bodyLength);
                }
            }
            // A message missing any of these headers is rejected as a whole. This is what lets
            // Dispatch and the SipResponse constructor index Via[0] and dereference From, To,
            // Call-ID and CSeq directly.
            if (message.SipHeaders.Via.Count == 0 || message.SipHeaders.CSeq == null || message.SipHeaders.CallID == null || message.SipHeaders.From == null || message.SipHeaders.To == null)
                return null;
            return message;
        }

        internal static string NewTag()
        {
            // Returns 10 hex characters from a random GUID. NewTag is also used as the digest
            // cnonce.
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        internal static string NewBranch()
        {
            // The branch starts with the fixed prefix that SIP uses to mark branch IDs, followed
            // by 16 random hex characters.
            return "z9hG4bK" + Guid.NewGuid().ToString("N").Substring(0, 16);
        }
    }

    /// <summary>A message's headers by name (the typed ones included).</summary>
    public class SipHeaderView
    {
        private readonly SipHeaders m_Headers;
        public SipHeaderView(SipHeaders headers) { m_Headers = headers; }
        /// <summary>
        /// Looks up through SipHeaders.Get. AddAuthorization uses this to see whether an
        /// authorization header is already present.
        /// </summary>
        public IHttpHeader this[string name] { get { return m_Headers.Get(name); } }
        public void Remove(string name) { m_Headers.Remove(name); }
    }

    public partial class SipRequest : SipMessage
    {
        public enum Method { NONE, INVITE, ACK, BYE, CANCEL, OPTIONS, REGISTER, INFO, MESSAGE, NOTIFY, SUBSCRIBE, REFER }

        /// <summary>The request line: method and Request-URI.</summary>
        public class SipRequestLine
        {
            public Method Method { get; set; }
            public SipURI URI { get; set; }
            /// <summary>
            /// The enum name is written as the method token, and the version is always SIP/2.0.
            /// </summary>
            public override string ToString() { return Method + " " + URI + " SIP/2.0"; }
        }

        /// <summary>
        /// Cache for LocalTag, so every response to this request carries the same tag.
        /// </summary>
        private string m_LocalTag;

        public SipRequest(Method method, string uri)
        {
            RequestLine = new SipRequestLine { Method = method, URI = new SipURI(uri) };
        }

        public SipRequestLine RequestLine { get; private set; }
        public string RawURL { get { return RequestLine.URI.ToString(); } }
        /// <summary>
        /// FromOther copies this value, so a re-sent request keeps the count that callers set.
        /// </summary>
        public int PendingRetries { get; set; }

        /// <summary>The request's Expires has run out since it was received.</summary>
        public bool Expired
        {
            // A negative Expires skips the check. With Expires 30, a request created 31 seconds
            // ago reports true, and one created 29 seconds ago reports false.
            get { return SipHeaders.Expires >= 0 && DateTime.Now.Subtract(CreatedAt).TotalSeconds > SipHeaders.Expires; }
        }

        /// <summary>The tag this side puts in the To of its responses to this request.</summary>
        public string LocalTag
        {
            get
            {
                // An existing To tag, as in an in-dialog request, is reused. Otherwise a new tag
                // is made once and cached, so 180 and 200 responses carry the same one.
                if (m_LocalTag == null)
                    m_LocalTag = SipHeaders.To != null && SipHeaders.To.Parameters.Tag != null ? SipHeaders.To.Parameters.Tag : NewTag();
                return m_LocalTag;
            }
        }

        protected override string StartLine { get { return RequestLine.ToString(); } }

        public static Method ParseMethod(string text)
        {
            Method m;
            // Matching is case-sensitive, so "invite" gives NONE.
            return Enum.TryParse(text, false, out m) ? m : Method.NONE;
        }

        /// <summary>A new INVITE to the URI from this server (the originator as user), on the channel given.</summary>
        public static SipRequest FromUri(SipURI uri, SipServerSettings settings, ChannelSettings channel, string originator)
        {
            // The Request-URI and To use the URI without its header part. Those URI headers are
            // instead added as message headers at the end.
            SipRequest request = new SipRequest(Method.INVITE, StripHeaders(uri).ToString());
            // With no channel given, the first configured channel is used. With no channels at
            // all, the host comes from the URI, the port is 5060 and the transport is UDP.
            if (channel == null && settings.Channels.Length > 0)
                channel = settings.Channels[0];
            string host = channel == null ? uri.Host : channel.PublicAddress;
            int port = channel == null ? 5060 : channel.PublicPort;
            string transport = channel == null || channel.Udp ? "UDP" : "TCP";
            request.Channel = channel;
            // The request gets one Via with a new branch, a new From tag, a GUID@host Call-ID and
            // CSeq 1, which makes it a new dialog and transaction.
            request.SipHeaders.Via.Add(new ViaHeader("SIP/2.0/" + transport, host + ":" + port, NewBranch()));
            SipURI from = new SipURI("sip:" + (string.IsNullOrEmpty(originator) ? "server" : originator) + "@" + host + ":" + port);
            request.SipHeaders.From = new SipAddressHeader(from);
            request.SipHeaders.From.Parameters.Tag = NewTag();
            request.SipHeaders.To = new SipAddressHeader(StripHeaders(uri));
            request.SipHeaders.CallID = new SipValueHeader(Guid.NewGuid().ToString("N") + "@" + host);
            request.SipHeaders.CSeq = new CSeqHeader("1 INVITE");
            request.SipHeaders.Contact.Add(new SipAddressHeader(new SipURI("sip:" + (string.IsNullOrEmpty(originator) ? "server" : originator) + "@" + host + ":" + port)));
            request.SipHeaders.Others.Add("Max-Forwards", "70");
            // Each URI header goes through AddHeader after the fixed headers are already set.
            foreach (HttpHeader h in uri.Headers)
                request.SipHeaders.AddHeader(h.Name, h.Value);
            return request;
        }

        private static SipURI StripHeaders(SipURI uri)
        {
            // The URI is copied by reparsing its text, so the caller's URI is left unchanged. Then
            // every header is removed from the copy.
            SipURI copy = new SipURI(uri.ToString());
            copy.Headers.Remove("x-cr-id");
            foreach (HttpHeader h in new List<HttpHeader>(copy.Headers))
                copy.Headers.Remove(h.Name);
            return copy;
        }

        /// <summary>The same request again as a new transaction (a new branch), e.g. to answer a challenge.</summary>
        public static SipRequest FromOther(SipRequest other)
        {
            SipRequest request = new SipRequest(other.RequestLine.Method, other.RawURL);
            // Cloning keeps From with its tag, To, Call-ID and CSeq. Only the top Via branch is
            // replaced, which makes this a new transaction on the same dialog. Body is the same
            // array, not a copy.
            request.SipHeaders = other.SipHeaders.Clone();
            request.SipHeaders.Via[0].Parameters.Branch = NewBranch();
            request.Body = other.Body;
            request.Channel = other.Channel;
            request.RemoteEndPoint = other.RemoteEndPoint;
            request.Dialog = other.Dialog;
            request.PendingRetries = other.PendingRetries;
            return request;
        }

        /// <summary>A new request of this one's dialog identity with another method (ACK, CANCEL...).</summary>
        public SipRequest Derive(Method method, bool sameBranch)
        {
            SipRequest request = new SipRequest(method, RawURL);
            // Only the top Via is copied. sameBranch keeps its branch so the new request shares
            // the original's transaction; otherwise a new branch is made.
            request.SipHeaders.Via.Add(new ViaHeader(SipHeaders.Via[0].Protocol, SipHeaders.Via[0].SentBy, sameBranch ? SipHeaders.Via[0].Parameters.Branch : NewBranch()));
            // From and To are rebuilt from text, so later edits to them do not change the original
            // request.
            request.SipHeaders.From = new SipAddressHeader(SipHeaders.From.ToString());
            request.SipHeaders.To = new SipAddressHeader(SipHeaders.To.ToString());
            request.SipHeaders.CallID = new SipValueHeader(SipHeaders.CallID.Value);
            // The sequence number is kept and the method replaced, so "1 INVITE" becomes "1 ACK".
            // Body and Contact are not carried over.
            request.SipHeaders.CSeq = new CSeqHeader(SipHeaders.CSeq.Sequence + " " + method);
            request.SipHeaders.Others.Add("Max-Forwards", "70");
            request.Channel = Channel;
            request.RemoteEndPoint = RemoteEndPoint;
            request.Dialog = Dialog;
            return request;
        }

        /// <summary>Answers a digest challenge (RFC 2617, MD5, qop auth or none) in the named header.</summary>
        public bool AddAuthorization(string challenge, NetworkCredential credential, string headerName)
        {
            // The method returns false without changing anything when the challenge is not Digest,
            // the credential is null, the header is already present, or the challenge has no
            // nonce.
            if (challenge == null || credential == null || !challenge.TrimStart().StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                return false;
            if (Headers[headerName] != null)
                return false;
            // A missing realm is taken as empty.
            string realm = AuthenticateHeader.DigestParameter(challenge, "realm") ?? "";
            string nonce = AuthenticateHeader.DigestParameter(challenge, "nonce");
            string opaque = AuthenticateHeader.DigestParameter(challenge, "opaque");
            string qop = AuthenticateHeader.DigestParameter(challenge, "qop");
            if (nonce == null)
                return false;
            string uri = RawURL;
            // HA1 is MD5(user:realm:password) and HA2 is MD5(method:uri), with uri being the
            // serialized Request-URI, which is also what goes into the header.
            string ha1 = Md5(credential.UserName + ":" + realm + ":" + credential.Password);
            string ha2 = Md5(RequestLine.Method + ":" + uri);
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", algorithm=MD5", credential.UserName, realm, nonce, uri);
            string response;
            // qop is split on commas and only "auth" is chosen. A challenge offering only other
            // qop values falls through to the form without qop.
            if (qop != null && qop.Split(',').Length > 0 && Array.Exists(qop.Split(','), q => q.Trim() == "auth"))
            {
                // A fresh random cnonce is used, and nc is fixed at 00000001 because each call
                // answers once.
                string cnonce = NewTag();
                const string nc = "00000001";
                // response is MD5(HA1:nonce:nc:cnonce:auth:HA2).
                response = Md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + ha2);
                sb.AppendFormat(", qop=auth, nc={0}, cnonce=\"{1}\"", nc, cnonce);
            }
            else
                response = Md5(ha1 + ":" + nonce + ":" + ha2);
            sb.AppendFormat(", response=\"{0}\"", response);
            if (opaque != null)
                sb.AppendFormat(", opaque=\"{0}\"", opaque);
            SipHeaders.AddHeader(headerName, sb.ToString());
            return true;
        }

        internal static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The result is 32 lowercase hex characters: MD5 of the UTF-8 text, written two
                // digits per byte.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Forgets what was worked out from the request's old form, so it is sent as it is now.</summary>
        public void UnPrepare()
        {
            // Drops the cached hash and the transaction link, so the request is matched again from
            // its current headers when it is next sent.
            RemoveHash();
            Transaction = null;
        }
    }

    public partial class SipResponse : SipMessage
    {
        /// <summary>The status line's code and reason.</summary>
        public class ResponseStatus
        {
            /// <summary>
            /// The reason comes from DefaultReason.
            /// </summary>
            public ResponseStatus(int code) : this(code, DefaultReason(code)) { }

            public ResponseStatus(int code, string reason)
            {
                Code = code;
                Reason = reason;
            }

            public int Code { get; private set; }
            public string Reason { get; private set; }
            /// <summary>"code reason" as on the status line.</summary>
            public string Rawstatus { get { return Code.ToString(CultureInfo.InvariantCulture) + " " + Reason; } }

            private static string DefaultReason(int code)
            {
                switch (code)
                {
                    case 100: return "Trying";
                    case 180: return "Ringing";
                    case 183: return "Session Progress";
                    case 200: return "OK";
                    case 202: return "Accepted";
                    case 400: return "Bad Request";
                    case 481: return "Call/Transaction Does Not Exist";
                    case 486: return "Busy Here";
                    case 487: return "Request Terminated";
                    case 491: return "Request Pending";
                    case 500: return "Server Internal Error";
                    // Unlisted codes below 300 get "OK" and all others get "Error", so 181 gives
                    // "OK" and 404 gives "Error".
                    default: return code < 300 ? "OK" : "Error";
                }
            }

            public override string ToString() { return Rawstatus; }
        }

        /// <summary>
        /// Used by Parse. Headers start empty and are filled in from the text.
        /// </summary>
        internal SipResponse(ResponseStatus status)
        {
            Status = status;
        }

        /// <summary>A response to the request: its Via, From, To (with this side's tag), Call-ID and CSeq.</summary>
        public SipResponse(SipRequest request, ResponseStatus status)
        {
            Status = status;
            Request = request;
            // Every Via is copied in order, each reparsed from text. The response therefore
            // carries the request's whole Via stack, including any received or rport values that
            // Dispatch added.
            foreach (ViaHeader v in request.SipHeaders.Via)
                SipHeaders.Via.Add(new ViaHeader(v.ToString()));
            SipHeaders.From = new SipAddressHeader(request.SipHeaders.From.ToString());
            SipHeaders.To = new SipAddressHeader(request.SipHeaders.To.ToString());
            // Codes above 100 get this side's To tag unless one is already there, while 100 Trying
            // leaves To unchanged. LocalTag keeps the tag the same across all responses.
            if (status.Code > 100 && SipHeaders.To.Parameters.Tag == null)
                SipHeaders.To.Parameters.Tag = request.LocalTag;
            SipHeaders.CallID = new SipValueHeader(request.SipHeaders.CallID.Value);
            SipHeaders.CSeq = new CSeqHeader(request.SipHeaders.CSeq.ToString());
            // The response goes back to the request's peer and channel and belongs to the same
            // transaction and dialog.
            RemoteEndPoint = request.RemoteEndPoint;
            Channel = request.Channel;
            Transaction = request.Transaction;
            Dialog = request.Dialog;
        }

        /// <summary>The request answered, on this side.</summary>
        public SipRequest Request { get; set; }
        public ResponseStatus Status { get; private set; }
        public int StatusCode { get { return Status.Code; } }
        public bool Is1xx { get { return StatusCode >= 100 && StatusCode < 200; } }
        public bool Is2xx { get { return StatusCode >= 200 && StatusCode < 300; } }
        /// <summary>
        /// Covers every final code from 300 upward, redirects included.
        /// </summary>
        public bool IsFailure { get { return StatusCode >= 300; } }

        protected override string StartLine { get { return "SIP/2.0 " + Status.Rawstatus; } }
    }
}
