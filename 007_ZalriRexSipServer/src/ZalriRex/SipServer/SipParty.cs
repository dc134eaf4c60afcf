/*
 * Wraps each call leg (SipCall) in a SipParty that shows the controller the leg's address, role,
 * device data and state, and forwards most actions to that call. SipParties keeps a conversation's
 * parties in a locked list and finds each party by reference to its call. It also turns a call's
 * state changes and DTMF into conversation events. The party state is cached and only Update
 * changes it. The ConnectTo, InitNewConversation and ChangeConversation methods return the party
 * that the target conversation's SipParties holds for the call, so that call must already have a
 * party there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// A party of a conversation as the controller sees it: one call leg (LastActive) with its role and
    /// state. Internal resources are told apart by the address the controller gave them ("announcer",
    /// "ringing", "queue", "preprocessor", "amd", "monitoring").
    /// </summary>
    public partial class SipParty : ICtiParty
    {
        /// <summary>
        /// Cached party state, which can differ from the leg's own state because Update maps Active
        /// and Connecting to Connected.
        /// </summary>
        private PartyState m_State;

        public SipParty(SipCall call, int id)
        {
            LastActive = call;
            Number = id;
            Role = call.Role;
            // A call that joins already answered (moved by a transfer) keeps its state, so that its end is reported.
            m_State = PartyState.Null;
            // Because m_State starts at Null, this call adopts the leg's current state, for
            // example Connected for a leg that is already Active. Its result is discarded, so
            // building a party raises no state event.
            PartyState old;
            Update(out old);
        }

        public SipCall LastActive { get; private set; }
        /// <summary>The order of the party in its conversation.</summary>
        public int Number { get; private set; }
        public int PublicSequenceNumber { get; set; }
        /// <summary>
        /// The role lives on the call, not the party, so setting it here changes what every reader
        /// of LastActive.Role sees.
        /// </summary>
        public PartyRole Role { get { return LastActive.Role; } set { LastActive.Role = value; } }
        public PartyState State { get { return m_State; } }
        /// <summary>
        /// The call's ID joined to the party number, so a call "abc" held as party 2 gives "abc#2".
        /// </summary>
        public string ID { get { return LastActive.ID + "#" + Number; } }
        public string Address { get { return LastActive.Address; } }
        public bool Hidden { get { return LastActive.Hidden; } }
        public string MonitorId { get { return LastActive.MonitorId; } }
        public ICtiConversation Conversation { get { return LastActive.Conversation; } }

        public string ANI
        {
            // This is the user part of the From URI, or the whole canonical form when User is
            // null.
            get { return LastActive.InitialRequest.SipHeaders.From.Uri.User ?? LastActive.InitialRequest.SipHeaders.From.Uri.CanonicalForm; }
        }

        public string DNIS
        {
            // This is the user part of the request URI, or its canonical form when User is null.
            get { return LastActive.InitialRequest.RequestLine.URI.User ?? LastActive.InitialRequest.RequestLine.URI.CanonicalForm; }
        }

        /// <summary>
        /// A leg without a device gives null for these three values. DeviceDescription instead
        /// falls back to the address.
        /// </summary>
        public string Location { get { return LastActive.Device == null ? null : LastActive.Device.Location; } }
        public string DeviceId { get { return LastActive.Device == null ? null : LastActive.Device.ID; } }
        public string ResourceId { get { return LastActive.Device == null ? null : LastActive.Device.ResourceId; } }
        public string DeviceDescription { get { return LastActive.Device == null ? LastActive.Address : LastActive.Device.ToString(); } }

        public DeviceCapabilities Capabilities
        {
            // A leg without a device is treated as supporting re-INVITE only.
            get { return LastActive.Device == null ? DeviceCapabilities.ReinviteMethod : LastActive.Device.Capabilities; }
        }

        public bool AllowsRefer
        {
            get { return LastActive.Device != null && LastActive.Device.AllowsMethod("REFER"); }
        }

        /// <summary>
        /// Role is a set of bit flags, so one party can answer true to several of these tests.
        /// IsRoleUnknown is true only when no flag is set.
        /// </summary>
        public bool IsRoleAgent { get { return (Role & PartyRole.Agent) != 0; } }
        public bool IsRoleConsultedAgent { get { return (Role & PartyRole.Agent2) != 0; } }
        public bool IsRoleCustomer { get { return (Role & PartyRole.Customer) != 0; } }
        public bool IsRoleUnknown { get { return Role == PartyRole.Null; } }
        public bool IsRoleHoldServer { get { return LastActive.IsRoleHoldServer; } }
        public bool IsRoleConferenceBridge { get { return LastActive.IsRoleConferenceBridge; } }
        public bool IsRoleQueueServer { get { return LastActive.IsRoleQueueServer; } }
        public bool IsRoleAnnouncer { get { return LastActive.IsInternal("announcer"); } }
        public bool IsRoleRinger { get { return LastActive.IsInternal("ringing"); } }
        public bool IsRolePreprocessor { get { return LastActive.IsInternal("preprocessor"); } }
        public bool IsRoleAmdServer { get { return LastActive.IsInternal("amd"); } }
        /// <summary>
        /// A leg counts as monitoring either by its internal address or by the Monitoring flag in
        /// its call type.
        /// </summary>
        public bool IsRoleMonitoringServer { get { return LastActive.IsInternal("monitoring") || (LastActive.Type & CallType.Monitoring) != 0; } }

        /// <summary>Takes the leg's new state; true when the party's state changed.</summary>
        internal bool Update(out PartyState oldState)
        {
            // oldState is set even when the method returns false.
            oldState = m_State;
            PartyState state = LastActive.State;
            // Moving between Active and Connecting keeps Connected, so the method returns false
            // and no event follows. Going from Connecting to Active, for example, reports no
            // change.
            if (state == PartyState.Active || state == PartyState.Connecting)
                state = PartyState.Connected;
            if (state == m_State)
                return false;
            m_State = state;
            return true;
        }

        internal void ChangeDevice(Device device)
        {
            LastActive.Device = device;
        }

        /// <summary>Calls the destination for this party; the new party, or null when its address is no SIP URI.</summary>
        public ICtiParty ConnectTo(Destination destination, bool secure)
        {
            // Hidden comes from the destination itself. A null destination passes false here, and
            // the overload then returns null.
            return ConnectTo(destination, secure, destination != null && destination.Hidden);
        }

        public ICtiParty ConnectTo(Destination destination, bool secure, bool hidden)
        {
            if (destination == null)
                return null;
            SipURI uri = new SipURI(destination.RawValue);
            // A raw value that does not parse as a SIP URI places no call.
            if (!uri.IsValid)
                return null;
            SipCall call = LastActive.ConnectTo(uri, destination.Role, hidden, destination.ExternalLine, destination.Address, destination.DialerRequest, destination.AutoAnswer, destination.DialerRequestFlagged);
            // Looks up the party in the new call's own conversation.
            return call.Conversation.SipParties[call];
        }

        /// <summary>Connects this party's media with the other party's.</summary>
        public ICtiParty ConnectTo(ICtiParty party, bool secure)
        {
            SipParty other = party as SipParty;
            // A party that is not a SipParty gets null, and no media is changed.
            if (other == null)
                return null;
            LastActive.ConnectTo(other.LastActive, secure);
            return other;
        }

        public ICtiParty DevConnectTo(ICtiParty party)
        {
            // This is the non-secure form. SecureConnectTo below places a call with secure set to
            // true.
            return ConnectTo(party, false);
        }

        public ICtiParty SecureConnectTo(Destination destination, bool hidden)
        {
            return ConnectTo(destination, true, hidden);
        }

        /// <summary>Lets this unanswered party hear the other's early media (183).</summary>
        public bool Send183SDP(ICtiParty party)
        {
            SipParty other = party as SipParty;
            // Returns false for a party that is not a SipParty. Otherwise it returns the result of
            // sending the other leg's remote SDP in a provisional response.
            return other != null && LastActive.SendProvisional(true, other.LastActive.RemoteSdp);
        }

        public bool BlackHole()
        {
            return LastActive.BlackHole();
        }

        public void Clear()
        {
            LastActive.Clear();
        }

        public void Clear(int reason)
        {
            LastActive.Clear(reason);
        }

        public ICtiParty InitNewConversation(ICtiController controller)
        {
            SipConversation conversation = LastActive.InitNewConversation(controller, true) as SipConversation;
            // The party is looked up again by LastActive in the newly created conversation.
            return conversation.SipParties[LastActive];
        }

        public ICtiParty ChangeConversation(SipConversation conversation, bool retrieve)
        {
            LastActive.ChangeConversation(conversation, retrieve);
            // The same call is now in the target conversation, and the party returned is the one
            // held there.
            return conversation.SipParties[LastActive];
        }

        /// <summary>Points this party's media at the other party (after the conversation it was in is gone).</summary>
        public void ChangeDestination(ICtiParty party)
        {
            SipParty other = party as SipParty;
            // This always connects with secure set to true. A party that is not a SipParty is
            // ignored.
            if (other != null)
                LastActive.ConnectTo(other.LastActive, true);
        }

        /// <summary>Asks the device to call the destination itself (REFER in the dialog).</summary>
        public void SendRefer(Destination destination)
        {
            SipDialog dialog = LastActive.Dialog;
            // With no dialog or no destination, nothing is sent.
            if (dialog == null || destination == null)
                return;
            SipRequest refer = dialog.CreateRequest(SipRequest.Method.REFER);
            // The destination URI goes into Refer-To inside angle brackets. Unlike ConnectTo, this
            // method does not check IsValid first.
            refer.SipHeaders.ReferTo = new SipValueHeader("<" + new SipURI(destination.RawValue) + ">");
            LastActive.Core.Process(refer);
        }

        /// <summary>Sends the device a URL to open (a MESSAGE in the dialog).</summary>
        public void Popup(string url)
        {
            SipDialog dialog = LastActive.Dialog;
            // With no dialog, the URL is dropped. The body is the UTF-8 text sent as text/plain.
            if (dialog != null)
                dialog.Send(SipRequest.Method.MESSAGE, System.Text.Encoding.UTF8.GetBytes(url), "text/plain");
        }

        /// <summary>Makes the party's device the agent station of the association; the device id when it changed.</summary>
        public string EnsureAgent(string associationId, string monitoringUniqueId)
        {
            Device device = LastActive.Device;
            // Without a device nothing changes and null is returned.
            if (device == null)
                return null;
            // The monitor id is set before the association is compared, so it is updated even when
            // the method returns null.
            if (monitoringUniqueId != null)
                LastActive.MonitorId = monitoringUniqueId;
            if (device.AssociationId == associationId)
                return null;
            device.AssociationId = associationId;
            device.AssociationIdIsDynamic = true;
            // Clears Customer and sets Agent while keeping the other flags. For example,
            // Customer|Agent2 becomes Agent|Agent2.
            Role = (Role & ~PartyRole.Customer) | PartyRole.Agent;
            return device.ID;
        }

        public override string ToString()
        {
            return ID + " " + Address + " " + Role + " " + State;
        }
    }

    /// <summary>The parties of a conversation, one per call leg, in the order they joined.</summary>
    public partial class SipParties : IEnumerable<SipParty>
    {
        /// <summary>
        /// Every member locks on this list before touching it.
        /// </summary>
        private readonly List<SipParty> m_Parties = new List<SipParty>();

        public SipParty this[SipCall call]
        {
            get
            {
                // Matches by reference to the call, not by equality. Returns null when no party
                // holds it.
                lock (m_Parties)
                    return m_Parties.FirstOrDefault(p => ReferenceEquals(p.LastActive, call));
            }
        }

        public int Count { get { lock (m_Parties) return m_Parties.Count; } }

        /// <summary>Adds a party for the call; false when it has one.</summary>
        public bool Add(SipCall call, int id)
        {
            lock (m_Parties)
            {
                // A call that already has a party is refused. The id is not checked for
                // duplicates.
                if (m_Parties.Any(p => ReferenceEquals(p.LastActive, call)))
                    return false;
                m_Parties.Add(new SipParty(call, id));
                return true;
            }
        }

        public bool Remove(SipCall call)
        {
            lock (m_Parties)
                return m_Parties.RemoveAll(p => ReferenceEquals(p.LastActive, call)) > 0;
        }

        public void ChangeDevice(SipCall call, Device device)
        {
            // Only the lookup runs under the lock. The device change itself happens outside it.
            SipParty party = this[call];
            if (party != null)
                party.ChangeDevice(device);
        }

        /// <summary>The call's state changed: its party's too, which the conversation reports.</summary>
        public void SipCallStateChanged(SipCall call)
        {
            SipParty party = this[call];
            PartyState old;
            // The event is raised only when Update reports a change, and outside the list's lock.
            // It carries the old state, the new state and the call's ClearInfo.
            if (party != null && party.Update(out old))
                call.Conversation.EvtPartyStateChanged(party, old, party.State, call.ClearInfo);
        }

        public void ProcessDtmf(SipCall call, byte[] dtmf)
        {
            SipParty party = this[call];
            // DTMF from a call with no party here is dropped.
            if (party != null)
                call.Conversation.EvtDtmfReceived(party, dtmf);
        }

        /// <summary>The parties, hidden ones only when asked.</summary>
        public ICtiParty[] ToArray(bool includeHidden)
        {
            lock (m_Parties)
                return m_Parties.Where(p => includeHidden || !p.Hidden).Cast<ICtiParty>().ToArray();
        }

        public IEnumerator<SipParty> GetEnumerator()
        {
            // Enumeration walks a snapshot taken under the lock. Adds and removes during a loop do
            // not affect it, and no lock is held while iterating.
            List<SipParty> copy;
            lock (m_Parties)
                copy = new List<SipParty>(m_Parties);
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
