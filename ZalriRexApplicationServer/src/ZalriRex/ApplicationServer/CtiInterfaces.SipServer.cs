using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer
{
	/// <summary>One participant (call leg) of a conversation as the controllers see it.</summary>
	public partial interface ICtiParty
	{
		string ID { get; }
		PartyState State { get; }
		PartyRole Role { get; }
		string Address { get; }
		string ANI { get; }
		string DNIS { get; }
		string Location { get; }
		string MonitorId { get; }
		string ResourceId { get; }
		string DeviceDescription { get; }
		ICtiConversation Conversation { get; }
		bool IsRoleAgent { get; }
		bool IsRoleCustomer { get; }
		bool IsRoleConsultedAgent { get; }
		bool IsRoleUnknown { get; }
		bool IsRolePreprocessor { get; }
		bool IsRoleRinger { get; }
		bool IsRoleAmdServer { get; }
		bool IsRoleQueueServer { get; }
		bool IsRoleAnnouncer { get; }
		bool IsRoleMonitoringServer { get; }
		bool IsRoleHoldServer { get; }
		bool IsRoleConferenceBridge { get; }
	}

	/// <summary>A conversation: the parties that talk together, and the requests a controller makes on it.</summary>
	public partial interface ICtiConversation
	{
		string Id { get; }
		ICtiController Controller { get; }
		ICtiParty[] Parties { get; }
		ICtiParty[] AllParties { get; }
		ICtiParty Agent { get; }
		ICtiParty Customer { get; }
		bool IsConference { get; }
		IConversationProperties Properties { get; }
		PartyArrayResult Clear();
		ConversationResult Transfer(ICtiParty requestor);
	}

	/// <summary>The call logic that the SIP server reports to and asks for resources.</summary>
	public partial interface ICtiController
	{
		void EvtPartyOffered(ICtiConversation conversation, ICtiParty party);
		void EvtPartyConnected(ICtiConversation conversation, ICtiParty party);
		void EvtHiddenPartyConnected(ICtiConversation conversation, ICtiParty party);
		void EvtPartyHeld(ICtiConversation conversation, ICtiParty party);
		void EvtPartyDialing(ICtiConversation conversation, ICtiParty party);
		void EvtPartyRinging(ICtiConversation conversation, ICtiParty party);
		void EvtPartyDisconnected(ICtiConversation conversation, ICtiParty party, int clearInfo);
		void EvtHiddenPartyDisconnected(ICtiConversation conversation, ICtiParty party, int clearInfo);
		void EvtConferenceStatusChanged(ICtiConversation conversation, bool conference);
		void EvtConversationDataChanged(ICtiConversation conversation, IConversationProperties properties);
		void EvtTransferring(ICtiConversation from, ICtiParty[] removed, ICtiConversation to, ICtiParty[] added);
		void EvtDtmfReceived(ICtiConversation conversation, ICtiParty party, string signal);
		void EvtTransferSucceeded(ICtiConversation conversation);
		void EvtTransferFailed(ICtiConversation conversation);
		bool EvtPopupRequested(ICtiConversation conversation, ICtiParty party, string destination);
		bool EvtPopupRequested(string requestor, string destination);
		bool EvtTransferRequested(ICtiConversation conversation, ICtiParty party, string destination);
		bool EvtMakeCallRequested(string requestor, Destination destination);
		bool EvtSubscriptionRequested(string resource, string subscriber, string eventPackage);
		/// <summary>The subscription is the SIP server's Subscription.</summary>
		void EvtSubscriptionInitiated(object subscription);
		void EvtSubscriptionTerminated(object subscription);
		void EvtNotificationReceived(object subscription);
		Destination GetResource(ICtiConversation conversation, PartyRole role);
		Destination GetInternalDestinationMapping(ICtiConversation conversation, Destination destination, string internalDestination);
		void StatPhoneContactRecordingStart(string contactId, string fileName, string sequence);
		void StatPhoneContactRecordingStop(string contactId);
		string TraceInfo { get; }
	}

	/// <summary>The call server core that controllers drive (the SIP server's UACore).</summary>
	public partial interface ICtiCore
	{
	}

	/// <summary>Gives each conversation its controller; built by type name from the SIP server's ControllerType.</summary>
	public partial interface ICtiControllerMaster
	{
		SipServerSettings Settings { get; set; }
		ICtiCore Core { get; set; }
		ICtiController GetController(ICtiConversation conversation);
		ICtiController[] Controllers { get; }
	}

	/// <summary>Keeps the registrations of devices.</summary>
	public partial interface IRegistrationHandler
	{
	}

	/// <summary>Decides whether a station id that no phone holds may become an agent station.</summary>
	public partial interface IAgentStationValidator
	{
		void Init(SipServerSettings settings);
		bool Validate(string stationId);
	}
}
