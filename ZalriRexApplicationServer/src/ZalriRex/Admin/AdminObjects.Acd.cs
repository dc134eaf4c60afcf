using System.Collections.Generic;

namespace ZalriRex.Admin
{
	public delegate void QueueAddedDelegate(Queue queue);
	public delegate void QueueDeletedDelegate(Queue queue);
	public delegate void QueueUpdatedDelegate(Queue previous, Queue current);
	public delegate void TeamAddedDelegate(Team team);
	public delegate void TeamDeletedDelegate(Team team);
	public delegate void TeamUpdatedDelegate(Team previous, Team current);
	public delegate void PlanningUpdatedDelegate(Planning previous, Planning current);
	public delegate void AgentAddedDelegate(Agent agent);
	public delegate void AgentUpdatedDelegate(Agent previous, Agent current);

	/// <summary>An agent's teams (with the agent's level in each), skills and languages.</summary>
	public partial class Agent
	{
		public IList<AgentTeam> AgentTeams { get; set; } = new List<AgentTeam>();
		public IList<AgentSkill> AgentSkills { get; set; } = new List<AgentSkill>();
		public IList<AgentLanguage> AgentLanguages { get; set; } = new List<AgentLanguage>();
	}

	public partial class AgentTeam
	{
		public string TeamId { get; set; }
		public float BaseLevel { get; set; }
		public Team Team { get; set; }
	}

	public partial class AgentSkill
	{
		public string SkillId { get; set; }
		public float Level { get; set; }
	}

	public partial class AgentLanguage
	{
		public string LanguageId { get; set; }
		public float Level { get; set; }
	}

	/// <summary>
	/// What the ACD reads of a queue: its media, the rank its items gain per minute waited, its
	/// estimated-wait settings (default service time in seconds, history in minutes and entries,
	/// allowed range in seconds), whether it goes first, and how its agents are ordered.
	/// </summary>
	public partial class Queue
	{
		public MediaType Type { get; set; }
		public float TimeDependentProfitEvaluator { get; set; }
		public int EWTDefaultServiceTime { get; set; }
		public int EWTHistoryDuration { get; set; }
		public int EWTHistoryLength { get; set; }
		public int MinAllowedEWT { get; set; }
		public int MaxAllowedEWT { get; set; }
		public bool HighPriority { get; set; }
		public DistributionMethod DistributionMethodValue { get; set; }
	}

	/// <summary>A team (table "Team"): its cost and the queues it serves (crosspoints, the "QueueTeam" links).</summary>
	public partial class Team
	{
		public string Id { get; set; }
		public string Description { get; set; }
		public float Cost { get; set; }
		public IList<TeamCrossPoint> CrossPoints { get; set; } = new List<TeamCrossPoint>();
	}

	/// <summary>
	/// A team's queue: the team's level there, the planning that opens it, and the wait window in
	/// seconds in which the team serves the queue's items (a negative bound is open).
	/// </summary>
	public partial class TeamCrossPoint
	{
		public string QueueId { get; set; }
		public Queue Queue { get; set; }
		public float BaseLevel { get; set; }
		public string PlanningId { get; set; }
		public float MaxWaitTime { get; set; }
		public float MinWaitTime { get; set; }
	}

	/// <summary>A planning (table "Planning"): open or closed.</summary>
	public partial class Planning
	{
		public string Id { get; set; }
		public string Description { get; set; }
		public bool Open { get; set; }
	}

	public partial class InboundActivity
	{
		/// <summary>Items of the activity first wait for their preferred agent, during PreferredAgentQueueTime seconds.</summary>
		public bool UsePreferredAgent { get; set; }
		public int PreferredAgentQueueTime { get; set; }
	}
}
