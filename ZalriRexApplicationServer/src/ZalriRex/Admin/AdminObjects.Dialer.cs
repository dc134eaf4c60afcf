using System.Collections.Generic;
using System.Xml;

namespace ZalriRex.Admin
{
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

	/// <summary>What an outbound activity's abandon rate is counted on.</summary>
	public enum AbandonRateMode
	{
		Calls,
		Contacts,
	}

	/// <summary>What an outbound activity does while its planning is closed.</summary>
	public enum OutboundClosingAction
	{
		None,
		Pause,
		SwitchMode,
	}

	/// <summary>An object of the admin data that rights are given on.</summary>
	public partial class AdminObject
	{
	}

	public partial interface IActivity
	{
		string CampaignId { get; }
		string QueueId { get; }
		List<ActivitySkill> ActivitySkills { get; }
		List<ActivityLanguage> ActivityLanguages { get; }
		/// <summary>The activity's contact lists, for the dialer's contacts provider.</summary>
		IList<ActivityDataSource> DataSources { get; }
		/// <summary>The activity that callbacks of this one go to.</summary>
		string BestCallbackActivity { get; }
	}

	/// <summary>A contact list of an activity: its id, the contacts source type that reads it, where it is and that source's settings.</summary>
	public partial class ActivityDataSource
	{
		public string Id { get; set; }
		public string Type { get; set; }
		public string Connection { get; set; }
		public string DataSource { get; set; }
		public XmlNode Configuration { get; set; }
	}

	public partial class Skill
	{
		public string Id { get; set; }
	}

	public partial class ActivitySkill
	{
		public Skill Skill { get; set; }
		public int DecreaseDuration { get; set; }
	}

	public partial class ActivityLanguage
	{
		public int DecreaseDuration { get; set; }
	}

	public partial class InboundActivity : AdminObject
	{
		public IList<ActivityDataSource> DataSources { get; set; } = new List<ActivityDataSource>();
		public string BestCallbackActivity { get; set; }
		/// <summary>The outbound activity that callbacks asked for on this one are dialed in.</summary>
		public string CallbackActivityId { get; set; }
	}

	/// <summary>An outbound activity (table "OutboundActivity"): the dialer's settings for dialing its contacts.</summary>
	public partial class OutboundActivity : AdminObject, IActivity
	{
		public string Id { get; set; }
		public MediaType Type { get; set; }
		public XmlNode ProviderConfigSettings { get; set; }
		public bool Active { get; set; }
		public string Description { get; set; }
		public string CampaignId { get; set; }
		public string QueueId { get; set; }
		public List<ActivitySkill> ActivitySkills { get; set; } = new List<ActivitySkill>();
		public List<ActivityLanguage> ActivityLanguages { get; set; } = new List<ActivityLanguage>();
		public IList<ActivityDataSource> DataSources { get; set; } = new List<ActivityDataSource>();
		public string BestCallbackActivity { get; set; }
		public DialingMode Mode { get; set; }
		public bool Paused { get; set; }
		public int BlackListCategory { get; set; }
		public string BlackListProvider { get; set; }
		public bool EnqueueCallbacks { get; set; }
		public string LocationId { get; set; }
		public AbandonRateMode AbandonRateInterpretation { get; set; }
		public int MaxAbandons { get; set; }
		public int MaxDialPerAgent { get; set; }
		public int DialPerAgent { get; set; }
		public int DialAttemptsRules { get; set; }
		public CallbackRule CallbackRule { get; set; }
	}

	/// <summary>How often a callback may be dialed; 0: no limit.</summary>
	public partial class CallbackRule
	{
		public int MaxDialAttempts { get; set; }
	}

	public partial class Campaign
	{
		public string AppointmentsContext { get; set; }
		public string SystemTable { get; set; }
		public string QuotasTable { get; set; }
		public string QuotasTimeRelatedField { get; set; }
		public int QuotasGranularity { get; set; }
		public int QuotasMinimumDelay { get; set; }
		public int QuotasMaximumDelay { get; set; }
		public bool QuotasTimeRelatedFieldIsNow { get; set; }
		/// <summary>The id of the number format the campaign's numbers are written in.</summary>
		public string NumberFormat { get; set; }
	}

	/// <summary>A location (table "Location"): the number format of its numbers.</summary>
	public partial class Location
	{
		public string Id { get; set; }
		public string NumberFormat { get; set; }
	}

	public partial class ClosedAction
	{
		public OutboundClosingAction OutboundClosingActionValue { get; set; }
	}

	/// <summary>Converts numbers from one format to another.</summary>
	public partial interface INumberFormatEngine
	{
		string Description { get; }
		bool CanConvertTo(INumberFormatEngine target);
		string ConvertTo(string number, INumberFormatEngine target);
	}

	/// <summary>A number format (table "NumberFormat").</summary>
	public partial class NumberFormat
	{
		public string Id { get; set; }
		public INumberFormatEngine Engine { get; set; }
	}

	/// <summary>The global number format, the one black lists are kept in: numbers are taken as written.</summary>
	public partial class GlobalFormatEngine : INumberFormatEngine
	{
		public static readonly GlobalFormatEngine Engine = new GlobalFormatEngine();

		public string Description { get { return "Global"; } }

		public bool CanConvertTo(INumberFormatEngine target)
		{
			return target == this;
		}

		public string ConvertTo(string number, INumberFormatEngine target)
		{
			return target == this ? number : null;
		}
	}
}
