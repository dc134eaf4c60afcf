/*
 * Records the life of one supervised contact: ContactDescription owns its parameters, a
 * ListContactState timeline and one ContactAgentActionList per agent, and its Get* methods add up
 * the durations of chosen history entries. Each Change call closes the current item by setting its
 * Duration to the new date minus its Start, then opens a new item and appends it to History. So a
 * Duration is filled in only when the next change arrives, and every sum leaves out the time spent
 * in the state or action that is still current. Dates must be passed in order, or durations come
 * out negative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.Data;

namespace ZalriRex.Statistics
{
	public class ContactParameters : DispatcherValues
	{
		public string ContactId;
		public string ActivityId;
		public string CampaignId;
		public string CustomerId;
		public string Originator;
		public string Destination;
		public ContactDirection ContactDirection = ContactDirection.NoDefine;
		public MediaType ContactType;
		public OutboundMode DialingMode;
		public int DisconnectReasons;
	}

	public class ContactStateItem
	{
		public ContactState Value;
		public DateTime Start;
		public TimeSpan Duration;
	}

	/// <summary>A contact's current and previous state, and every state it went through.</summary>
	public class ListContactState
	{
		public ContactStateItem Current = new ContactStateItem();
		public ContactStateItem Previous = new ContactStateItem();
		public readonly List<ContactStateItem> History = new List<ContactStateItem>();

		/// <summary>Moves to the state; false when the contact is already in it.</summary>
		public bool Change(ContactState state, DateTime date)
		{
			// A repeat is refused only once History has an entry, so the first Change is always
			// recorded, even when its state equals the default value of the placeholder Current.
			if (Current.Value == state && History.Count > 0)
				return false;
			Current.Duration = date - Current.Start;
			// Previous stays the initial empty item until the second change, because the first
			// change only replaces the placeholder, which never went into History.
			if (History.Count > 0)
				Previous = Current;
			Current = new ContactStateItem { Value = state, Start = date };
			History.Add(Current);
			return true;
		}
	}

	public class ContactAgentActionItem
	{
		public AgentContactAction Value;
		public DateTime Start;
		public TimeSpan Duration;
	}

	/// <summary>What one agent did on a contact: the current and previous action and all of them.</summary>
	public class ContactAgentActionList
	{
		public ContactAgentActionList(string agentId)
		{
			AgentId = agentId;
		}

		public string AgentId;
		public bool Connected;
		public ContactAgentActionItem Current = new ContactAgentActionItem { Value = AgentContactAction.AgentUndefined };
		public ContactAgentActionItem Previous;
		public readonly List<ContactAgentActionItem> History = new List<ContactAgentActionItem>();

		public void Change(AgentContactAction action, DateTime date)
		{
			Current.Duration = date - Current.Start;
			Previous = Current;
			Current = new ContactAgentActionItem { Value = action, Start = date };
			History.Add(Current);
			// Change never clears Connected, so it stays true once the agent has talked or
			// connected, whatever actions follow.
			if (action == AgentContactAction.Talking || action == AgentContactAction.Connected)
				Connected = true;
		}
	}

	/// <summary>One stay of a contact in a queue.</summary>
	public class ContactQueueInformation
	{
		public string Id;
		public int Adjustment;
		public TimeSpan Duration;
		public DateTime StartDateTime;
		public QueueType QueueType;
	}

	public class ContactQualification
	{
		public string ContactQualificationId;
		public ContactQualificationAction Action;
		public ContactQualificationSystemMapping SystemMapping;
		public bool Argued;
		public int Positive;
	}

	/// <summary>A supervised contact: its parameters, states, agents and queues.</summary>
	public class ContactDescription : DispatcherValues
	{
		public ContactDescription(string contactId, DateTime created)
		{
			Parameters.ContactId = contactId;
			Created = created;
		}

		public readonly DateTime Created;
		public DateTime Ended;
		public bool IsDisconnected;
		/// <summary>Whether the contact waited in a queue (rather than going straight to an agent).</summary>
		public bool sWaitInQueue;
		public DateTime EnQueueTime;
		public TimeSpan QueueTime;
		public int ContactMsgSend;
		public int ContactMsgReceived;

		public readonly ContactParameters Parameters = new ContactParameters();
		public readonly ListContactState ContactStateList = new ListContactState();
		public readonly Dictionary<string, ContactAgentActionList> CurrentAgentList = new Dictionary<string, ContactAgentActionList>();
		public readonly List<ContactAgentActionList> HistoryAgentList = new List<ContactAgentActionList>();
		public readonly Dictionary<string, ContactQueueInformation> CurrentQueueList = new Dictionary<string, ContactQueueInformation>();
		public readonly List<string> OverflowList = new List<string>();
		public readonly ContactQualification ContactQualification = new ContactQualification();

		public bool IsQualified
		{
			get { return !string.IsNullOrEmpty(ContactQualification.ContactQualificationId); }
		}

		/// <summary>From the contact's creation to its end (or now).</summary>
		public TimeSpan TimeTotalContact
		{
			// A default Ended means the contact has not ended, and the time runs to
			// DateTime.UtcNow; e.g. Created 10:00 and Ended 10:07:30 give 7 min 30 s.
			get { return (Ended == default(DateTime) ? DateTime.UtcNow : Ended) - Created; }
		}

		/// <summary>How long agents talked on it.</summary>
		public TimeSpan ComDuration
		{
			// Passing false counts every agent that worked the contact, past and current, not only
			// those still on it.
			get { return GetTimeOnline(false); }
		}

		private TimeSpan AgentTime(bool current, params AgentContactAction[] actions)
		{
			// With current true, only agents now on the contact count. Otherwise the past and
			// current lists are joined, and Distinct drops a list object that is in both, by
			// reference, since ContactAgentActionList does not override Equals.
			IEnumerable<ContactAgentActionList> agents = current ? CurrentAgentList.Values : HistoryAgentList.Concat(CurrentAgentList.Values).Distinct();
			// Sums the closed durations of matching actions; e.g. one agent Talking 60 s and
			// OnHold 20 s, another Connected 30 s: GetTimeOnline gives 90 s and GetTimeOnHold
			// gives 20 s.
			return new TimeSpan(agents.SelectMany(a => a.History).Where(i => actions.Contains(i.Value)).Sum(i => i.Duration.Ticks));
		}

		/// <summary>
		/// Both enum spellings, Wrapup and WrapUp, count as wrap-up.
		/// </summary>
		public TimeSpan GetTimeWrapup(bool current) { return AgentTime(current, AgentContactAction.Wrapup, AgentContactAction.WrapUp); }
		public TimeSpan GetTimePreview(bool current) { return AgentTime(current, AgentContactAction.Preview); }
		public TimeSpan GetTimeOnHold(bool current) { return AgentTime(current, AgentContactAction.OnHold); }
		public TimeSpan GetTimeOnline(bool current) { return AgentTime(current, AgentContactAction.Talking, AgentContactAction.Connected, AgentContactAction.OnLine); }
		public TimeSpan GetTimeQueue(bool current) { return QueueTime; }

		public TimeSpan GetTimeHold()
		{
			// Reads the contact's own state history, not the agents' actions, so it can differ
			// from GetTimeOnHold.
			return new TimeSpan(ContactStateList.History.Where(s => s.Value == ContactState.AgentHoldOn).Sum(s => s.Duration.Ticks));
		}
	}
}
