using System;

namespace ZalriRex.Data
{
	/// <summary>A mail contact is offered to its activity.</summary>
	public partial class EMailContactOffered
	{
		public MediaType ContactType { get; set; }
		public string ContactId { get; set; }
		public string ActivityId { get; set; }
		public string CampaignId { get; set; }
		public DateTime UTCDateTime { get; set; }
		public TimeSpan TimezoneOffset { get; set; }
		public string Originator { get; set; }
		public string Destination { get; set; }
		public string Subject { get; set; }
	}

	/// <summary>A consultation on the contact ended; Transfer says the contact went to the consulted party.</summary>
	public partial class tempConsultEnd
	{
		public string ContactId { get; set; }
		public bool Transfer { get; set; }
	}

	/// <summary>The agent asked to forward the contact to a destination outside the centre.</summary>
	public partial class tempForwardRequest
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
		public string Destination { get; set; }
	}

	public partial class tempForwardResult
	{
		public string ContactId { get; set; }
		public bool Transfered { get; set; }
		public bool External { get; set; }
	}
}
