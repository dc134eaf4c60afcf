/*
 * Holds the data kept for each supervised agent in the statistics framework. An AgentDescription
 * gathers the agent's parameters, overall and per-media states, current contacts and figures. It
 * also owns an AgentCounterHelper, which tracks which media the agent is ready for. The helper
 * reports +1 or -1 team counter changes through a callback only when the agent as a whole turns
 * ready or not ready. AgentStateChange records each move between states: it keeps the current and
 * previous state with their durations, and logs each new waiting code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.Data;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics
{
	public class AgentParameters : DispatcherValues
	{
		public string AgentId;
		public string AgentAccount;
		public string AgentFirstName;
		public string AgentLastName;
		public string Group;
		public string SupGroup;
		public bool Active;
		public AgentRoles UserRoles;
		/// <summary>
		/// Updated by AgentDescription.AgentStateChange along with the agent's state.
		/// </summary>
		public string CurrentPauseId;
		/// <summary>
		/// The teams the counter helper adjusts when the agent turns ready or not ready.
		/// </summary>
		public List<string> Teams = new List<string>();
	}

	/// <summary>An agent's state for one media: available or not, and the state the state machine gives it.</summary>
	public class AgentStateMediaItem
	{
		public AgentStateMediaItem(MediaType contactType)
		{
			ContactType = contactType;
		}

		public MediaType ContactType;
		public bool Available;
		/// <summary>
		/// Every media starts not ready until a state is set for it.
		/// </summary>
		public AgentStates AgentMediaState = AgentStates.NotReady;
	}

	public class AgentStateItem
	{
		public AgentStates Value;
		public DateTime Start;
		/// <summary>
		/// Filled in only when the state is left; the current state's Duration stays zero.
		/// </summary>
		public TimeSpan Duration;
	}

	/// <summary>An agent's current and previous state.</summary>
	public class ListAgentState
	{
		public AgentStateItem Current;
		public AgentStateItem Previous;
	}

	/// <summary>An agent's waiting codes as they were set.</summary>
	public class ListAgentWaiting : List<string>
	{
	}

	public class AgentSupervisionHistory : DispatcherValues
	{
		public int OnlineActionInbound; public TimeSpan OnlineActionInboundTime;
		public int OnlineActionOutbound; public TimeSpan OnlineActionOutboundTime;
		public int OnlineActionEMail; public TimeSpan OnlineActionEMailTime;
		public int OnlineActionChat; public TimeSpan OnlineActionChatTime;
		public int WrapupActionInbound; public TimeSpan WrapupActionInboundTime;
		public int WrapupActionOutbound; public TimeSpan WrapupActionOutboundTime;
		public int WrapupActionEMail; public TimeSpan WrapupActionEMailTime;
		public int WrapupActionChat; public TimeSpan WrapupActionChatTime;
		public int Pause; public TimeSpan PauseTime;
		public int Off; public TimeSpan OffTime;
		public int Waiting; public TimeSpan WaitingTime;
		public int Wrapup; public TimeSpan WrapupActionTime;
		public int Online; public TimeSpan OnlineTime;
		public int Preview; public TimeSpan PreviewTime;
		public int Alerting; public TimeSpan AlertingTime;
		public int ContactHandled; public TimeSpan ContactHandledTime;
		public int ContactInboundHandled; public TimeSpan ContactInboundHandledTime;
		public int ContactOutboundHandled; public TimeSpan ContactOutboundHandledTime;
		public int ContactEMailHandled; public TimeSpan ContactEMailHandledTime;
		public int ContactChatHandled; public TimeSpan ContactChatHandledTime;
	}

	/// <summary>
	/// change is +1 when the agent starts counting toward the counter with that id and -1 when it
	/// stops.
	/// </summary>
	public delegate void AgentCounterImpactedDelegate(DispatcherRefreshItem type, string id, int change);

	/// <summary>
	/// Tells the counters an agent's readiness moves: ready for a media counts the agent in each of its teams;
	/// joining or leaving a team while ready moves that team's count.
	/// </summary>
	public class AgentCounterHelper
	{
		private readonly AgentDescription m_Agent;
		/// <summary>
		/// The media the agent is currently ready for; the agent counts as ready while this set is
		/// not empty.
		/// </summary>
		private readonly HashSet<MediaType> m_Ready = new HashSet<MediaType>();

		public AgentCounterHelper(AgentDescription agent)
		{
			m_Agent = agent;
		}

		public void SetReadyState(object statsObject, MediaType media, bool ready, AgentCounterImpactedDelegate counterImpacted)
		{
			// Counters move only when the set goes from empty to non-empty or back. Ready for
			// Voice gives +1 per team; ready for Email then changes nothing; not ready for Voice
			// still leaves Email, so nothing; not ready for Email gives -1 per team.
			bool wasReady = m_Ready.Count > 0;
			if (ready)
				m_Ready.Add(media);
			else
				m_Ready.Remove(media);
			bool isReady = m_Ready.Count > 0;
			// Repeating a ready media or clearing one that was never ready leaves the set's
			// emptiness unchanged, so nothing is reported.
			if (wasReady == isReady)
				return;
			// Uses the team list as it stands at this call; the list is not changed here.
			foreach (string team in m_Agent.Parameters.Teams)
				counterImpacted(DispatcherRefreshItem.Team, team, isReady ? 1 : -1);
		}

		public void SetTeamState(object statsObject, string team, bool joined, AgentCounterImpactedDelegate counterImpacted)
		{
			// A not-ready agent counts in no team, so joining or leaving one then moves no
			// counter.
			if (m_Ready.Count > 0)
				counterImpacted(DispatcherRefreshItem.Team, team, joined ? 1 : -1);
		}
	}

	/// <summary>A supervised agent: parameters, state, media states, current contacts and figures.</summary>
	public class AgentDescription : DispatcherValues
	{
		public AgentDescription(string agentId)
		{
			// Parameters is a field initializer, so it already exists when the constructor body
			// sets the id.
			Parameters.AgentId = agentId;
			AgtCounterHelper = new AgentCounterHelper(this);
			// Only these four media get a state entry; others are not in ContactTypeState.
			foreach (MediaType media in new[] { MediaType.Voice, MediaType.Email, MediaType.Chat, MediaType.CallBack })
				ContactTypeState.Add(media, new AgentStateMediaItem(media));
		}

		public AgentStates State = AgentStates.LogOff;
		public string CurrentWaitingId;
		public long CurrentEventId;
		public int ActiveTargetedCallbacks;
		public bool DisplayPauseState;
		public bool DisplayWaitingState;
		public bool DeleteAgent;

		public readonly AgentParameters Parameters = new AgentParameters();
		public readonly Dictionary<string, ContactDescription> CurrentContacts = new Dictionary<string, ContactDescription>();
		public readonly Dictionary<MediaType, AgentStateMediaItem> ContactTypeState = new Dictionary<MediaType, AgentStateMediaItem>();
		public AgentSupervisionHistory SupervisionHistory = new AgentSupervisionHistory();
		public Production Production = new Production();
		public readonly AgentCounterHelper AgtCounterHelper;
		public Queue PersonnelQueue;
		public ListAgentState AgentStateList = new ListAgentState();
		public ListAgentWaiting AgentWaitingList = new ListAgentWaiting();

		/// <summary>
		/// Moves the agent to the state; false when nothing changed (same state, pause and waiting code).
		/// The state left keeps how long it lasted.
		/// </summary>
		public bool AgentStateChange(AgentStates state, DateTime date, TimeSpan timeZone, string pauseId, string waitingId)
		{
			AgentStateItem current = AgentStateList.Current;
			// A repeat of the same state, pause and waiting code returns false without touching
			// the current state's start or duration.
			if (current != null && current.Value == state && Parameters.CurrentPauseId == pauseId && CurrentWaitingId == waitingId)
				return false;
			if (current != null)
				current.Duration = date - current.Start;
			// Only one previous state is kept; the one before it is dropped.
			AgentStateList.Previous = current;
			AgentStateList.Current = new AgentStateItem { Value = state, Start = date };
			State = state;
			Parameters.CurrentPauseId = pauseId;
			// A waiting code is logged each time it becomes current. For the sequence W1, W1,
			// null, W1, it is logged twice: on the first W1 and again after null.
			if (waitingId != CurrentWaitingId && waitingId != null)
				AgentWaitingList.Add(waitingId);
			CurrentWaitingId = waitingId;
			return true;
		}
	}
}
