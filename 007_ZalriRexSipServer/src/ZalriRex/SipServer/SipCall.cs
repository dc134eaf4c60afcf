/*
 * Models one call leg of a back-to-back user agent. Each constructor registers the device through
 * core.Devices, adds the leg to the core, and attaches it to a conversation; outgoing legs send
 * their INVITE at once. Media moves between paired legs through ConnectTo and Change. Change
 * delivers a description to this leg's device in one of three ways: as the 200 to a pending
 * INVITE, as the ACK completing a 2xx that carried the device's offer, or as a new re-INVITE.
 * Hold, SendOnly, SendRcv and BlackHole send copies of descriptions with the audio direction
 * rewritten. Dialog and transaction events (EvtRinging, EvtConnected, EvtHeld, EvtReinvited,
 * DialogDestroyed) drive State, and every state change is reported to the conversation.
 * EvtDisconnected removes the leg only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// One call leg of the back-to-back user agent: an INVITE dialog with one device, its state, and the
    /// leg it exchanges media descriptions with (ConnectedTo). Incoming legs are answered with the SDP of
    /// the leg they are connected to; outgoing legs offer the SDP of the leg that asked for them.
    /// </summary>
    public partial class SipCall
    {
        /// <summary>
        /// Guards state transitions and m_Removed; m_PotentialDestinations is locked on itself.
        /// </summary>
        private readonly object m_Sync = new object();
        /// <summary>
        /// Legs started by ConnectTo(uri, ...) that have not answered yet. EvtRinging uses them to
        /// relay progress, and FinishConnectTo pairs with them.
        /// </summary>
        private readonly List<SipCall> m_PotentialDestinations = new List<SipCall>();
        /// <summary>
        /// Set on the held leg by Hold and SendOnly, and cleared by SendRcv and Retrieve.
        /// </summary>
        private SipCall m_HeldBy;
        /// <summary>
        /// Makes EvtDisconnected run its teardown only once.
        /// </summary>
        private bool m_Removed;
        /// <summary>
        /// Set when Change answered a pending INVITE with 200. Clear then sends a BYE even if State
        /// has not yet reached Connected.
        /// </summary>
        private bool m_Answered;

        /// <summary>An incoming call: the INVITE received. A new conversation is opened for it.</summary>
        public SipCall(SipRequest invite, UACore core, string address)
        {
            Core = core;
            Incoming = true;
            InitialRequest = LastInvite = invite;
            ID = invite.SipHeaders.CallID.Value;
            // An empty address falls back to the caller's canonical From URI.
            Address = string.IsNullOrEmpty(address) ? invite.SipHeaders.From.Uri.CanonicalForm : address;
            Device = core.Devices.GetOrCreate(invite);
            RemoteSdp = new SessionDescription(invite.Body);
            // The role depends on Device, which must be set first: a device with an agent
            // association makes the leg an Agent.
            Role = Device != null && !string.IsNullOrEmpty(Device.AssociationId) ? PartyRole.Agent : PartyRole.Customer;
            LastConnected = DateTime.Now;
            // The leg is added to the core before the conversation exists. SetState(Offered) comes
            // last so the conversation receives that first state change.
            core.AddSipCall(this);
            Conversation = new SipConversation(this, null);
            SetState(PartyState.Offered);
        }

        /// <summary>A new outgoing call in a new conversation of the controller (UACore.MakeCall).</summary>
        public SipCall(SipURI uri, PartyRole role, UACore core, ICtiController controller, string address, NameValueCollection properties, SortedList<ConversationExtraData, object> userData, bool externalLine, bool dialerRequest, bool autoAnswer, bool dialerFlagged)
        {
            Core = core;
            Role = role;
            Address = address;
            ExternalLine = externalLine;
            DialerRequest = dialerRequest;
            DialerRequestFlagged = dialerFlagged;
            // The channel is chosen by the core, told whether the URI asks for UDP or names no
            // transport.
            InitialRequest = LastInvite = SipRequest.FromUri(uri, core.Settings, core.GetBestChannel(uri, uri.Parameters.Transport == null || uri.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), core.DefaultOriginator);
            ID = InitialRequest.SipHeaders.CallID.Value;
            Device = core.Devices.GetOrCreate(InitialRequest);
            LastConnected = DateTime.Now;
            core.AddSipCall(this);
            Conversation = new SipConversation(this, controller);
            if (properties != null)
                Conversation.MergeProperties(properties);
            if (userData != null)
                foreach (KeyValuePair<ConversationExtraData, object> p in userData)
                    Conversation.SetUserData(p.Key, p.Value);
            // No offer is passed, so the INVITE goes without a body. The device then makes its
            // offer in its 2xx, and NeedCompletionSequence marks that the ACK carries the answer.
            SendInitialInvite(null, autoAnswer);
        }

        /// <summary>A new outgoing call for the INVITE given, joining the conversation.</summary>
        public SipCall(SipRequest invite, UACore core, SipConversation conversation, PartyRole role, ICtiController controller, bool hidden, string address, NameValueCollection properties, SortedList<ConversationExtraData, object> userData, bool externalLine, bool dialerRequest, bool autoAnswer, bool dialerFlagged)
        {
            Core = core;
            Role = role;
            Hidden = hidden;
            Address = address;
            ExternalLine = externalLine;
            DialerRequest = dialerRequest;
            DialerRequestFlagged = dialerFlagged;
            InitialRequest = LastInvite = invite;
            ID = invite.SipHeaders.CallID.Value;
            Device = core.Devices.GetOrCreate(invite);
            LastConnected = DateTime.Now;
            core.AddSipCall(this);
            Conversation = conversation;
            // The leg joins the caller's conversation instead of opening a new one.
            conversation.AddCall(this);
            if (properties != null)
                conversation.MergeProperties(properties);
            if (userData != null)
                foreach (KeyValuePair<ConversationExtraData, object> p in userData)
                    conversation.SetUserData(p.Key, p.Value);
            // An INVITE built by ConnectTo(uri, ...) already has its body; passing null leaves it
            // unchanged.
            SendInitialInvite(null, autoAnswer);
        }

        public UACore Core { get; private set; }
        public SipConversation Conversation { get; private set; }
        public Device Device { get; set; }
        public SipDialog Dialog { get; private set; }
        public SipRequest InitialRequest { get; private set; }
        public SipRequest LastInvite { get; set; }
        public SessionDescription RemoteSdp { get; set; }
        /// <summary>The SDP last sent to this leg's device.</summary>
        public SessionDescription LocalSdp { get; private set; }
        public bool Incoming { get; private set; }
        public string ID { get; private set; }
        public string Address { get; set; }
        public PartyRole Role { get; set; }
        public PartyState State { get; private set; }
        public PartyState OldState { get; private set; }
        public PartyState PartyState { get { return State; } }
        public CallType Type { get; set; }
        public bool Hidden { get; set; }
        public bool Dying { get; set; }
        public bool ExternalLine { get; private set; }
        public bool DialerRequest { get; private set; }
        public bool DialerRequestFlagged { get; private set; }
        public int ClearInfo { get; set; }
        public bool ForceSendRcv { get; set; }
        /// <summary>The CSeq of an INVITE whose 2xx (an offer) waits for the ACK with the answer; 0 when none.</summary>
        public int NeedCompletionSequence { get; set; }
        public string NeedCompletionHash { get; set; }
        public string HeldByAssociationId { get; set; }
        public string MonitorId { get; set; }
        /// <summary>The hold server (AbsorbHold resource) leg this one is connected to while held, or null.</summary>
        public SipCall HoldServer { get; set; }
        public SipCall ConnectedTo { get; private set; }
        /// <summary>The leg to connect to this one once its pending INVITE succeeds.</summary>
        public SipCall WaitingConnectTo { get; set; }
        public DateTime LastConnected { get; private set; }

        public bool IsRoleHoldServer { get { return (Role & PartyRole.AbsorbHold) != 0; } }
        public bool IsRoleConferenceBridge { get { return (Role & PartyRole.Conference) != 0; } }
        /// <summary>
        /// A queue server is an Internal-role leg whose Address is "queue".
        /// </summary>
        public bool IsRoleQueueServer { get { return IsInternal("queue"); } }
        internal bool IsInternal(string address)
        {
            return (Role & PartyRole.Internal) != 0 && string.Equals(Address, address, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether calls in the conversation are held by this one.</summary>
        public bool IsHoldingCalls
        {
            get { return Conversation != null && Conversation.IsCallHolder(this); }
        }

        public bool IsHeldBy(SipCall call)
        {
            // Held either by the object itself, or by the association id recorded in
            // HeldByAssociationId matching the other leg's Address.
            return call != null && (ReferenceEquals(m_HeldBy, call) || (HeldByAssociationId != null && HeldByAssociationId == call.Address));
        }

        private void SendInitialInvite(SessionDescription offer, bool autoAnswer)
        {
            // An offer fills the body and becomes LocalSdp. Without one, any body already on the
            // request is left as it is.
            if (offer != null && !offer.IsEmpty)
            {
                InitialRequest.Body = offer.ToBytes();
                InitialRequest.SipHeaders.ContentType = new ContentTypeHeader(SessionDescription.MimeType);
                LocalSdp = offer;
            }
            if (autoAnswer)
                InitialRequest.SipHeaders.Others.Add("Call-Info", "<" + InitialRequest.RawURL + ">;answer-after=0");
            // Delivered is set before the request is processed, so events raised while processing
            // see that state.
            SetState(PartyState.Delivered);
            Core.Process(InitialRequest);
        }

        private void SetState(PartyState state)
        {
            lock (m_Sync)
            {
                // Setting the current state again does nothing and raises no event.
                if (State == state)
                    return;
                OldState = State;
                State = state;
                if (state == PartyState.Connected)
                    LastConnected = DateTime.Now;
            }
            // The conversation is notified outside the lock, so its handlers can call back into
            // this leg.
            if (Conversation != null)
                Conversation.EvtSipCallStateChanged(this);
        }

        /// <summary>The pending server transaction of an INVITE received (initial or re-INVITE), or null.</summary>
        private SipServerInviteTransaction PendingIncomingInvite
        {
            get
            {
                SipRequest invite = LastInvite;
                SipServerInviteTransaction t = invite == null || !invite.IsReceived ? null : invite.Transaction as SipServerInviteTransaction;
                // Only an INVITE this leg received (initial or re-INVITE) whose server transaction
                // has not completed counts as pending.
                return t != null && !t.IsCompleted ? t : null;
            }
        }

        private SipResponse Respond(SipServerInviteTransaction transaction, int code, SessionDescription sdp)
        {
            SipResponse response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(code));
            // Contact is added only to provisional and success responses.
            if (code < 300)
                response.SipHeaders.Contact.Add(new SipAddressHeader(transaction.InitialRequest.RequestLine.URI));
            if (sdp != null && !sdp.IsEmpty)
            {
                response.Body = sdp.ToBytes();
                response.SipHeaders.ContentType = new ContentTypeHeader(SessionDescription.MimeType);
                // Only final responses update LocalSdp, so a 183 with early media leaves it
                // unchanged.
                if (code >= 200)
                    LocalSdp = sdp;
            }
            transaction.Process(response);
            return response;
        }

        /// <summary>An answer to the pending offer of this leg's device, in the direction that fits the offer.</summary>
        private SessionDescription AnswerFor(SessionDescription sdp)
        {
            if (sdp == null)
                return null;
            SessionDescription answer = sdp.Clone();
            // Mirrors the direction of the device's own offer: sendonly is answered recvonly,
            // recvonly sendonly, and inactive inactive. For sendrecv or no direction, the copy
            // keeps its own direction.
            SessionDescription.SessionDirection offered = RemoteSdp == null ? SessionDescription.SessionDirection.notfound : RemoteSdp.VoiceDirection;
            if (offered == SessionDescription.SessionDirection.sendonly)
                answer.VoiceDirection = SessionDescription.SessionDirection.recvonly;
            else if (offered == SessionDescription.SessionDirection.inactive)
                answer.VoiceDirection = SessionDescription.SessionDirection.inactive;
            else if (offered == SessionDescription.SessionDirection.recvonly)
                answer.VoiceDirection = SessionDescription.SessionDirection.sendonly;
            return answer;
        }

        /// <summary>
        /// Gives this leg's device the media description: the answer to its pending INVITE, the ACK of
        /// a 2xx that carried its offer, or a new re-INVITE.
        /// </summary>
        public void Change(SessionDescription sdp)
        {
            SipServerInviteTransaction pending = PendingIncomingInvite;
            if (pending != null)
            {
                m_Answered = true;
                // Answers with the mirrored copy of sdp, else the last description sent, else an
                // inactive copy of the device's offer. If all three are null, the 200 goes without
                // a body.
                Respond(pending, 200, AnswerFor(sdp) ?? LocalSdp ?? BlackHoleOf(RemoteSdp));
                return;
            }
            if (NeedCompletionSequence > 0 && Dialog != null)
            {
                // The ACK carries sdp as given, without direction mirroring; with no sdp it
                // carries an inactive copy of the device's offer.
                SessionDescription answer = sdp == null ? BlackHoleOf(RemoteSdp) : sdp.Clone();
                Complete(answer);
                return;
            }
            // A new re-INVITE is sent only in Connected or Held; in other states the description
            // is dropped.
            if (Dialog != null && sdp != null && (State == PartyState.Connected || State == PartyState.Held))
            {
                LocalSdp = sdp;
                Dialog.SendInvite(sdp, null);
            }
        }

        /// <summary>Sends the ACK with the answer for a 2xx that carried the device's offer.</summary>
        private void Complete(SessionDescription answer)
        {
            int seq = NeedCompletionSequence;
            // The sequence is cleared before the ACK goes out, so later Change, BlackHole or event
            // calls do not try to complete the same 2xx again.
            NeedCompletionSequence = 0;
            LocalSdp = answer;
            SipRequest ack = Dialog.SendAck(seq, answer);
            if (NeedCompletionHash != null)
                Core.AddAckAssociation(NeedCompletionHash, ack);
            NeedCompletionHash = null;
        }

        private static SessionDescription BlackHoleOf(SessionDescription sdp)
        {
            // Null when there is nothing to copy, so callers fall back to other descriptions or
            // send no body.
            if (sdp == null || sdp.IsEmpty)
                return null;
            SessionDescription hole = sdp.Clone();
            hole.VoiceDirection = SessionDescription.SessionDirection.inactive;
            return hole;
        }

        private SessionDescription WithDirection(SessionDescription sdp, SessionDescription.SessionDirection direction)
        {
            // Without a given description, the leg's own last sent one is reused.
            SessionDescription source = sdp ?? LocalSdp;
            if (source == null)
                return null;
            SessionDescription copy = source.Clone();
            copy.VoiceDirection = direction;
            return copy;
        }

        /// <summary>Connects this leg's media to the other's, both ways.</summary>
        public void ConnectTo(SipCall other)
        {
            ConnectTo(other, false);
        }

        public void ConnectTo(SipCall other, bool force)
        {
            if (other == null || ReferenceEquals(other, this))
                return;
            // Skips the work when the two legs are already paired both ways and nothing is
            // pending, unless force is set.
            if (!force && ReferenceEquals(ConnectedTo, other) && ReferenceEquals(other.ConnectedTo, this) && PendingIncomingInvite == null && NeedCompletionSequence == 0)
                return;
            // Both legs first drop their previous pairings, so a third leg does not keep pointing
            // at either of them.
            Disconnect();
            other.Disconnect();
            ConnectedTo = other;
            other.ConnectedTo = this;
            // A hold server link is kept only when the new peer is that hold server.
            if (HoldServer != null && !ReferenceEquals(HoldServer, other))
                HoldServer = null;
            // This leg always receives the other's media. The other leg receives this leg's media
            // only if forced, if it has a pending INVITE or ACK, or if what it last got differs
            // from this leg's current offer.
            Change(other.RemoteSdp);
            if (force || other.PendingIncomingInvite != null || other.NeedCompletionSequence > 0 || !SameSdp(other.LocalSdp, RemoteSdp))
                other.Change(RemoteSdp);
        }

        private static bool SameSdp(SessionDescription a, SessionDescription b)
        {
            // Compared as serialised text; a null on either side counts as different, so a leg
            // that was never sent media always gets it.
            return a != null && b != null && a.ToString() == b.ToString();
        }

        private void Disconnect()
        {
            SipCall peer = ConnectedTo;
            ConnectedTo = null;
            // The peer's link is cleared only if it still points back here.
            if (peer != null && ReferenceEquals(peer.ConnectedTo, this))
                peer.ConnectedTo = null;
        }

        /// <summary>
        /// Calls the URI from this leg's conversation, offering this leg's media; once it answers, the
        /// two legs are connected. Returns the new leg.
        /// </summary>
        public SipCall ConnectTo(SipURI uri, PartyRole role, bool hidden, bool externalLine, string address, bool dialerRequest, bool autoAnswer, bool dialerFlagged)
        {
            SipRequest invite = SipRequest.FromUri(uri, Core.Settings, Core.GetBestChannel(uri, uri.Parameters.Transport == null || uri.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), Core.DefaultOriginator);
            // The new leg is offered a copy of this leg's device media, or no body when there is
            // none.
            SessionDescription offer = RemoteSdp != null && !RemoteSdp.IsEmpty ? RemoteSdp.Clone() : null;
            if (offer != null)
            {
                invite.Body = offer.ToBytes();
                invite.SipHeaders.ContentType = new ContentTypeHeader(SessionDescription.MimeType);
            }
            SipCall call = null;
            lock (m_PotentialDestinations)
            {
                // The constructor already sends the INVITE; LocalSdp is recorded afterwards
                // because that constructor is given no offer.
                call = new SipCall(invite, Core, Conversation, role, null, hidden, address, null, null, externalLine, dialerRequest, autoAnswer, dialerFlagged);
                if (offer != null)
                    call.LocalSdp = offer;
                m_PotentialDestinations.Add(call);
            }
            return call;
        }

        public bool IsMatchingPotentialDestination(SipCall call)
        {
            lock (m_PotentialDestinations)
                return m_PotentialDestinations.Contains(call);
        }

        public void RemovePotentialDestination(SipCall call)
        {
            lock (m_PotentialDestinations)
                m_PotentialDestinations.Remove(call);
        }

        /// <summary>The called leg answered: it becomes the one this leg is connected to.</summary>
        public void FinishConnectTo(SipCall call)
        {
            // Removed from the pending list before pairing, so later progress events are no longer
            // relayed for it.
            RemovePotentialDestination(call);
            ConnectTo(call);
        }

        /// <summary>This leg holds the other: it gets a send-only description.</summary>
        public void Hold(SipCall toBeHeld)
        {
            if (toBeHeld == null)
                return;
            toBeHeld.m_HeldBy = this;
            // The held leg gets this leg's device media marked sendonly, or its own last
            // description when this leg has none. Then any re-INVITE pending on this leg is
            // answered.
            toBeHeld.Change(toBeHeld.WithDirection(RemoteSdp, SessionDescription.SessionDirection.sendonly));
            AnswerOwnReinvite();
        }

        /// <summary>This leg only sends toward the other (its own device keeps listening to nothing).</summary>
        public void SendOnly(SipCall toBeHeld)
        {
            if (toBeHeld != null)
                toBeHeld.m_HeldBy = this;
            // A pending re-INVITE on this leg is answered. Otherwise a sendonly offer is sent,
            // built from the held leg's media or this leg's last description.
            if (PendingIncomingInvite != null)
                AnswerOwnReinvite();
            else
                Change(WithDirection(toBeHeld == null ? null : toBeHeld.RemoteSdp, SessionDescription.SessionDirection.sendonly));
        }

        /// <summary>This leg sends and receives toward the other again; false when no re-INVITE could be sent.</summary>
        public bool SendRcv(SipCall toBeRetrieved)
        {
            if (toBeRetrieved != null)
                toBeRetrieved.m_HeldBy = null;
            if (Dialog == null)
                return false;
            // A pending INVITE is answered through Change, which mirrors the device's offered
            // direction instead of forcing sendrecv.
            if (PendingIncomingInvite != null)
            {
                Change(toBeRetrieved == null ? LocalSdp : toBeRetrieved.RemoteSdp);
                return true;
            }
            // Unlike Change, this sends the re-INVITE in any state once a dialog exists.
            SessionDescription sdp = WithDirection(toBeRetrieved == null ? null : toBeRetrieved.RemoteSdp, SessionDescription.SessionDirection.sendrecv);
            if (sdp == null)
                return false;
            LocalSdp = sdp;
            Dialog.SendInvite(sdp, null);
            return true;
        }

        /// <summary>Takes the held leg back: both are connected again.</summary>
        public void Retrieve(SipCall toBeRetrieved)
        {
            if (toBeRetrieved == null)
                return;
            toBeRetrieved.m_HeldBy = null;
            toBeRetrieved.HeldByAssociationId = null;
            // Forced, so both devices get fresh descriptions even though the legs may still be
            // paired.
            ConnectTo(toBeRetrieved, true);
        }

        private void AnswerOwnReinvite()
        {
            SipServerInviteTransaction pending = PendingIncomingInvite;
            // Answers with the peer's media mirrored, else this leg's last description, else an
            // inactive copy of the device's offer.
            if (pending != null)
                Respond(pending, 200, AnswerFor(ConnectedTo != null ? ConnectedTo.RemoteSdp : LocalSdp) ?? BlackHoleOf(RemoteSdp));
        }

        /// <summary>Leaves the leg without media (inactive); true when something was sent.</summary>
        public bool BlackHole()
        {
            // An inactive copy of the device's offer, else of the last description sent. It is
            // delivered in the same three ways as Change, but the re-INVITE goes out in any state
            // once a dialog exists.
            SessionDescription hole = BlackHoleOf(RemoteSdp) ?? BlackHoleOf(LocalSdp);
            if (PendingIncomingInvite != null)
            {
                Respond(PendingIncomingInvite, 200, hole);
                return true;
            }
            if (NeedCompletionSequence > 0 && Dialog != null)
            {
                Complete(hole);
                return true;
            }
            if (Dialog != null && hole != null)
            {
                LocalSdp = hole;
                Dialog.SendInvite(hole, null);
                return true;
            }
            return false;
        }

        /// <summary>Hangs the leg up: BYE, CANCEL, or a final refusal of the INVITE received.</summary>
        public void Clear()
        {
            Clear(0);
        }

        public void Clear(int reason)
        {
            // Dying makes SubstituteRequests and SubstituteLastInvite refuse from now on.
            Dying = true;
            if (reason != 0)
                ClearInfo = reason;
            SipServerInviteTransaction pending = PendingIncomingInvite;
            // Only the initial INVITE is refused. A reason from 300 to 699 is used as the status
            // and anything else gives 480: Clear(486) answers 486, Clear(0) answers 480. A pending
            // re-INVITE falls through to the BYE branch.
            if (pending != null && ReferenceEquals(pending.InitialRequest, InitialRequest))
            {
                Respond(pending, reason >= 300 && reason < 700 ? reason : 480, null);
                return;
            }
            if (Dialog != null && (State == PartyState.Connected || State == PartyState.Held || State == PartyState.Active || State == PartyState.Connecting || m_Answered || !Incoming && NeedCompletionSequence > 0))
            {
                // A 2xx still waiting for its ACK is completed with inactive media before the BYE.
                if (NeedCompletionSequence > 0)
                    Complete(BlackHoleOf(RemoteSdp));
                Dialog.SendBye();
                return;
            }
            if (!Incoming && InitialRequest.Transaction is SipClientInviteTransaction && !((SipClientInviteTransaction)InitialRequest.Transaction).IsCompleted)
            {
                // An outgoing INVITE with no final response is cancelled.
                Core.Process(InitialRequest.Derive(SipRequest.Method.CANCEL, true));
                return;
            }
            // With nothing to send, the leg is torn down locally.
            EvtDisconnected();
        }

        /// <summary>Ends the leg at once (a BYE is sent if there is a dialog, without waiting for it).</summary>
        public void Kill()
        {
            Dying = true;
            SipDialog dialog = Dialog;
            if (dialog != null)
            {
                try
                {
                    dialog.SendBye();
                }
                catch (Exception e)
                {
                    // A failure to send the BYE is logged so the leg is still removed.
                    UACore.Monitoring.Log(e, "SipCall");
                }
            }
            EvtDisconnected();
        }

        /// <summary>Sends the unanswered incoming call elsewhere (302); false when it can't be.</summary>
        public bool Redirect(SipURI destination, int validity)
        {
            SipServerInviteTransaction pending = PendingIncomingInvite;
            // Only an initial INVITE still waiting for its answer can be redirected.
            if (pending == null || !ReferenceEquals(pending.InitialRequest, InitialRequest))
                return false;
            SipResponse response = new SipResponse(InitialRequest, new SipResponse.ResponseStatus(302, "Moved Temporarily"));
            SipAddressHeader contact = new SipAddressHeader(destination);
            // An expires parameter is added to the Contact only for a positive validity.
            if (validity > 0)
                contact.Parameters["expires"] = validity.ToString();
            response.SipHeaders.Contact.Add(contact);
            Dying = true;
            pending.Process(response);
            return true;
        }

        /// <summary>Moves the leg into another conversation.</summary>
        public void ChangeConversation(SipConversation conversation, bool retrieve)
        {
            SipConversation old = Conversation;
            if (ReferenceEquals(old, conversation))
                return;
            // The new conversation is set before the old one is told to remove the leg.
            Conversation = conversation;
            if (old != null)
                old.RemoveCall(this);
            conversation.AddCall(this);
            // With retrieve, media is re-exchanged only if the current peer is already in the
            // target conversation.
            if (retrieve && ConnectedTo != null && ConnectedTo.Conversation == conversation)
                ConnectTo(ConnectedTo, true);
        }

        /// <summary>Moves the leg into a new conversation of the controller and returns it.</summary>
        public ICtiConversation InitNewConversation(ICtiController controller, bool keepConnection)
        {
            SipConversation old = Conversation;
            // Conversation is null while the old conversation removes the leg, then the new one is
            // created with this leg.
            Conversation = null;
            // When the connection is not kept, the media pairing is dropped without sending any
            // description.
            if (!keepConnection)
                Disconnect();
            if (old != null)
                old.RemoveCall(this);
            Conversation = new SipConversation(this, controller);
            return Conversation;
        }

        public void ProcessDtmf(byte[] body)
        {
            if (Conversation != null)
                Conversation.ProcessDtmf(this, body);
        }

        public bool SubstituteRequests(SipRequest request)
        {
            // A dying leg keeps its requests.
            if (Dying)
                return false;
            InitialRequest = request;
            LastInvite = request;
            return true;
        }

        public bool SubstituteLastInvite(SipRequest request)
        {
            if (Dying)
                return false;
            LastInvite = request;
            return true;
        }

        /// <summary>Tells the caller of an unanswered incoming leg that it rings (183 with the media when early).</summary>
        public bool SendProvisional(bool sessionProgress, SessionDescription sdp)
        {
            SipServerInviteTransaction pending = PendingIncomingInvite;
            if (pending == null || !ReferenceEquals(pending.InitialRequest, InitialRequest))
                return false;
            // A 183 carries an answer built from sdp with the direction mirrored; a 180 carries no
            // body.
            Respond(pending, sessionProgress ? 183 : 180, sessionProgress ? AnswerFor(sdp) : null);
            if (State == PartyState.Offered)
                SetState(PartyState.Alerting);
            return true;
        }

        public void EvtRinging(bool sessionProgress)
        {
            // Only an outgoing leg in Delivered moves to Alerting here.
            if (State == PartyState.Delivered)
                SetState(PartyState.Alerting);
            SipConversation conversation = Conversation;
            if (conversation == null)
                return;
            foreach (ICtiParty party in conversation.AllParties)
            {
                SipCall caller = conversation.GetSipCall(party);
                // Progress is relayed only to incoming legs that placed this one through
                // ConnectTo(uri, ...). This leg's device media is passed along as early media.
                if (caller != null && caller.Incoming && caller.IsMatchingPotentialDestination(this))
                    caller.SendProvisional(sessionProgress, RemoteSdp);
            }
        }

        public void EvtConnected()
        {
            // A 2xx offer with no peer now or waiting is still ACKed, with inactive media, so the
            // dialog completes.
            if (NeedCompletionSequence > 0 && ConnectedTo == null && WaitingConnectTo == null && Dialog != null)
                Complete(BlackHoleOf(RemoteSdp));
            SetState(PartyState.Connected);
        }

        public void EvtHeld()
        {
            // A pending ACK is answered with the peer's media as offered, or with inactive media
            // when there is no peer.
            if (NeedCompletionSequence > 0 && Dialog != null)
                Complete(ConnectedTo != null ? ConnectedTo.RemoteSdp : BlackHoleOf(RemoteSdp));
            SetState(PartyState.Held);
        }

        /// <summary>The device re-INVITEd with a new offer: it goes to the connected leg, and is answered with its media.</summary>
        public void EvtReinvited()
        {
            SipCall peer = ConnectedTo;
            if (peer != null)
            {
                // Change answers the device's pending re-INVITE with the peer's media, then the
                // peer is offered the device's new media. Without a peer the re-INVITE is answered
                // inactive.
                Change(peer.RemoteSdp);
                peer.Change(RemoteSdp);
            }
            else
                BlackHole();
        }

        public void EvtDisconnected()
        {
            lock (m_Sync)
            {
                // Checked and set under the lock, so when several paths end the leg only the first
                // tears it down.
                if (m_Removed)
                    return;
                m_Removed = true;
            }
            Dying = true;
            Disconnect();
            // State Null is reported to the conversation before the leg is removed from the core.
            SetState(PartyState.Null);
            Core.RemoveSipCall(this);
        }

        public void DialogCreated(SipDialog dialog)
        {
            Dialog = dialog;
        }

        public void DialogDestroyed(SipDialog dialog)
        {
            DialogDestroyed(dialog, 0);
        }

        public void DialogDestroyed(SipDialog dialog, int reason)
        {
            // Events from a dialog other than the current one are ignored.
            if (!ReferenceEquals(Dialog, dialog))
                return;
            if (reason != 0)
                ClearInfo = reason;
            EvtDisconnected();
        }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2}, {3})", ID, Address, Role, State);
        }
    }
}
