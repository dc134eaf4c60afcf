using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriRex.Admin
{
	public delegate void InboundActivityDelegate(InboundActivity activity);
	public delegate void InboundActivityUpdatedDelegate(InboundActivity before, InboundActivity now);

	public partial class AdminAccess
	{
		// Raised by the statistics' watcher (AdminAccess.Statistics.cs), which compares the inbound activities after each change.
		public event InboundActivityDelegate InboundActivityAddedEvent { add { WatchStatistics(); m_InboundAdded += value; } remove { m_InboundAdded -= value; } }
		public event InboundActivityDelegate InboundActivityDeletedEvent { add { WatchStatistics(); m_InboundDeleted += value; } remove { m_InboundDeleted -= value; } }
		public event InboundActivityUpdatedDelegate InboundActivityUpdatedEvent { add { WatchStatistics(); m_InboundUpdated += value; } remove { m_InboundUpdated -= value; } }

		/// <summary>The campaigns (table "Campaign").</summary>
		public IEnumerable<Campaign> Campaigns
		{
			get { return Store.Records("Campaign").Select(r => new Campaign { Id = Value(r.Value, "Id") ?? r.Key, Description = Value(r.Value, "Description") }).ToList(); }
		}

		/// <summary>The activities of the campaign.</summary>
		public IEnumerable<IActivity> GetActivities(string campaignId)
		{
			lock (m_Sync)
				return m_InboundActivities.Where(a => string.Equals(a.CampaignId, campaignId, StringComparison.OrdinalIgnoreCase)).Cast<IActivity>().ToList();
		}

		/// <summary>The attachment of that id (table "Attachment"), or null.</summary>
		public Attachment GetAttachment(string attachmentId)
		{
			return Store.Records("Attachment").Where(r => string.Equals(Value(r.Value, "Id") ?? r.Key, attachmentId, StringComparison.OrdinalIgnoreCase))
				.Select(r => new Attachment { Id = Value(r.Value, "Id") ?? r.Key, Location = Value(r.Value, "Location") }).FirstOrDefault();
		}
	}

	public partial class Campaign
	{
		public string Id { get; set; }
		public string Description { get; set; }
	}

	/// <summary>A file that answers may carry; Location is its path relative to the server's folder.</summary>
	public partial class Attachment
	{
		public string Id { get; set; }
		public string Location { get; set; }
	}

	public partial class InboundActivity
	{
		public string PreprocessorId { get; set; }
		public Preprocessor Preprocessor { get; set; }
		public List<ActivityLanguage> ActivityLanguages { get; set; }
		public List<ActivitySkill> ActivitySkills { get; set; }
	}

	/// <summary>A mail preprocessor; Resource is its type name.</summary>
	public partial class Preprocessor
	{
		public string Id { get; set; }
		public string Resource { get; set; }
	}

	public partial class ActivityLanguage
	{
		public string LanguageId { get; set; }
		public int Level { get; set; }
		public int MinLevel { get; set; }
	}

	public partial class ActivitySkill
	{
		public string SkillId { get; set; }
		public int Level { get; set; }
		public int MinLevel { get; set; }
	}
}
