using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalriRex.Admin
{
	/// <summary>
	/// What the ACD reads of the admin data: queues with their distribution settings, agents with
	/// their teams, skills and languages, teams with their queues (crosspoints), plannings and location costs,
	/// and the events telling it of their changes. Watching starts with the first ACD event handler;
	/// from then on each change of the store is compared with the last data read and raised.
	/// </summary>
	public partial class AdminAccess
	{
		private bool m_AcdWatching;
		private List<Team> m_Teams = new List<Team>();
		private List<Planning> m_Plannings = new List<Planning>();
		private HashSet<string> m_InactiveAgents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, Dictionary<string, float>> m_LocationCosts = new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
		// The records as last read, by table and id, and the queues and agents then read, to tell what changed.
		private Dictionary<string, Dictionary<string, string>> m_AcdRecords = new Dictionary<string, Dictionary<string, string>>();
		private List<Queue> m_AcdQueues = new List<Queue>();
		private List<Agent> m_AcdAgents = new List<Agent>();

		private QueueAddedDelegate m_QueueAdded;
		private QueueDeletedDelegate m_QueueDeleted;
		private QueueUpdatedDelegate m_QueueUpdated;
		private TeamAddedDelegate m_TeamAdded;
		private TeamDeletedDelegate m_TeamDeleted;
		private TeamUpdatedDelegate m_TeamUpdated;
		private PlanningUpdatedDelegate m_PlanningUpdated;
		private AgentAddedDelegate m_AgentAdded;
		private AgentUpdatedDelegate m_AgentUpdated;

		public event QueueAddedDelegate QueueAddedEvent { add { WatchAcd(); m_QueueAdded += value; } remove { m_QueueAdded -= value; } }
		public event QueueDeletedDelegate QueueDeletedEvent { add { WatchAcd(); m_QueueDeleted += value; } remove { m_QueueDeleted -= value; } }
		public event QueueUpdatedDelegate QueueUpdatedEvent { add { WatchAcd(); m_QueueUpdated += value; } remove { m_QueueUpdated -= value; } }
		public event TeamAddedDelegate TeamAddedEvent { add { WatchAcd(); m_TeamAdded += value; } remove { m_TeamAdded -= value; } }
		public event TeamDeletedDelegate TeamDeletedEvent { add { WatchAcd(); m_TeamDeleted += value; } remove { m_TeamDeleted -= value; } }
		public event TeamUpdatedDelegate TeamUpdatedEvent { add { WatchAcd(); m_TeamUpdated += value; } remove { m_TeamUpdated -= value; } }
		public event PlanningUpdatedDelegate PlanningUpdatedEvent { add { WatchAcd(); m_PlanningUpdated += value; } remove { m_PlanningUpdated -= value; } }
		public event AgentAddedDelegate AgentAddedEvent { add { WatchAcd(); m_AgentAdded += value; } remove { m_AgentAdded -= value; } }
		public event AgentUpdatedDelegate AgentUpdatedEvent { add { WatchAcd(); m_AgentUpdated += value; } remove { m_AgentUpdated -= value; } }

		/// <summary>The id of the domain that shares this admin data.</summary>
		public string DomainId { get; set; }

		public IEnumerable<Queue> Queues
		{
			get { WatchAcd(); lock (m_Sync) return m_Queues.ToList(); }
		}

		/// <summary>The agents whose record is not marked Active false.</summary>
		public IEnumerable<Agent> ActiveAgents
		{
			get { WatchAcd(); lock (m_Sync) return m_Agents.Where(a => !m_InactiveAgents.Contains(a.Id)).ToList(); }
		}

		public IEnumerable<Team> Teams
		{
			get { WatchAcd(); lock (m_Sync) return m_Teams.ToList(); }
		}

		/// <summary>
		/// The cost of serving an item from one location by an agent at another (table "Location",
		/// its "Costs" by location id); negative: the agent may not. 0 when none is given.
		/// </summary>
		public float GetLocationCost(string source, string destination)
		{
			WatchAcd();
			Dictionary<string, float> costs;
			float cost;
			lock (m_Sync)
				return source != null && destination != null && m_LocationCosts.TryGetValue(source, out costs) && costs.TryGetValue(destination, out cost) ? cost : 0f;
		}

		/// <summary>
		/// Whether the planning is open; an unknown planning is. The answer holds until the planning
		/// changes, which PlanningUpdatedEvent tells, so there is no next time to check.
		/// </summary>
		public bool IsPlanningOpen(string planningId, DateTime time, out DateTime nextCheck)
		{
			WatchAcd();
			nextCheck = DateTime.MaxValue;
			lock (m_Sync)
			{
				Planning planning = m_Plannings.FirstOrDefault(p => string.Equals(p.Id, planningId, StringComparison.OrdinalIgnoreCase));
				return planning == null || planning.Open;
			}
		}

		/// <summary>Stops telling of changes.</summary>
		public void Stop()
		{
			lock (m_Sync)
			{
				if (!m_AcdWatching)
					return;
				m_AcdWatching = false;
			}
			Store.Changed -= ReadAcd;
		}

		private void WatchAcd()
		{
			lock (m_Sync)
			{
				if (m_AcdWatching)
					return;
				m_AcdWatching = true;
			}
			// Added after the store's own reader, so it runs on the records that one has just read.
			Store.Changed += ReadAcd;
			ReadAcd();
		}

		private void ReadAcd()
		{
			var queues = new List<Tuple<Queue, Queue>>();
			var teams = new List<Tuple<Team, Team>>();
			var plannings = new List<Tuple<Planning, Planning>>();
			var agents = new List<Tuple<Agent, Agent>>();
			bool first;
			lock (m_Sync)
			{
				first = m_AcdRecords.Count == 0;
				var records = new Dictionary<string, Dictionary<string, string>>();
				// The store's own reader has already replaced the queues and agents; teams and plannings are read here.
				List<Team> oldTeams = m_Teams;
				List<Planning> oldPlannings = m_Plannings;
				ReadAcdRecords(records);
				Compare(m_AcdRecords, records, "Queue", m_Queues, m_AcdQueues, q => q.Id, queues);
				Compare(m_AcdRecords, records, "Team", m_Teams, oldTeams, t => t.Id, teams);
				Compare(m_AcdRecords, records, "Planning", m_Plannings, oldPlannings, p => p.Id, plannings);
				Compare(m_AcdRecords, records, "Agent", m_Agents, m_AcdAgents, a => a.Id, agents);
				m_AcdRecords = records;
				m_AcdQueues = m_Queues;
				m_AcdAgents = m_Agents;
			}
			if (first)
				return;
			Raise(queues, q => m_QueueAdded?.Invoke(q), q => m_QueueDeleted?.Invoke(q), (a, b) => m_QueueUpdated?.Invoke(a, b));
			foreach (var change in agents)
			{
				if (change.Item1 == null)
					m_AgentAdded?.Invoke(change.Item2);
				else if (change.Item2 != null)
					m_AgentUpdated?.Invoke(change.Item1, change.Item2);
			}
			Raise(teams, t => m_TeamAdded?.Invoke(t), t => m_TeamDeleted?.Invoke(t), (a, b) => m_TeamUpdated?.Invoke(a, b));
			foreach (var change in plannings)
			{
				if (change.Item1 != null && change.Item2 != null)
					m_PlanningUpdated?.Invoke(change.Item1, change.Item2);
			}
		}

		/// <summary>Pairs (old, new) of the objects whose record was added (old null), deleted (new null) or changed since the earlier records.</summary>
		private static void Compare<T>(Dictionary<string, Dictionary<string, string>> earlier, Dictionary<string, Dictionary<string, string>> records, string table, List<T> current, List<T> previous, Func<T, string> id, List<Tuple<T, T>> changes) where T : class
		{
			Dictionary<string, string> before;
			if (!earlier.TryGetValue(table, out before))
				before = new Dictionary<string, string>();
			Dictionary<string, string> now = records[table];
			foreach (T item in current)
			{
				string text;
				if (!before.TryGetValue(id(item), out text))
					changes.Add(Tuple.Create((T)null, item));
				else if (text != now[id(item)])
					changes.Add(Tuple.Create(previous.FirstOrDefault(p => id(p) == id(item)), item));
			}
			foreach (T item in previous)
				if (!now.ContainsKey(id(item)) && before.ContainsKey(id(item)))
					changes.Add(Tuple.Create(item, (T)null));
		}

		/// <summary>
		/// Adds the ACD's fields to the queues, agents and activities just read, and reads teams and
		/// plannings. Teams serve the queues linked to them ("QueueTeam"), agents belong to the teams,
		/// and have the skills and languages, linked to them ("AgentTeam", "AgentSkill",
		/// "AgentLanguage"); a link's BaseLevel is 1 when it gives none, the wait bounds of a queue
		/// link are open (-1). Location costs are the "TransportCost" links (Source to Location, Cost).
		/// </summary>
		private void ReadAcdRecords(Dictionary<string, Dictionary<string, string>> records)
		{
			Dictionary<string, JObject> queueRecords = Keyed(records, "Queue");
			foreach (Queue queue in m_Queues)
			{
				JObject r = queueRecords[queue.Id];
				queue.Type = Media(Value(r, "Type"));
				queue.TimeDependentProfitEvaluator = Float(Value(r, "TimeDependentProfitEvaluator"), 0f);
				queue.EWTDefaultServiceTime = Number(Value(r, "EWTDefaultServiceTime"));
				queue.EWTHistoryDuration = Number(Value(r, "EWTHistoryDuration"));
				queue.EWTHistoryLength = Number(Value(r, "EWTHistoryLength"));
				queue.MinAllowedEWT = Number(Value(r, "MinAllowedEWT"));
				queue.MaxAllowedEWT = Number(Value(r, "MaxAllowedEWT"));
				queue.HighPriority = Value(r, "HighPriority") == "true";
				DistributionMethod method;
				queue.DistributionMethodValue = Enum.TryParse(Value(r, "DistributionMethod"), true, out method) ? method : default(DistributionMethod);
			}

			m_Plannings = Keyed(records, "Planning").Select(r => new Planning
			{
				Id = r.Key,
				Description = Value(r.Value, "Description"),
				Open = Value(r.Value, "Open") != "false",
			}).ToList();

			List<JObject> queueTeams = Records("QueueTeam").Select(r => r.Value).ToList();
			m_Teams = Keyed(records, "Team", "QueueTeam", queueTeams).Select(r => new Team
			{
				Id = r.Key,
				Description = Value(r.Value, "Description"),
				Cost = Float(Value(r.Value, "Cost"), 0f),
				CrossPoints = Linked(queueTeams, "Team", r.Key).Select(c => new TeamCrossPoint
				{
					QueueId = RefId(c, "Queue"),
					Queue = m_Queues.FirstOrDefault(q => string.Equals(q.Id, RefId(c, "Queue"), StringComparison.OrdinalIgnoreCase)),
					BaseLevel = Float(Value(c, "BaseLevel"), 1f),
					PlanningId = RefId(c, "Planning") ?? Value(c, "PlanningId"),
					MaxWaitTime = Float(Value(c, "MaxWaitTime"), -1f),
					MinWaitTime = Float(Value(c, "MinWaitTime"), -1f),
				}).Where(c => c.Queue != null).ToList(),
			}).ToList();

			List<JObject> agentTeams = Records("AgentTeam").Select(r => r.Value).ToList();
			List<JObject> agentSkills = Records("AgentSkill").Select(r => r.Value).ToList();
			List<JObject> agentLanguages = Records("AgentLanguage").Select(r => r.Value).ToList();
			Dictionary<string, JObject> agentRecords = Keyed(records, "Agent", "AgentTeam", agentTeams, "AgentSkill", agentSkills, "AgentLanguage", agentLanguages);
			m_InactiveAgents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (Agent agent in m_Agents)
			{
				if (Value(agentRecords[agent.Id], "Active") == "false")
					m_InactiveAgents.Add(agent.Id);
				agent.AgentTeams = Linked(agentTeams, "Agent", agent.Id).Select(t => new AgentTeam
				{
					TeamId = RefId(t, "Team"),
					BaseLevel = Float(Value(t, "BaseLevel"), 1f),
					Team = m_Teams.FirstOrDefault(team => string.Equals(team.Id, RefId(t, "Team"), StringComparison.OrdinalIgnoreCase)),
				}).ToList();
				agent.AgentSkills = Linked(agentSkills, "Agent", agent.Id).Select(l => new AgentSkill { SkillId = RefId(l, "Skill"), Level = Float(Value(l, "Level"), 0f) }).ToList();
				agent.AgentLanguages = Linked(agentLanguages, "Agent", agent.Id).Select(l => new AgentLanguage { LanguageId = RefId(l, "Language"), Level = Float(Value(l, "Level"), 0f) }).ToList();
			}

			Dictionary<string, JObject> activityRecords = Keyed(records, "InboundActivity");
			foreach (InboundActivity activity in m_InboundActivities)
			{
				JObject r = activityRecords[activity.Id];
				activity.UsePreferredAgent = Value(r, "UsePreferredAgent") == "true";
				activity.PreferredAgentQueueTime = Number(Value(r, "PreferredAgentQueueTime"));
			}

			m_LocationCosts = new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
			foreach (JObject cost in Records("TransportCost").Select(r => r.Value))
			{
				string source = RefId(cost, "Source");
				string destination = RefId(cost, "Location");
				if (source == null || destination == null)
					continue;
				if (!m_LocationCosts.ContainsKey(source))
					m_LocationCosts[source] = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
				m_LocationCosts[source][destination] = Float(Value(cost, "Cost"), 0f);
			}
		}

		/// <summary>
		/// The table's records by id (the record's Id, else its key). Their text, with that of the
		/// links given (pairs of link table and its records) that name them, goes into records to tell changes.
		/// </summary>
		private Dictionary<string, JObject> Keyed(Dictionary<string, Dictionary<string, string>> records, string table, params object[] links)
		{
			var keyed = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
			foreach (KeyValuePair<string, JObject> r in Records(table))
				keyed[Value(r.Value, "Id") ?? r.Key] = r.Value;
			records[table] = keyed.ToDictionary(r => r.Key, r =>
			{
				string text = r.Value.ToString(Formatting.None);
				for (int i = 0; i + 1 < links.Length; i += 2)
					text += string.Concat(Linked((List<JObject>)links[i + 1], table, r.Key).Select(l => l.ToString(Formatting.None)));
				return text;
			}, StringComparer.OrdinalIgnoreCase);
			return keyed;
		}

		/// <summary>The link records whose reference of that name is the object.</summary>
		private static IEnumerable<JObject> Linked(IEnumerable<JObject> links, string property, string id)
		{
			return links.Where(l => string.Equals(RefId(l, property), id, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The id of a reference ({ "Id": ... }) of the record.</summary>
		private static string RefId(JObject record, string property)
		{
			return Value(record?.GetValue(property, StringComparison.OrdinalIgnoreCase) as JObject, "Id");
		}

		private static float Float(string value, float missing)
		{
			float number;
			return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : missing;
		}
	}
}
