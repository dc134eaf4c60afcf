using ZalriRex.Admin;

namespace ZalriRex.Data
{
	// Notices about a contact that the services hand to the dispatcher (HttpChat.Events.ContactIsUpdated and
	// the like). They sit in the server framework, not in ZalriRex.Data's own assembly, since they name
	// ZalriRex.Admin types and the framework's admin access names ZalriRex.Data ones.

	public enum DisconnectParty
	{
		Customer,
		Agent,
		System,
		DisconnectSystem,
		DisconnectScript,
	}

	public enum MappedReason
	{
		Cancel,
		AutomaticTreatment,
		RoutingRule,
		Rejected,
		Abandon,
	}

	/// <summary>A chat contact is offered to its activity.</summary>
	public partial class ChatContactOffered
	{
		public MediaType ContactType { get; set; }
		public string ContactId { get; set; }
		public string ActivityId { get; set; }
		public string CampaignId { get; set; }
		public string Originator { get; set; }
		public string Destination { get; set; }
	}

	public partial class ContactDisconnected
	{
		public string ContactId { get; set; }
		public DisconnectParty DisconnectParty { get; set; }
		public MappedReason MappedReason { get; set; }
		public int EndReason { get; set; }
	}

	/// <summary>The contact's activity is closed; the reaction is what its planning says.</summary>
	public partial class ActivityIsClosed
	{
		public string ContactId { get; set; }
		public OverflowAction Reaction { get; set; }
		public string ReactionValue { get; set; }
	}

	public partial class Enqueue
	{
		public string ContactId { get; set; }
		public string QueueId { get; set; }
		public int QueuePosition { get; set; }
		public int EstimatedWaiting { get; set; }
	}

	public partial class Dequeue
	{
		public string ContactId { get; set; }
		public string QueueId { get; set; }
		public int QueuePosition { get; set; }
		public int EstimatedWaiting { get; set; }
		public int BroadcastedQueuePosition { get; set; }
		public int BroadcastedEstimatedWaiting { get; set; }
	}

	public partial class AgentProcessing
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
		public string TeamId { get; set; }
	}
}
