/*
 * Runs SIP event subscriptions (SUBSCRIBE/NOTIFY and the implicit subscription of a REFER) on
 * either side of a dialog. SipSubscribeDialog owns a locked list of the Subscription objects in
 * one dialog. It creates them when a SUBSCRIBE or REFER is accepted, or when the first NOTIFY
 * arrives, and removes them when they end. When the last one is removed it tells the UACore the
 * dialog is over. Each Subscription builds and sends its own NOTIFY or unsubscribe through the
 * core. An EventPackageHandler chosen by event name supplies the NOTIFY body or reads the body
 * that arrives. A per-subscription terminated flag makes sure the core hears of each end only
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
    /// <summary>What one event package puts into its NOTIFY bodies and reads from them.</summary>
    public abstract class EventPackageHandler
    {
        public abstract string EventName { get; }
        public virtual string ContentType { get { return null; } }
        public virtual byte[] NotifyBody { get { return null; } }
        public virtual void ProcessNotify(SipRequest notify) { }

        public static EventPackageHandler Create(string eventName, SipRequest initiator)
        {
            // Null and unknown event names both fall through to the presence handler.
            switch ((eventName ?? "").ToLowerInvariant())
            {
                case "refer": return new ReferEventHandler(initiator);
                case "message-summary": return new MessageSummaryEventHandler();
                default: return new PresenceEventHandler();
            }
        }
    }

    /// <summary>
    /// The "refer" package (RFC 3515): the notifier reports how the referred request went as a
    /// message/sipfrag status line; the subscriber reads it back.
    /// </summary>
    public partial class ReferEventHandler : EventPackageHandler
    {
        public static readonly string Name = "refer";

        public ReferEventHandler(SipRequest refer)
        {
            // With no REFER or no Refer-To, IsReferingToSip is true; otherwise it is true only
            // when the Refer-To target parses as a sip: or sips: URI.
            SipValueHeader referTo = refer == null ? null : refer.SipHeaders.ReferTo;
            IsReferingToSip = referTo == null || new IdentityHeader(referTo.Value).Uri.IsValid;
        }

        public override string EventName { get { return Name; } }
        public override string ContentType { get { return "message/sipfrag;version=2.0"; } }

        /// <summary>Whether the REFER asked for a SIP request (its Refer-To is a SIP URI).</summary>
        public bool IsReferingToSip { get; private set; }

        [Obsolete]
        public bool StateSuccessful { get; set; }
        [Obsolete]
        public bool StateFailed { get; set; }
        [Obsolete]
        public bool StateDenied { get; set; }

#pragma warning disable 612
        public override byte[] NotifyBody
        {
            get
            {
                // Checked in order success, denied, failed, so with no state set the body reports
                // "100 Trying".
                string line = StateSuccessful ? "SIP/2.0 200 OK" : StateDenied ? "SIP/2.0 603 Declined" : StateFailed ? "SIP/2.0 503 Service Unavailable" : "SIP/2.0 100 Trying";
                return Encoding.ASCII.GetBytes(line + "\r\n");
            }
        }

        public override void ProcessNotify(SipRequest notify)
        {
            string text = notify.Body == null ? "" : Encoding.UTF8.GetString(notify.Body);
            // Reads only the first body line as a status line. For "SIP/2.0 486 Busy Here",
            // status[1] is "486": failed becomes true, and successful and denied become false.
            string[] status = text.Split('\n')[0].Trim().Split(' ');
            int code;
            // A body without a numeric code leaves the three states as they were.
            if (status.Length < 2 || !int.TryParse(status[1], out code))
                return;
            // A 1xx code clears all three states, so the next NotifyBody reports "100 Trying"
            // again.
            StateSuccessful = code >= 200 && code < 300;
            StateDenied = code == 603;
            StateFailed = code >= 300 && code != 603;
        }
#pragma warning restore 612
    }

    /// <summary>The "message-summary" package (RFC 3842), relayed to the controller as it comes.</summary>
    public partial class MessageSummaryEventHandler : EventPackageHandler
    {
        public static readonly string Name = "message-summary";
        public override string EventName { get { return Name; } }
        public string LastBody { get; private set; }
        /// <summary>
        /// The body is decoded as UTF-8 and kept whole; a NOTIFY without a body resets LastBody to
        /// null.
        /// </summary>
        public override void ProcessNotify(SipRequest notify) { LastBody = notify.Body == null ? null : Encoding.UTF8.GetString(notify.Body); }
    }

    /// <summary>The "presence" package (RFC 3856), relayed to the controller as it comes.</summary>
    public partial class PresenceEventHandler : EventPackageHandler
    {
        public static readonly string Name = "presence";
        public override string EventName { get { return Name; } }
        public string LastBody { get; private set; }
        public override void ProcessNotify(SipRequest notify) { LastBody = notify.Body == null ? null : Encoding.UTF8.GetString(notify.Body); }
    }

    /// <summary>One subscription of a subscribe dialog, on the notifier's or the subscriber's side.</summary>
    public partial class Subscription
    {
        private readonly UACore m_Core;
        private bool m_Terminated;

        public Subscription(UACore core, SipSubscribeDialog dialog, string eventName, string id, bool notifier, SipRequest initiator)
        {
            m_Core = core;
            SubscribeDialog = dialog;
            EventName = eventName;
            Id = id;
            IsNotifier = notifier;
            EventPackageHandler = EventPackageHandler.Create(eventName, initiator);
        }

        public string Id { get; private set; }
        public string EventName { get; private set; }
        public bool IsNotifier { get; private set; }
        public bool IsTerminated { get { return m_Terminated; } }
        public SipSubscribeDialog SubscribeDialog { get; private set; }
        public SipDialog Dialog { get { return SubscribeDialog.Dialog; } }
        public EventPackageHandler EventPackageHandler { get; private set; }

        /// <summary>Tells the subscriber the current state (notifier side).</summary>
        public void Notify()
        {
            // The state line always offers 60 seconds; the subscriber side and ended subscriptions
            // send nothing.
            if (IsNotifier && !m_Terminated)
                SendNotify("active;expires=60");
        }

        /// <summary>Ends the subscription: a last NOTIFY from the notifier, an unsubscribe from the subscriber.</summary>
        public void Terminate()
        {
            // Locking on the instance makes Terminate and Ended race safely: only the first call
            // gets past the flag, and later calls return without sending anything.
            lock (this)
            {
                if (m_Terminated)
                    return;
                m_Terminated = true;
            }
            if (IsNotifier)
                SendNotify("terminated;reason=noresource");
            else if (EventName != ReferEventHandler.Name)
            {
                SipRequest request = Dialog.CreateRequest(SipRequest.Method.SUBSCRIBE);
                // The id parameter is echoed so the other side can match the unsubscribe to the
                // subscription.
                request.SipHeaders.Event = new SipParameterHeader(EventName + (Id == null ? "" : ";id=" + Id));
                request.SipHeaders.Expires = 0;
                m_Core.Process(request);
            }
            // The subscription stays in its dialog's list after this; the dialog's lookups skip it
            // because IsTerminated is now true.
            m_Core.SubscriptionTerminated(this);
        }

        /// <summary>
        /// Called by the dialog when the other side ended the subscription or a request failed, so
        /// unlike Terminate it sends no message.
        /// </summary>
        internal void Ended()
        {
            lock (this)
            {
                if (m_Terminated)
                    return;
                m_Terminated = true;
            }
            m_Core.SubscriptionTerminated(this);
        }

        private void SendNotify(string state)
        {
            SipRequest notify = Dialog.CreateRequest(SipRequest.Method.NOTIFY);
            notify.SipHeaders.Event = new SipParameterHeader(EventName + (Id == null ? "" : ";id=" + Id));
            notify.SipHeaders.Others.Add("Subscription-State", state);
            // Only the refer handler returns a body, so other packages send a NOTIFY without body
            // or Content-Type.
            byte[] body = EventPackageHandler.NotifyBody;
            if (body != null)
            {
                notify.Body = body;
                notify.SipHeaders.ContentType = new ContentTypeHeader(EventPackageHandler.ContentType);
            }
            m_Core.Process(notify);
        }

        /// <summary>A SUBSCRIBE out of any dialog to the resource, for the event package, lasting validity seconds.</summary>
        public static SipRequest GetSubscriptionInitiatorRequest(string id, SipURI resource, SipServerSettings settings, string eventType, int validity, UACore core)
        {
            // Builds a request outside any dialog toward the resource, then turns it into
            // SUBSCRIBE with CSeq 1; an Expires of 0 asks for a one-time state fetch.
            SipRequest request = SipRequest.FromUri(resource, settings, core.GetBestChannel(resource, true), core.DefaultOriginator);
            request.RequestLine.Method = SipRequest.Method.SUBSCRIBE;
            request.SipHeaders.CSeq = new CSeqHeader("1 SUBSCRIBE");
            request.SipHeaders.Event = new SipParameterHeader(eventType + (string.IsNullOrEmpty(id) ? "" : ";id=" + id));
            request.SipHeaders.Expires = validity;
            return request;
        }
    }

    /// <summary>A dialog that carries subscriptions (SUBSCRIBE/NOTIFY, or the implicit one of a REFER).</summary>
    public partial class SipSubscribeDialog
    {
        private readonly UACore m_Core;
        private readonly List<Subscription> m_Subscriptions = new List<Subscription>();

        /// <summary>Subscriptions inside an existing (INVITE) dialog.</summary>
        public SipSubscribeDialog(SipDialog dialog)
        {
            Dialog = dialog;
            m_Core = dialog.Core;
        }

        public SipSubscribeDialog(UACore core, SipRequest request, SipResponse response)
        {
            m_Core = core;
            Dialog = new SipDialog(core, request, response);
        }

        /// <summary>A subscriber's dialog opened by a NOTIFY that came before the SUBSCRIBE's 2xx.</summary>
        public SipSubscribeDialog(UACore core, SipRequest subscribe, SipRequest notify)
        {
            m_Core = core;
            Dialog = new SipDialog(core, subscribe, notify);
        }

        public SipDialog Dialog { get; private set; }
        public string Key { get { return Dialog.Key; } }

        /// <summary>Whether the response or NOTIFY belongs to the subscription the SUBSCRIBE or REFER asked for.</summary>
        public static bool Match(SipRequest request, SipMessage message)
        {
            // Only SUBSCRIBE and REFER open subscriptions, so any other request never matches.
            if (request.RequestLine.Method != SipRequest.Method.SUBSCRIBE && request.RequestLine.Method != SipRequest.Method.REFER)
                return false;
            if (message.SipHeaders.CallID.Value != request.SipHeaders.CallID.Value)
                return false;
            SipRequest notify = message as SipRequest;
            // A response matches by CSeq number and method within the same Call-ID.
            if (notify == null)
                return message.SipHeaders.CSeq.Sequence == request.SipHeaders.CSeq.Sequence && message.SipHeaders.CSeq.Verb == request.SipHeaders.CSeq.Verb;
            // A NOTIFY comes from the notifier, so its To tag is the subscriber's From tag.
            if (notify.RequestLine.Method != SipRequest.Method.NOTIFY || notify.SipHeaders.To.Parameters.Tag != request.SipHeaders.From.Parameters.Tag)
                return false;
            return EventOf(notify) == EventOf(request);
        }

        public static string GetDialogId(SipRequest request, SipResponse response)
        {
            return SipDialog.GetDialogId(request, response);
        }

        public static string GetDialogId(SipRequest request)
        {
            return SipDialog.GetDialogId(request);
        }

        private static string EventOf(SipRequest request)
        {
            // A REFER has no Event header; its implicit subscription is always of the "refer"
            // package.
            if (request.RequestLine.Method == SipRequest.Method.REFER)
                return ReferEventHandler.Name;
            // Event names are compared without parameters and in lowercase, so "Presence;id=7"
            // gives "presence".
            return request.SipHeaders.Event == null ? null : request.SipHeaders.Event.ParamterLessValue.ToLowerInvariant();
        }

        private static string IdOf(SipRequest request)
        {
            if (request.SipHeaders.Event == null)
                return null;
            // The id is read from the Event header's parameters. It is null when there is no Event
            // or no id, and an empty string for a bare ";id".
            SipParameters p = new SipParameters();
            string v = request.SipHeaders.Event.Value;
            int semi = v.IndexOf(';');
            if (semi >= 0)
                p.Parse(v.Substring(semi + 1));
            return p["id"];
        }

        public Subscription GetSubscription(string eventName)
        {
            lock (m_Subscriptions)
                return m_Subscriptions.FirstOrDefault(s => string.Equals(s.EventName, eventName, StringComparison.OrdinalIgnoreCase) && !s.IsTerminated);
        }

        /// <summary>
        /// At most one live subscription per event name is kept; a second initiator of the same
        /// event reuses it, whatever its id. The core is told of a new one outside the lock.
        /// </summary>
        private Subscription GetOrAdd(SipRequest initiator, bool notifier)
        {
            string eventName = EventOf(initiator);
            Subscription sub;
            lock (m_Subscriptions)
            {
                sub = m_Subscriptions.FirstOrDefault(s => s.EventName == eventName && !s.IsTerminated);
                if (sub != null)
                    return sub;
                sub = new Subscription(m_Core, this, eventName, IdOf(initiator), notifier, initiator);
                m_Subscriptions.Add(sub);
            }
            m_Core.SubscriptionAdded(sub);
            return sub;
        }

        /// <summary>The SUBSCRIBE or REFER was accepted: the subscription starts (or, with Expires 0, ends).</summary>
        public void ProcessSubscription(SipRequest request, SipResponse response)
        {
            // A received SUBSCRIBE or REFER makes this side the notifier; one this side sent makes
            // it the subscriber.
            Subscription sub = GetOrAdd(request, request.IsReceived);
            // An accepted SUBSCRIBE with Expires 0 ends the subscription at once, so a notifier
            // sends a single terminated NOTIFY. A REFER is never ended this way.
            if (request.RequestLine.Method == SipRequest.Method.SUBSCRIBE && request.SipHeaders.Expires == 0)
                sub.Terminate();
            else if (sub.IsNotifier)
                sub.Notify();
        }

        /// <summary>A NOTIFY of this dialog.</summary>
        public void ProcessNotification(SipRequest notify)
        {
            Subscription sub;
            lock (m_Subscriptions)
                sub = m_Subscriptions.FirstOrDefault(s => s.EventName == EventOf(notify) && !s.IsTerminated);
            if (sub == null)
                return;
            Notified(sub, notify);
        }

        /// <summary>The first NOTIFY of a subscription this side asked for.</summary>
        public void ProcessNotification(SipRequest subscribe, SipRequest notify)
        {
            Notified(GetOrAdd(subscribe, false), notify);
        }

        private void Notified(Subscription sub, SipRequest notify)
        {
            // The handler reads the body before the core is told, so the core sees the updated
            // package state.
            sub.EventPackageHandler.ProcessNotify(notify);
            m_Core.NotificationReceived(sub);
            ZalriRex.ApplicationServer.IHttpHeader state = notify.SipHeaders.Others["Subscription-State"];
            // A Subscription-State starting with "terminated" ends the subscription and removes it
            // from this dialog.
            if (state != null && state.Value != null && state.Value.StartsWith("terminated", StringComparison.OrdinalIgnoreCase))
                Ended(sub);
        }

        /// <summary>A NOTIFY this side sent was refused or not answered: the subscription is over.</summary>
        public void NotificationFailed(SipRequest notify, SipResponse response)
        {
            Subscription sub;
            lock (m_Subscriptions)
                sub = m_Subscriptions.FirstOrDefault(s => s.EventName == EventOf(notify));
            if (sub != null)
                Ended(sub);
        }

        /// <summary>The SUBSCRIBE or REFER this side sent was refused or not answered.</summary>
        public void SubscribeFailed(SipRequest request, SipResponse response)
        {
            Subscription sub;
            lock (m_Subscriptions)
                sub = m_Subscriptions.FirstOrDefault(s => s.EventName == EventOf(request));
            if (sub != null)
                Ended(sub);
            else
                m_Core.SubscribeDialogTerminated(this);
        }

        private void Ended(Subscription sub)
        {
            // Removal and the last-subscription check happen even when the subscription was
            // already marked terminated, so a subscription ended earlier by Terminate leaves the
            // list here.
            sub.Ended();
            bool last;
            lock (m_Subscriptions)
            {
                m_Subscriptions.Remove(sub);
                last = m_Subscriptions.Count == 0;
            }
            if (last)
                m_Core.SubscribeDialogTerminated(this);
        }
    }
}
