using System;
using System.Linq;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
    /// <summary>Gives every conversation the one PhoneController (the SIP server builds it by ControllerType).</summary>
    public class PhoneControllerMaster : ICtiControllerMaster
    {
        private PhoneController m_Controller;

        public SipServerSettings Settings { get; set; }
        public ICtiCore Core { get; set; }

        public ICtiController GetController(ICtiConversation conversation)
        {
            if (m_Controller == null)
                m_Controller = new PhoneController((UACore)Core);
            return m_Controller;
        }

        public ICtiController[] Controllers { get { return new[] { GetController(null) }; } }
    }

    /// <summary>
    /// Plain call control between the phones of the admin data: a call to the extension (short code or id)
    /// of a registered phone is connected to it, any other call is cleared; when a party hangs up, the other
    /// legs are hung up; a transfer a phone asks for (REFER) goes to the extension it names. Resources come
    /// from the admin data's resources whose Role names the role asked, else none. Other events are ignored.
    /// </summary>
    public class PhoneController : ICtiController
    {
        private readonly UACore m_Core;

        public PhoneController(UACore core)
        {
            m_Core = core;
        }

        /// <summary>Where the phone of that extension is registered, or null.</summary>
        private Destination RegisteredPhone(string extension)
        {
            Phone phone = m_Core.Devices.GetPhone(extension);
            string binding = phone == null || string.IsNullOrEmpty(phone.Address) ? null : m_Core.UriByRegistrationId(phone.Address);
            return binding == null ? null : new Destination(binding, PartyRole.Customer, phone.Id);
        }

        /// <summary>An address of this server for the extension, which MakeCall and Transfer map through GetInternalDestinationMapping.</summary>
        private Destination Internal(string extension)
        {
            return new Destination("sip:" + extension + "@" + m_Core.Settings.Channels[0].PublicAddress, PartyRole.Customer, extension);
        }

        public void EvtPartyOffered(ICtiConversation conversation, ICtiParty party)
        {
            if (!((SipConversation)conversation).MakeCall(party, Internal(party.DNIS)).IsSuccess)
                conversation.Clear();
        }

        public void EvtPartyDisconnected(ICtiConversation conversation, ICtiParty party, int clearInfo)
        {
            foreach (ICtiParty other in conversation.Parties.Where(p => p != party && p.State != PartyState.Null))
                ((SipParty)other).Clear();
        }

        public bool EvtTransferRequested(ICtiConversation conversation, ICtiParty party, string destination)
        {
            return ((SipConversation)conversation).Transfer(party, Internal(destination), this).IsSuccess;
        }

        public Destination GetResource(ICtiConversation conversation, PartyRole role)
        {
            AdminAccess admin = m_Core.Settings.Domain["AdminAccess"] as AdminAccess;
            Resource resource = admin == null ? null : admin.Resources.FirstOrDefault(r => string.Equals(r.Role, role.ToString(), StringComparison.OrdinalIgnoreCase));
            return resource == null ? null : new Destination(resource.Address, role, resource.Id);
        }

        public Destination GetInternalDestinationMapping(ICtiConversation conversation, Destination destination, string internalDestination)
        {
            return RegisteredPhone(internalDestination);
        }

        public void EvtPartyConnected(ICtiConversation conversation, ICtiParty party) { }
        public void EvtHiddenPartyConnected(ICtiConversation conversation, ICtiParty party) { }
        public void EvtPartyHeld(ICtiConversation conversation, ICtiParty party) { }
        public void EvtPartyDialing(ICtiConversation conversation, ICtiParty party) { }
        public void EvtPartyRinging(ICtiConversation conversation, ICtiParty party) { }
        public void EvtHiddenPartyDisconnected(ICtiConversation conversation, ICtiParty party, int clearInfo) { }
        public void EvtConferenceStatusChanged(ICtiConversation conversation, bool conference) { }
        public void EvtConversationDataChanged(ICtiConversation conversation, IConversationProperties properties) { }
        public void EvtTransferring(ICtiConversation from, ICtiParty[] removed, ICtiConversation to, ICtiParty[] added) { }
        public void EvtDtmfReceived(ICtiConversation conversation, ICtiParty party, string signal) { }
        public void EvtTransferSucceeded(ICtiConversation conversation) { }
        public void EvtTransferFailed(ICtiConversation conversation) { }
        public bool EvtPopupRequested(ICtiConversation conversation, ICtiParty party, string destination) { return false; }
        public bool EvtPopupRequested(string requestor, string destination) { return false; }
        public bool EvtMakeCallRequested(string requestor, Destination destination) { return false; }
        public bool EvtSubscriptionRequested(string resource, string subscriber, string eventPackage) { return true; }
        public void EvtSubscriptionInitiated(object subscription) { }
        public void EvtSubscriptionTerminated(object subscription) { }
        public void EvtNotificationReceived(object subscription) { }
        public void StatPhoneContactRecordingStart(string contactId, string fileName, string sequence) { }
        public void StatPhoneContactRecordingStop(string contactId) { }
        public string TraceInfo { get { return ""; } }
    }
}
