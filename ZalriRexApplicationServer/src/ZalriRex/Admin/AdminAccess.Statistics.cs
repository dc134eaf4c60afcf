/*
 * Adds to the admin data what the statistics need and reports changes to it. WatchStatistics runs
 * once: it orders the Store.Changed handlers so that AddStatisticsFields precedes ReadAcd,
 * subscribes ReadStatistics and reads once as a baseline. ReadStatistics works under m_Sync: it
 * keeps the previous lists, rereads through ReadStatisticsRecords and lets Compare collect
 * (previous, current) pairs per table. It then raises the matching events outside the lock.
 * Agents, queues and inbound activities are objects of the ACD's lists with fields added, while
 * campaigns, outbound activities and qualifications are built here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalriRex.Admin
{
	/// <summary>
	/// For agents, only deletions are reported.
	/// </summary>
	public delegate void AgentDeletedDelegate(Agent agent);
	public delegate void OutboundActivityAddedDelegate(OutboundActivity activity);
	public delegate void OutboundActivityDeletedDelegate(OutboundActivity activity);
	public delegate void OutboundActivityUpdatedDelegate(OutboundActivity previous, OutboundActivity current);
	public delegate void CampaignAddedDelegate(Campaign campaign);
	public delegate void CampaignDeletedDelegate(Campaign campaign);
	public delegate void CampaignUpdatedDelegate(Campaign previous, Campaign current);
	public delegate void QualificationAddedDelegate(Qualification qualification);
	public delegate void QualificationDeletedDelegate(Qualification qualification);
	public delegate void QualificationUpdateDelegate(Qualification previous, Qualification current);

	/// <summary>
	/// What the statistics read of the admin data: the group keys and Active flags of agents, queues,
	/// campaigns and activities, the inbound activities' service levels, the outbound activities, the
	/// qualifications, the agents of a team, and the events telling of their changes. Watching starts with
	/// the first of these members used; from then on each change of the store is compared with the last read.
	/// </summary>
	public partial class AdminAccess
	{
		private bool m_StatisticsWatching;
		/// <summary>
		/// Each read replaces this list whole; the previous list is kept only long enough to
		/// compare against.
		/// </summary>
		private List<OutboundActivity> m_StatisticsOutbound = new List<OutboundActivity>();
		private List<Qualification> m_Qualifications = new List<Qualification>();
		private List<Campaign> m_StatisticsCampaigns = new List<Campaign>();
		/// <summary>
		/// The records kept from the last read, handed to Compare as the old side. The map stays
		/// empty until a read has stored any, and that emptiness marks the first read.
		/// </summary>
		private Dictionary<string, Dictionary<string, string>> m_StatisticsRecords = new Dictionary<string, Dictionary<string, string>>();
		/// <summary>
		/// The ACD's agent and inbound lists as they were at the last read, kept as the old side
		/// when comparing with m_Agents and m_InboundActivities.
		/// </summary>
		private List<Agent> m_StatisticsAgents = new List<Agent>();
		private List<InboundActivity> m_StatisticsInbound = new List<InboundActivity>();

		private AgentDeletedDelegate m_AgentDeleted;
		private InboundActivityDelegate m_InboundAdded;
		private InboundActivityDelegate m_InboundDeleted;
		private InboundActivityUpdatedDelegate m_InboundUpdated;
		private OutboundActivityAddedDelegate m_OutboundAdded;
		private OutboundActivityDeletedDelegate m_OutboundDeleted;
		private OutboundActivityUpdatedDelegate m_OutboundUpdated;
		private CampaignAddedDelegate m_CampaignAdded;
		private CampaignDeletedDelegate m_CampaignDeleted;
		private CampaignUpdatedDelegate m_CampaignUpdated;
		private QualificationAddedDelegate m_QualificationAdded;
		private QualificationDeletedDelegate m_QualificationDeleted;
		private QualificationUpdateDelegate m_QualificationUpdated;

		/// <summary>
		/// Any subscription starts the statistics watch; handlers are invoked outside m_Sync.
		/// </summary>
		public event AgentDeletedDelegate AgentDeletedEvent { add { WatchStatistics(); m_AgentDeleted += value; } remove { m_AgentDeleted -= value; } }
		public event OutboundActivityAddedDelegate OutboundActivityAddedEvent { add { WatchStatistics(); m_OutboundAdded += value; } remove { m_OutboundAdded -= value; } }
		public event OutboundActivityDeletedDelegate OutboundActivityDeletedEvent { add { WatchStatistics(); m_OutboundDeleted += value; } remove { m_OutboundDeleted -= value; } }
		public event OutboundActivityUpdatedDelegate OutboundActivityUpdatedEvent { add { WatchStatistics(); m_OutboundUpdated += value; } remove { m_OutboundUpdated -= value; } }
		public event CampaignAddedDelegate CampaignAddedEvent { add { WatchStatistics(); m_CampaignAdded += value; } remove { m_CampaignAdded -= value; } }
		public event CampaignDeletedDelegate CampaignDeletedEvent { add { WatchStatistics(); m_CampaignDeleted += value; } remove { m_CampaignDeleted -= value; } }
		public event CampaignUpdatedDelegate CampaignUpdatedEvent { add { WatchStatistics(); m_CampaignUpdated += value; } remove { m_CampaignUpdated -= value; } }
		public event QualificationAddedDelegate QualificationAddedEvent { add { WatchStatistics(); m_QualificationAdded += value; } remove { m_QualificationAdded -= value; } }
		public event QualificationDeletedDelegate QualificationDeletedEvent { add { WatchStatistics(); m_QualificationDeleted += value; } remove { m_QualificationDeleted -= value; } }
		public event QualificationUpdateDelegate QualificationUpdatedEvent { add { WatchStatistics(); m_QualificationUpdated += value; } remove { m_QualificationUpdated -= value; } }

		public IEnumerable<InboundActivity> InboundActivities
		{
			// Starts the statistics watch, so the activities carry the SLA and group fields, then
			// returns a copy of m_InboundActivities.
			get { WatchStatistics(); lock (m_Sync) return m_InboundActivities.ToList(); }
		}

		public IEnumerable<Qualification> Qualifications
		{
			get { WatchStatistics(); lock (m_Sync) return m_Qualifications.ToList(); }
		}

		/// <summary>The agents linked to the team ("AgentTeam").</summary>
		public List<Agent> GetAgentsInTeam(string teamId)
		{
			// Needs only the ACD's agents, so it starts the ACD watch rather than the statistics
			// one.
			WatchAcd();
			lock (m_Sync)
				return m_Agents.Where(a => a.AgentTeams.Any(t => string.Equals(t.TeamId, teamId, StringComparison.OrdinalIgnoreCase))).ToList();
		}

		private void WatchStatistics()
		{
			lock (m_Sync)
			{
				// The flag is set under the lock before any subscribing, so concurrent callers
				// subscribe the handlers only once.
				if (m_StatisticsWatching)
					return;
				m_StatisticsWatching = true;
			}
			// The fields go onto the objects just read before the ACD's reader tells of their changes.
			bool acd;
			lock (m_Sync)
				acd = m_AcdWatching;
			// Removing and re-adding ReadAcd moves it behind AddStatisticsFields in the handler
			// list.
			if (acd)
				Store.Changed -= ReadAcd;
			Store.Changed += AddStatisticsFields;
			if (acd)
				Store.Changed += ReadAcd;
			// Subscribed last, so on each change it runs after the handlers above.
			Store.Changed += ReadStatistics;
			// With nothing kept yet, this call only sets the baseline and raises no events for
			// what already exists.
			ReadStatistics();
		}

		private void ReadStatistics()
		{
			var agents = new List<Tuple<Agent, Agent>>();
			var inbound = new List<Tuple<InboundActivity, InboundActivity>>();
			var outbound = new List<Tuple<OutboundActivity, OutboundActivity>>();
			var campaigns = new List<Tuple<Campaign, Campaign>>();
			var qualifications = new List<Tuple<Qualification, Qualification>>();
			bool first;
			lock (m_Sync)
			{
				// If no records are kept yet, this is the baseline read: the comparisons still run
				// but no events go out.
				first = m_StatisticsRecords.Count == 0;
				var records = new Dictionary<string, Dictionary<string, string>>();
				// Taken before ReadStatisticsRecords, which replaces these three fields with new
				// lists.
				List<OutboundActivity> oldOutbound = m_StatisticsOutbound;
				List<Qualification> oldQualifications = m_Qualifications;
				List<Campaign> oldCampaigns = m_StatisticsCampaigns;
				ReadStatisticsRecords(records);
				// Each Compare adds (previous, current) pairs to its list, which Raise and the
				// agent loop read as: null previous means added, null current means deleted.
				Compare(m_StatisticsRecords, records, "Agent", m_Agents, m_StatisticsAgents, a => a.Id, agents);
				Compare(m_StatisticsRecords, records, "InboundActivity", m_InboundActivities, m_StatisticsInbound, a => a.Id, inbound);
				Compare(m_StatisticsRecords, records, "OutboundActivity", m_StatisticsOutbound, oldOutbound, a => a.Id, outbound);
				Compare(m_StatisticsRecords, records, "Campaign", m_StatisticsCampaigns, oldCampaigns, c => c.Id, campaigns);
				Compare(m_StatisticsRecords, records, "Qualification", m_Qualifications, oldQualifications, q => q.Id, qualifications);
				// The new records and the ACD lists just compared become the old side of the next
				// read.
				m_StatisticsRecords = records;
				m_StatisticsAgents = m_Agents;
				m_StatisticsInbound = m_InboundActivities;
			}
			if (first)
				return;
			// Only agent deletions are raised; pairs for added or updated agents are ignored.
			foreach (var change in agents)
				if (change.Item2 == null)
					m_AgentDeleted?.Invoke(change.Item1);
			Raise(inbound, a => m_InboundAdded?.Invoke(a), a => m_InboundDeleted?.Invoke(a), (a, b) => m_InboundUpdated?.Invoke(a, b));
			Raise(campaigns, c => m_CampaignAdded?.Invoke(c), c => m_CampaignDeleted?.Invoke(c), (a, b) => m_CampaignUpdated?.Invoke(a, b));
			Raise(outbound, a => m_OutboundAdded?.Invoke(a), a => m_OutboundDeleted?.Invoke(a), (a, b) => m_OutboundUpdated?.Invoke(a, b));
			Raise(qualifications, q => m_QualificationAdded?.Invoke(q), q => m_QualificationDeleted?.Invoke(q), (a, b) => m_QualificationUpdated?.Invoke(a, b));
		}

		private static void Raise<T>(List<Tuple<T, T>> changes, Action<T> added, Action<T> deleted, Action<T, T> updated) where T : class
		{
			foreach (var change in changes)
			{
				// Example: (null, c) raises added with c, (c, null) raises deleted with c, and (p,
				// c) raises updated with both.
				if (change.Item1 == null)
					added(change.Item2);
				else if (change.Item2 == null)
					deleted(change.Item1);
				else
					updated(change.Item1, change.Item2);
			}
		}

		/// <summary>
		/// Adds the statistics' fields to the agents, queues and inbound activities just read, and reads
		/// campaigns, outbound activities and qualifications. Active is true unless the record says false.
		/// </summary>
		private void ReadStatisticsRecords(Dictionary<string, Dictionary<string, string>> records)
		{
			// These two calls are made only for their effect on records, with the results
			// discarded; the objects come from the ACD's lists, which AddStatisticsFields then
			// completes.
			Keyed(records, "Agent");
			Keyed(records, "InboundActivity");
			AddStatisticsFields();
			// Records("Team") is scanned once per team; the first record whose Id (or key when it
			// has none) matches ignoring case gives the GroupKey.
			foreach (Team team in m_Teams)
				team.GroupKey = Value(Records("Team").Where(r => string.Equals(Value(r.Value, "Id") ?? r.Key, team.Id, StringComparison.OrdinalIgnoreCase)).Select(r => r.Value).FirstOrDefault(), "GroupKey");
			m_StatisticsCampaigns = Keyed(records, "Campaign").Select(r =>
			{
				// Campaigns use the record key as Id, without the Id-field fallback the other
				// tables use.
				var campaign = new Campaign { Id = r.Key, Description = Value(r.Value, "Description") };
				Groups(r.Value, (g, s, a) => { campaign.GroupKey = g; campaign.SupGroupKey = s; campaign.Active = a; });
				// Linked by CampaignId ignoring case, from the inbound activities as they are at
				// this point.
				campaign.InboundActivities = m_InboundActivities.Where(i => string.Equals(i.CampaignId, r.Key, StringComparison.OrdinalIgnoreCase)).ToList();
				return campaign;
			}).ToList();
			m_StatisticsOutbound = Keyed(records, "OutboundActivity").Select(r =>
			{
				var activity = new OutboundActivity
				{
					Id = r.Key,
					Description = Value(r.Value, "Description"),
					CampaignId = Value(r.Value, "CampaignId") ?? Value(r.Value["Campaign"] as JObject, "Id"),
					QueueId = Value(r.Value, "QueueId") ?? Value(r.Value["Queue"] as JObject, "Id"),
					PluginId = Value(r.Value, "PluginId"),
					Type = Value(r.Value, "Type") == null ? MediaType.Voice : Media(Value(r.Value, "Type")),
					Paused = Value(r.Value, "Paused") == "true",
				};
				DialingMode mode;
				// Parsed ignoring case, so a member name in any letter case works; a missing or
				// unknown mode gives DialingMode.None.
				activity.Mode = Enum.TryParse(Value(r.Value, "Mode"), true, out mode) ? mode : DialingMode.None;
				Groups(r.Value, (g, s, a) => { activity.GroupKey = g; activity.SupGroupKey = s; activity.Active = a; });
				return activity;
			}).ToList();
			// Outbound activities are linked only after all of them are read, matched by
			// CampaignId ignoring case.
			foreach (Campaign campaign in m_StatisticsCampaigns)
				campaign.OutboundActivities = m_StatisticsOutbound.Where(o => string.Equals(o.CampaignId, campaign.Id, StringComparison.OrdinalIgnoreCase)).ToList();
			m_Qualifications = Keyed(records, "Qualification").Select(r => new Qualification { Id = r.Key, CustomValue = Value(r.Value, "CustomValue"), Description = Value(r.Value, "Description") }).ToList();
		}

		/// <summary>Adds the statistics' fields to the agents, queues and inbound activities that the store's reader made.</summary>
		private void AddStatisticsFields()
		{
			// Also subscribed to Store.Changed directly, so it runs on every change as well as
			// from ReadStatisticsRecords. Every object whose id matches ignoring case gets the
			// fields, not just the first.
			lock (m_Sync)
			{
				foreach (KeyValuePair<string, JObject> r in Records("Agent"))
					foreach (Agent agent in m_Agents.Where(a => string.Equals(a.Id, Value(r.Value, "Id") ?? r.Key, StringComparison.OrdinalIgnoreCase)))
						Groups(r.Value, (g, s, a) => { agent.GroupKey = g; agent.SupGroupKey = s; agent.Active = a; });
				foreach (KeyValuePair<string, JObject> r in Records("Queue"))
					foreach (Queue queue in m_Queues.Where(q => string.Equals(q.Id, Value(r.Value, "Id") ?? r.Key, StringComparison.OrdinalIgnoreCase)))
						Groups(r.Value, (g, s, a) => { queue.GroupKey = g; queue.SupGroupKey = s; queue.Active = a; });
				foreach (KeyValuePair<string, JObject> record in Records("InboundActivity"))
					foreach (InboundActivity activity in m_InboundActivities.Where(i => string.Equals(i.Id, Value(record.Value, "Id") ?? record.Key, StringComparison.OrdinalIgnoreCase)))
					{
						JObject r = record.Value;
						// Inbound activities take the group keys but keep their Active value; the
						// SLA numbers go through Number.
						Groups(r, (g, s, a) => { activity.GroupKey = g; activity.SupGroupKey = s; });
						activity.SlaPercentageHandledInTime = Number(Value(r, "SlaPercentageHandledInTime"));
						activity.SlaPercentageToHandle = Number(Value(r, "SlaPercentageToHandle"));
						activity.SlaTime = Number(Value(r, "SlaTime"));
						activity.SlaMode = Number(Value(r, "SlaMode"));
						activity.SlaIncludeOverflow = Value(r, "SlaIncludeOverflow") == "true";
						// One ActivityQueue for the activity's QueueId, or none when it has no
						// queue.
						activity.ActivityQueues = activity.QueueId == null ? new List<ActivityQueue>() : new List<ActivityQueue> { new ActivityQueue { QueueId = activity.QueueId } };
					}
			}
		}

		private static void Groups(JObject record, Action<string, string, bool> set)
		{
			set(Value(record, "GroupKey"), Value(record, "SupGroupKey"), Value(record, "Active") != "false");
		}
	}

	public partial class Agent
	{
		public string GroupKey { get; set; }
		public string SupGroupKey { get; set; }
		/// <summary>
		/// Defaults to true, so an agent not yet matched to a record counts as active.
		/// </summary>
		public bool Active { get; set; } = true;
	}

	public partial class Queue
	{
		public string GroupKey { get; set; }
		public string SupGroupKey { get; set; }
		public bool Active { get; set; } = true;
	}

	public partial class Team
	{
		public string GroupKey { get; set; }
	}

	/// <summary>A queue an inbound activity queues its contacts to.</summary>
	public partial class ActivityQueue
	{
		public string QueueId { get; set; }
	}

	public partial class Campaign
	{
		public string GroupKey { get; set; }
		public string SupGroupKey { get; set; }
		public bool Active { get; set; } = true;
		/// <summary>
		/// A campaign with no linked activities has empty lists rather than null.
		/// </summary>
		public List<InboundActivity> InboundActivities { get; set; } = new List<InboundActivity>();
		public List<OutboundActivity> OutboundActivities { get; set; } = new List<OutboundActivity>();
	}

	public partial class InboundActivity
	{
		public MediaType MediaType
		{
			// Mirrors Type under the name MediaType.
			get { return Type; }
		}

		public string GroupKey { get; set; }
		public string SupGroupKey { get; set; }
		public int SlaPercentageHandledInTime { get; set; }
		public int SlaPercentageToHandle { get; set; }
		/// <summary>Seconds.</summary>
		public int SlaTime { get; set; }
		/// <summary>
		/// Copied as a number from the record; its values are not interpreted here.
		/// </summary>
		public int SlaMode { get; set; }
		public bool SlaIncludeOverflow { get; set; }
		public List<ActivityQueue> ActivityQueues { get; set; } = new List<ActivityQueue>();
	}

	public partial class OutboundActivity
	{
		public string GroupKey { get; set; }
		public string SupGroupKey { get; set; }
		public string PluginId { get; set; }

		public MediaType MediaType
		{
			get { return Type; }
		}
	}
}
