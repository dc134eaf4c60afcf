using System;
using System.Net;
using System.Text;
using System.Threading;
using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// A SIP dialog (RFC 3261 §12): Call-ID, local and remote tags, the sequence numbers and the remote
    /// target. It builds and sends the requests inside the dialog.
    /// </summary>
    public partial class SipDialog
    {
        private readonly UACore m_Core;
        private int m_LocalSeq;

        /// <summary>
        /// A dialog opened by the request and the message that answered it: a response, or (for a
        /// subscription) the first NOTIFY.
        /// </summary>
        public SipDialog(UACore core, SipRequest request, SipMessage answer)
        {
            m_Core = core;
            CallId = request.SipHeaders.CallID.Value;
            LastActivity = DateTime.Now;
            Channel = request.Channel;
            if (request.IsReceived)
            {
                LocalTag = answer.SipHeaders.To.Parameters.Tag;
                RemoteTag = request.SipHeaders.From.Parameters.Tag;
                LocalUri = request.SipHeaders.To.Uri;
                RemoteUri = request.SipHeaders.From.Uri;
                RemoteTarget = request.SipHeaders.Contact.Count > 0 ? request.SipHeaders.Contact[0].Uri : request.SipHeaders.From.Uri;
                RemoteSeq = request.SipHeaders.CSeq.Sequence;
                m_LocalSeq = new Random().Next(1, 10000);
                RemoteEndPoint = request.RemoteEndPoint;
                LocalContact = request.RequestLine.URI;
            }
            else
            {
                LocalTag = request.SipHeaders.From.Parameters.Tag;
                RemoteTag = answer is SipResponse ? answer.SipHeaders.To.Parameters.Tag : answer.SipHeaders.From.Parameters.Tag;
                LocalUri = request.SipHeaders.From.Uri;
                RemoteUri = request.SipHeaders.To.Uri;
                RemoteTarget = answer.SipHeaders.Contact.Count > 0 ? answer.SipHeaders.Contact[0].Uri : request.RequestLine.URI;
                RemoteSeq = answer is SipRequest ? answer.SipHeaders.CSeq.Sequence : -1;
                m_LocalSeq = request.SipHeaders.CSeq.Sequence;
                RemoteEndPoint = answer.RemoteEndPoint;
                OwnCallId = true;
                LocalContact = request.SipHeaders.Contact.Count > 0 ? request.SipHeaders.Contact[0].Uri : request.SipHeaders.From.Uri;
            }
            Key = MakeKey(CallId, LocalTag, RemoteTag);
        }

        public UACore Core { get { return m_Core; } }
        public string Key { get; private set; }
        public string CallId { get; private set; }
        public string LocalTag { get; private set; }
        public string RemoteTag { get; private set; }
        public SipURI LocalUri { get; private set; }
        public SipURI RemoteUri { get; private set; }
        public SipURI RemoteTarget { get; set; }
        public SipURI LocalContact { get; private set; }
        public IPEndPoint RemoteEndPoint { get; set; }
        public ZalriRex.ApplicationServer.Configuration.ChannelSettings Channel { get; set; }
        /// <summary>The last CSeq received from the peer, -1 before any.</summary>
        public int RemoteSeq { get; set; }
        public SipTransaction CurrentTransaction { get; set; }
        public DateTime LastActivity { get; set; }
        public bool m_CheckingStillAlive;
        public int PendingRetries { get; set; }
        /// <summary>True when this side made the Call-ID (it sent the first request).</summary>
        public bool OwnCallId { get; private set; }

        public static string MakeKey(string callId, string localTag, string remoteTag)
        {
            if (callId == null || localTag == null || remoteTag == null)
                return null;
            return callId + ";" + localTag + ";" + remoteTag;
        }

        /// <summary>The dialog a request and its response belong to (null before both tags are known).</summary>
        public static string GetDialogId(SipRequest request, SipResponse response)
        {
            if (request == null || response == null)
                return null;
            if (request.IsReceived)
                return MakeKey(request.SipHeaders.CallID.Value, response.SipHeaders.To.Parameters.Tag, request.SipHeaders.From.Parameters.Tag);
            return MakeKey(request.SipHeaders.CallID.Value, request.SipHeaders.From.Parameters.Tag, response.SipHeaders.To.Parameters.Tag);
        }

        /// <summary>The dialog a message belongs to, seen from this side.</summary>
        public static string GetDialogId(SipMessage message)
        {
            if (message == null || message.SipHeaders.CallID == null)
                return null;
            bool fromPeer = message is SipRequest ? message.IsReceived : !message.IsReceived;
            if (fromPeer)
                return MakeKey(message.SipHeaders.CallID.Value, message.SipHeaders.To.Parameters.Tag, message.SipHeaders.From.Parameters.Tag);
            return MakeKey(message.SipHeaders.CallID.Value, message.SipHeaders.From.Parameters.Tag, message.SipHeaders.To.Parameters.Tag);
        }

        /// <summary>A new request of the dialog (the next CSeq, except for ACK and CANCEL).</summary>
        public SipRequest CreateRequest(SipRequest.Method method)
        {
            int seq = method == SipRequest.Method.ACK || method == SipRequest.Method.CANCEL ? m_LocalSeq : Interlocked.Increment(ref m_LocalSeq);
            return CreateRequest(method, seq);
        }

        private SipRequest CreateRequest(SipRequest.Method method, int seq)
        {
            SipRequest request = new SipRequest(method, RemoteTarget.ToString());
            ZalriRex.ApplicationServer.Configuration.ChannelSettings channel = Channel ?? m_Core.GetBestChannel(RemoteTarget, true);
            string sentBy = channel == null ? LocalContact.Host + (LocalContact.Port > 0 ? ":" + LocalContact.Port : "") : channel.PublicAddress + ":" + channel.PublicPort;
            request.SipHeaders.Via.Add(new ViaHeader(channel == null || channel.Udp ? "SIP/2.0/UDP" : "SIP/2.0/TCP", sentBy, SipMessage.NewBranch()));
            request.SipHeaders.From = new SipAddressHeader(LocalUri);
            request.SipHeaders.From.Parameters.Tag = LocalTag;
            request.SipHeaders.To = new SipAddressHeader(RemoteUri);
            request.SipHeaders.To.Parameters.Tag = RemoteTag;
            request.SipHeaders.CallID = new SipValueHeader(CallId);
            request.SipHeaders.CSeq = new CSeqHeader(seq + " " + method);
            request.SipHeaders.Others.Add("Max-Forwards", "70");
            if (method == SipRequest.Method.INVITE || method == SipRequest.Method.SUBSCRIBE || method == SipRequest.Method.REFER || method == SipRequest.Method.NOTIFY)
                request.SipHeaders.Contact.Add(new SipAddressHeader(LocalContact));
            request.Channel = channel;
            request.RemoteEndPoint = (channel != null && !channel.Udp ? RemoteEndPoint : null) ?? SipProcessor.Resolve(RemoteTarget) ?? RemoteEndPoint;
            request.Dialog = this;
            return request;
        }

        /// <summary>Sends a request of the dialog through a client transaction.</summary>
        public SipRequest Send(SipRequest.Method method, byte[] body, string contentType)
        {
            SipRequest request = CreateRequest(method);
            if (body != null && body.Length > 0)
            {
                request.Body = body;
                request.SipHeaders.ContentType = new ContentTypeHeader(contentType);
            }
            LastActivity = DateTime.Now;
            m_Core.Process(request);
            return request;
        }

        /// <summary>A re-INVITE; with an SDP offer when given, and the conversation's properties in x-cr-properties.</summary>
        public void SendInvite(SessionDescription sdp, IConversationProperties properties)
        {
            SipRequest request = CreateRequest(SipRequest.Method.INVITE);
            if (sdp != null)
            {
                request.Body = sdp.ToBytes();
                request.SipHeaders.ContentType = new ContentTypeHeader(SessionDescription.MimeType);
            }
            if (properties != null && properties.Count > 0)
                request.SipHeaders.Others.Add("x-cr-properties", properties.ToString());
            LastActivity = DateTime.Now;
            m_Core.Process(request);
        }

        /// <summary>Sends the ACK for the 2xx to the INVITE of that CSeq, and returns it (to be sent again on a retransmitted 2xx).</summary>
        public SipRequest SendAck(int sequence)
        {
            return SendAck(sequence, null);
        }

        /// <summary>The ACK with an answer, for an INVITE that carried no offer.</summary>
        public SipRequest SendAck(int sequence, SessionDescription answer)
        {
            SipRequest ack = CreateRequest(SipRequest.Method.ACK, sequence);
            if (answer != null)
            {
                ack.Body = answer.ToBytes();
                ack.SipHeaders.ContentType = new ContentTypeHeader(SessionDescription.MimeType);
            }
            m_Core.Transport.Process(ack);
            return ack;
        }

        public void SendBye()
        {
            Send(SipRequest.Method.BYE, null, null);
        }

        /// <summary>Asks the peer with an empty INFO whether the dialog still exists (a 481 or no answer ends it).</summary>
        public void CheckStillAlive()
        {
            if (m_CheckingStillAlive)
                return;
            m_CheckingStillAlive = true;
            Send(SipRequest.Method.INFO, null, null);
        }

        public override string ToString()
        {
            return Key;
        }
    }
}
