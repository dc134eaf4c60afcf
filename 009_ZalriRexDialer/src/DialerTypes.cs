using System;
using System.Collections.Generic;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex
{
	/// <summary>Why a dial ended; names used by the different parts for the same end share one value.</summary>
	public enum DialDisconnectionReason
	{
		None,
		Answered,
		Voice,
		Congestion,
		CongestionGiveUp,
		Disconnected,
		Abandoned,
		Unreached,
		NoAnswer,
		Busy,
		ProspectBusy,
		MachineDetected,
		AnsMachDetected,
		AgentUnavailable,
		Fax,
		Error,
		Dropped,
		CalledPartyNotRegistered,
		PreemptByRedirection,
		SitProgress,
	}
}

// Namespaces the part's files import and use nothing of.
namespace ZalriRex.Db { }
namespace ZalriRex.Cti { }
namespace ZalriRex.ApplicationServer.Cloud { }

namespace ZalriRex.Dialer
{
	/// <summary>The progress of one dial.</summary>
	public enum DialingState
	{
		Ready,
		Dialing,
		Progress,
		Connected,
		Running,
	}

	/// <summary>What the dialer tells a contact source of a contact it will not dial as it is.</summary>
	public enum ContactState
	{
		None,
		DestinationInBlackList,
		Invalid_AgentUnavailable,
		Invalid_MachineDetected,
		Invalid_MaxDialAttempts,
	}

	public enum ContactDestinationRole
	{
		None,
		Default = None,
		Home,
		Work,
		Cellular,
	}

	public enum ContactDestinationType
	{
		Unknown,
		Voice,
		Default = Voice,
		Landline,
		Mobile,
	}

	/// <summary>The dialer's view of an agent's state.</summary>
	public enum AgentState
	{
		LoggedOff,
		Online,
		Wrapup,
	}

	/// <summary>A dialing group of the admin data: the skills its agents are locked with.</summary>
	public class AdminDialingGroup
	{
		public class AdminDialingGroupSkill
		{
			public string SkillId { get; set; }
			public int Level { get; set; }
		}
	}

	/// <summary>One destination of a contact: where, at what cost, for which media, and what it is.</summary>
	public class ContactDestination
	{
		public string Destination { get; set; }
		public int Cost { get; set; }
		public MediaType Media { get; set; }
		public ContactDestinationRole Role { get; set; }
		public ContactDestinationType Type { get; set; }
	}

	/// <summary>A contact as a contacts source hands it to the dialer.</summary>
	public class ContactInformation
	{
		private readonly List<ContactDestination> m_Destinations = new List<ContactDestination>();

		public string ContactId { get; set; }
		public string CustomerId { get; set; }
		public string ContactListId { get; set; }
		public string ActivityId { get; set; }
		public string Skills { get; set; }
		public string Originator { get; set; }
		public bool IsCallback { get; set; }
		public string Description { get; set; }
		public int ExpectedProfit { get; set; }
		public ContactDestination TargetDestination { get; set; }
		public string TargetHandler { get; set; }
		public IList<Tuple<FieldMeanings, object>> MeaningfulFields { get; set; }
		public string ImportTag { get; set; }
		public string ImportSequence { get; set; }
		public string UUI { get; set; }
		public string CarrierId { get; set; }
		public string LocationId { get; set; }
		public bool Voicemail { get; set; }
		public string VoicemailResource { get; set; }
		public string DialHistory { get; set; }
		public DateTime RestrictedDialStartDate { get; set; }
		/// <summary>A DialingMode value, or 0 for the activity's own.</summary>
		public int DialingModeOverride { get; set; }
		public int TotalDialed { get; set; }

		public int DestinationsCount
		{
			get { return m_Destinations.Count; }
		}

		public ContactDestination GetDestination(int index)
		{
			return m_Destinations[index];
		}

		public void AddDestination(ContactDestination destination)
		{
			m_Destinations.Add(destination);
		}

		/// <summary>The destinations of that media that have a number.</summary>
		public int ValidDestinationsCount(MediaType media)
		{
			int count = 0;
			foreach (ContactDestination d in m_Destinations)
				if (d.Media == media && !string.IsNullOrEmpty(d.Destination))
					++count;
			return count;
		}
	}

	/// <summary>What a contacts source tells of the system data of an activity.</summary>
	public class SystemDataInformation
	{
		public string ActivityId { get; set; }
		public string CampaignId { get; set; }
	}

