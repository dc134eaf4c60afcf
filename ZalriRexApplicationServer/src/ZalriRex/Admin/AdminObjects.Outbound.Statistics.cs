using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ZalriRex.Admin
{
	// The outbound activities as the statistics (008) read them. The dialer's branch defines the same members
	// (AdminObjects.Dialer.cs, AdminAccess.Dialer.cs): once both are in, this file goes and theirs stays.

	/// <summary>How an outbound activity dials.</summary>
	public enum DialingMode
	{
		None = 0,
		Preview = 1,
		Progressive = 2,
		Predictive = 3,
		CallCenter = 4,
		ConferenceInvite = 5,
		Ghost = 6,
		Callback = 7,
		ForcedCallback = 8,
	}

	/// <summary>An outbound activity (table "OutboundActivity").</summary>
	public partial class OutboundActivity : IActivity
	{
		public string Id { get; set; }
		public MediaType Type { get; set; }
		public XmlNode ProviderConfigSettings { get; set; }
		public bool Active { get; set; }
		public string Description { get; set; }
		public string CampaignId { get; set; }
		public string QueueId { get; set; }
		public DialingMode Mode { get; set; }
		public bool Paused { get; set; }
	}

	public partial class AdminAccess
	{
		public IEnumerable<OutboundActivity> OutboundActivities
		{
			get { WatchStatistics(); lock (m_Sync) return m_StatisticsOutbound.ToList(); }
		}
	}
}