	/// <summary>The dialer's settings.</summary>
	public interface IDialerSettings
	{
		/// <summary>The type name of the contacts provider; empty: DBContactsProvider.</summary>
		string ContactsProviderType { get; }
		/// <summary>Milliseconds a dial must have run before it may be cancelled.</summary>
		int MinimumDurationBeforeCancel { get; }
		/// <summary>Seconds between two DB actions of an activity.</summary>
		int DBActionDelay { get; }
		/// <summary>Seconds between two supervision infos of an activity.</summary>
		int SupInfoDelay { get; }
		int MaxConsecutiveCongestions { get; }
		/// <summary>Milliseconds before a congested dial is tried again, give or take CongestionDelayDeviation.</summary>
		int CongestionDelay { get; }
		int CongestionDelayDeviation { get; }
	}

	/// <summary>A source of contacts: one contact list.</summary>
	public interface IContactsDataSource : IComparable, IDisposable
	{
		string Id { get; }
		int ExpectedProfit { get; }
	}

	/// <summary>The contacts-source interface the dialer uses: fetching, locking and writing back contacts.</summary>
	public interface IContactsDataSource5 : IContactsDataSource
	{
		int LastProfit { get; set; }
		int MaxConsecutiveEndDetections { get; set; }
		int MaxRetrievalSkipped { get; set; }
		bool UseConnectionPool { get; set; }
		IMonitoring Monitoring { get; set; }
		void Initialize(string id, string connection, string dataSource, System.Xml.XmlNodeList configuration, System.Collections.Specialized.NameValueCollection extraData);
		void Initialize(string id, string connection, string dataSource, System.Xml.XmlNodeList configuration, System.Collections.Specialized.NameValueCollection extraData, ZalriRex.Admin.AdminAccess admin);
		SystemDataInformation GetSystemDataInformation(MediaType media, string activity);
		ContactInformation GetContact(string contactId);
		ContactInformation GetContact(string contactId, string customerId);
		ContactInformation[] GetNextContacts(int count, MediaType media, string currentActivity);
		ContactInformation[] GetNextProgressiveContacts(int count, MediaType media, string currentActivity);
		ContactInformation[] GetTargetedCallbacks(MediaType media, string currentActivity);
		ContactInformation[] GetNonTargetedCallbacks(int count, MediaType media, string currentActivity, bool needDialingModeOverride);
		void UnlockContacts(string[] ids);
		void SetContactDialingStatus(string internalId, string activity, string contactId, DialDisconnectionReason disconnectReason, string destination);
		void SuggestNextActionIsCallback(string contactId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed);
		void SuggestNextActionIsRetryAt(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed);
		void SuggestNextActionIsRetryNotBefore(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed);
		void SuggestNextActionIsDoNotRetry(string contactId, ContactState state, string agentId, bool increaseDialed);
		void SetNewActivity(string contactId, string newActivityId, ContactState state, string handlerActivity, string handler);
		void SetQualification(string contactId, string qualificationId);
		void VerifyMissedAndRetryNotBefore(int count, int delayInMinutes, int dialInProgressive);
		void VerifyMissedAndRetryAt(int count, int delayInMinutes, int dialInProgressive);
		void VerifyMissedAndDoNotRetry(int count);
		void VerifyMissedAndCallback(int count, int delayInMinutes, int dialInProgressive);
		void SetDialingStarted(string contactId);
		void SetContactTerminated(string contactId, string agentId);
		IDictionary<string, int> DBAction(string toExecute);
	}

	/// <summary>A contacts source that can lock a set of its contacts at once.</summary>
	public interface IContactsDataSource12
	{
		void LockContacts(string[] ids);
	}

	/// <summary>What builds an activity's contacts sources.</summary>
	public interface IContactsProvider : IDisposable
	{
		IMonitoring Monitoring { get; set; }
		IContactsDataSource[] DataSources { get; }
	}

	/// <summary>A contacts provider that checks destinations against a black list itself.</summary>
	public interface IBlackListVerifier
	{
		bool InitBlackListVerification(ZalriRex.ApplicationServer.IBlackListProvider provider, int category);
	}

	/// <summary>Binds an owner's performance counter fields of the names it has to counters of an instance.</summary>
	public static class PerformanceCounters
	{
		/// <summary>A dialer activity's counters: UnlockedDialingCounter, LockedDialingCounter, LinesInUseCounter.</summary>
		public static class DialerInstancesCounters
		{
			public static void Bind(object owner, string instance, bool create)
			{
				foreach (System.Reflection.FieldInfo field in owner.GetType().GetFields())
					if (field.FieldType == typeof(ZalriRex.Tools.Diagnostics.PerformanceCounter))
						field.SetValue(owner, new ZalriRex.Tools.Diagnostics.PerformanceCounter("Dialer Instances", field.Name, instance));
			}
		}
	}

	/// <summary>The part's hidden strings: each index gives an opaque key.</summary>
	internal static class AA
	{
		internal static string FK(int index)
		{
			return "AA." + index;
		}
	}
}
