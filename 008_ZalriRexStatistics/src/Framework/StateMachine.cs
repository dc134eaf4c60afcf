/*
 * Holds the state machine's settings, a message-key helper, a relay for supervision notifications,
 * and an abstract statistics state machine that turns contact-centre events into agent and contact
 * state. ProcessEvent takes one event at a time under a lock and routes it by runtime type to a
 * virtual handler. The base handlers keep agents and contacts in two dictionaries keyed by id,
 * link agents to contacts through action lists, recompute agent state, and call empty hooks that a
 * derived class fills. A timer started in the constructor calls Publish every DispatchPeriod
 * milliseconds. Publish takes the same lock, so the publishing hooks never run while an event is
 * half applied, and Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics
{
	/// <summary>The state machine's settings.</summary>
	public class StateMachineConfig
	{
		/// <summary>The folder of the state files; File_Path is that folder with a closing separator.</summary>
		public string StateMachineFolder = Path.Combine(Path.GetTempPath(), "StateMachine");
		public string File_Extention = ".xml";
		public string File_ExtentionBackup = ".bak";
		public bool AgentSplitWaitingVoiceState;
		public bool OnLogOutDeleteAgent;
		public bool OnLogOutDeleteAgentHistory;
		public bool ContactKeepHistory = true;
		public bool CalculateQueueTimeUseContact;
		public bool SaveStateMachine;
		public bool SendPeakValues;
		/// <summary>
		/// These two flags are copied onto each agent when its record is created at login, so
		/// changing them later does not affect agents already held.
		/// </summary>
		public bool DisplayPauseState = true;
		public bool DisplayWaitingState = true;
		/// <summary>Milliseconds between two publications of the held values.</summary>
		public int DispatchPeriod = 1000;

		public string File_Path
		{
			// The separator is appended only when missing: with '/' as the separator,
			// "/tmp/StateMachine" becomes "/tmp/StateMachine/", and a folder that already ends in
			// '/' is returned unchanged, so a file name can be appended directly.
			get { return StateMachineFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? StateMachineFolder : StateMachineFolder + Path.DirectorySeparatorChar; }
		}
	}

	/// <summary>The state machine's log messages by number; the texts are not shipped, so a message is its opaque key.</summary>
	public class MessageList
	{
		public string Message(int number)
		{
			// No lookup happens, so any integer, negative ones included, yields a key; for example
			// 17 gives "Message.17".
			return "Message." + number;
		}
	}

	/// <summary>Tells supervisors (the SupervisionItemChanged handlers) the objects that changed.</summary>
	public class SupervisionNotifier
	{
		public event Action<object> SupervisionItemChanged;

		public void fireSupervisionItemChanged(object item)
		{
			// The delegate is copied to a local first, so a handler removed on another thread
			// between the null check and the call cannot leave a null delegate to invoke.
			Action<object> handler = SupervisionItemChanged;
			if (handler != null)
				handler(item);
		}
	}

	/// <summary>
	/// The statistics state machine: takes the contact-centre events (ProcessEvent), keeps the agents and
	/// contacts they describe, and hands each event to its handler, which a derived machine extends. Every
	/// DispatchPeriod it publishes what its handlers held for the dispatcher.
	/// </summary>
	public abstract class StateMachine : IDisposable
	{
		/// <summary>The group key of the objects the state machine makes itself (agents' personnel queues).</summary>
		protected const string SystemGroupKey = "System";

		protected bool m_StartUp;
		/// <summary>
		/// Built with defaults when the machine is created; the constructor reads DispatchPeriod
		/// from it once, so changing the period afterwards does not retime the running timer.
		/// </summary>
		protected StateMachineConfig m_Config = new StateMachineConfig();
		protected MessageList m_MessageList = new MessageList();
		protected IDispatcherClient _DispatcherClient;
		protected DispatcherPublisher _DispatcherPublisher;
		/// <summary>
		/// Agents and contacts are keyed by their ids; the event handlers reach these dictionaries
		/// through ProcessEvent, which holds m_Sync, so only one event at a time changes them.
		/// </summary>
		protected Dictionary<string, AgentDescription> m_AgentList = new Dictionary<string, AgentDescription>();
		protected Dictionary<string, ContactDescription> m_ContactList = new Dictionary<string, ContactDescription>();
		protected object _StatsObject;
		protected SupervisionNotifier m_Supervision = new SupervisionNotifier();
		/// <summary>
		/// Shared by ProcessEvent and Publish, so the publishing hooks read the held values only
		/// between events.
		/// </summary>
		private readonly object m_Sync = new object();
		/// <summary>
		/// Cleared by Dispose through an atomic exchange, so the timer is disposed at most once
		/// even if Dispose runs twice.
		/// </summary>
		private Timer m_Timer;
		/// <summary>
		/// Holds 1 while a timer-driven publish is running and 0 otherwise; OnTimer uses it to drop
		/// ticks that overlap a slow round.
		/// </summary>
		private int m_Publishing;

		protected StateMachine(IDispatcherClient dispatcherClient)
		{
			_DispatcherClient = dispatcherClient;
			_DispatcherPublisher = new DispatcherPublisher(dispatcherClient);
			_StatsObject = this;
			// MonitoringLog calls Monitoring without a null check, so the property must stay
			// non-null; the NullMonitoring default lets logging work before a caller assigns a
			// sink.
			Monitoring = new NullMonitoring();
			// With the default of 1000 ms, the first callback comes one second after construction
			// and then repeats every second.
			m_Timer = new Timer(OnTimer, null, m_Config.DispatchPeriod, m_Config.DispatchPeriod);
		}

		public IMonitoring Monitoring { get; set; }

		/// <summary>The objects that changed, for the supervisors.</summary>
		public event Action<object> SupervisionItemChanged
		{
			// The accessors forward to m_Supervision, so a subscriber added here receives each
			// item that fireSupervisionItemChanged raises.
			add { m_Supervision.SupervisionItemChanged += value; }
			remove { m_Supervision.SupervisionItemChanged -= value; }
		}

		protected void MonitoringLog(string message, MonitoringLevel level)
		{
			// The runtime type name is passed as the source, so log lines carry the derived
			// machine's name rather than StateMachine.
			Monitoring.Log(message, GetType().Name, level);
		}

		/// <summary>Publishes what is held for the dispatcher now (the timer does it every DispatchPeriod).</summary>
		public void Publish()
		{
			// Both hooks run under the event lock, so they see no half-applied event. Flush runs
			// after the lock is released, so ProcessEvent is not blocked while the publisher
			// flushes.
			lock (m_Sync)
			{
				StateMachineDispatchSupValues();
				SendPeakValuesToDispatcher();
			}
			_DispatcherPublisher.Flush();
		}

		/// <summary>Publishes, unless the last round (its items' delays) is still going on.</summary>
		private void OnTimer(object state)
		{
			// Exchange stores 1 and returns the previous value; a 1 means an earlier tick is still
			// inside Publish, so this tick is dropped rather than queued. For example, with a 1000
			// ms period and a publish that takes 2500 ms, the ticks at 2 s and 3 s return here and
			// the tick at 4 s runs.
			if (Interlocked.Exchange(ref m_Publishing, 1) == 1)
				return;
			try
			{
				Publish();
			}
			catch (Exception exception)
			{
				// The exception is logged instead of rethrown, because an exception escaping a
				// timer callback would go unhandled on a thread-pool thread.
				MonitoringLog(exception.ToString(), MonitoringLevel.Error);
			}
			finally
			{
				// The flag is reset in finally, so a failed publish does not block every later
				// tick.
				m_Publishing = 0;
			}
		}

		public void Dispose()
		{
			// The atomic swap to null makes a second Dispose find nothing to dispose.
			Timer timer = Interlocked.Exchange(ref m_Timer, null);
			if (timer != null)
				timer.Dispose();
		}

		#region Event dispatch

		/// <summary>Hands the event to its handler (one at a time).</summary>
		public virtual void ProcessEvent(object obj)
		{
			// All handlers run under the same lock as Publish, so events are applied one after
			// another and never during a publish round.
			lock (m_Sync)
			{
				// A null obj matches no type pattern and reaches the default branch. Values
				// returned by handlers such as AgentClientRoles, MonitorStart or RecordingStart
				// are discarded here and are useful only when a derived class calls those handlers
				// itself.
				switch (obj)
				{
					case AgentClientRoles e: AgentClientRoles(e); break;
					case AgentLogin e: AgentLogin(e); break;
					case AgentReady e: AgentReady(e); break;
					case AgentNotReady e: AgentNotReady(e); break;
					case AgentTeamChange e: AgentTeamChange(e); break;
					case AgentSetPauseCodeId e: AgentSetPauseCodeId(e); break;
					case AgentSetWaitingCodeId e: AgentSetWaitingCodeId(e); break;
					case AgentLogout e: AgentLogout(e); break;
					case AgentProcessing e: AgentProcessing(e); break;
					case AgentDialing e: AgentDialing(e); break;
					case AgentSoftphoneNetworkInfo e: AgentSoftphoneNetworkInfo(e); break;
					case MonitorStart e: MonitorStart(e); break;
					case MonitorEnd e: MonitorEnd(e); break;
					case VoiceListeningStart e: VoiceListeningStart(e); break;
					case VoiceListeningStop e: VoiceListeningStop(e); break;
					case ViewScreenStart e: ViewScreenStart(e); break;
					case ViewScreenStop e: ViewScreenStop(e); break;
					case RecordingStart e: RecordingStart(e); break;
					case RecordingStop e: RecordingStop(e); break;
					case AddRecordingRequest e: AddRecordingRequest(e); break;
					case RemoveRecordingRequest e: RemoveRecordingRequest(e); break;
					case AgentUnreachable e: AgentUnreachable(e); break;
					case SetCustomerId e: SetCustomerId(e); break;
					case ChatMessage e: ChatMessage(e); break;
					case ContactDisconnected e: ContactDisconnected(e); break;
					case ContactHeld e: ContactHeld(e); break;
					case ContactPreview e: ContactPreview(e); break;
					case ContactTopic e: ContactTopic(e); break;
					case VoiceDisconnected e: VoiceDisconnected(e); break;
					case ContactTerminated e: ContactTerminated(e); break;
					case Dequeue e: Dequeue(e); break;
					case EndIVR e: EndIVR(e); break;
					case Enqueue e: Enqueue(e); break;
					case QueuePositionChanged e: QueuePositionChanged(e); break;
					case IVRInfo e: IVRInfo(e); break;
					case ActivityIsClosed e: ActivityIsClosed(e); break;
					case Overflow e: Overflow(e); break;
					case StartIVR e: StartIVR(e); break;
					case PhoneContactDialing e: PhoneContactDialing(e); break;
					case PhoneContactOffered e: PhoneContactOffered(e); break;
					case ChatContactOffered e: ChatContactOffered(e); break;
					case EMailContactOffered e: EMailContactOffered(e); break;
					case EventserverStateChange e: EventserverStateChange(e); break;
					case Reconnect e: Reconnect(e); break;
					case StateMachineReset e: OnRestoreRequest(e); break;
					case StateMachineSendDispatcher e: OnDispatchAllRequest(e); break;
					default:
						// An unexpected object is logged as a warning and ignored, so the caller
						// keeps going.
						MonitoringLog("Unknown event " + (obj == null ? "null" : obj.GetType().Name), MonitoringLevel.Warning);
						break;
				}
			}
		}

		#endregion

		#region Agents

		private AgentDescription KnownAgent(string agentId)
		{
			AgentDescription agent;
			// A null id and an unknown id both yield null, and the handlers then ignore the event.
			return agentId != null && m_AgentList.TryGetValue(agentId, out agent) ? agent : null;
		}

		/// <summary>Gives the agent the state its contacts, roles and media tell, and tells the change.</summary>
		protected void RefreshAgentState(AgentDescription agent, DateTime date, TimeSpan timeZone)
		{
			// The rules apply in order: LogOff is kept as is; a pause code with no current
			// contacts gives Pause; otherwise CheckAgentState decides. For example, an agent with
			// a pause code who is still on one contact gets its state from CheckAgentState, and
			// once that contact is released the same call yields Pause.
			AgentStates state = agent.State == AgentStates.LogOff ? AgentStates.LogOff
				: !string.IsNullOrEmpty(agent.Parameters.CurrentPauseId) && agent.CurrentContacts.Count == 0 ? AgentStates.Pause
				: CheckAgentState(agent);
			// The change hooks run only when AgentStateChange reports a change, so repeated events
			// with the same outcome notify nothing.
			if (agent.AgentStateChange(state, date, timeZone, agent.Parameters.CurrentPauseId, agent.CurrentWaitingId))
			{
				AgentStateChanged(agent);
				AgentEventChanged(agent, state);
			}
		}

		protected virtual bool AgentClientRoles(AgentClientRoles info)
		{
			AgentDescription agent = KnownAgent(info.AgentId);
			// Roles are compared as integers; an unchanged value returns false and skips the
			// refresh.
			if (agent == null || (int)agent.Parameters.UserRoles == info.Roles)
				return false;
			agent.Parameters.UserRoles = (AgentRoles)info.Roles;
			RefreshAgentState(agent, info.UTCDateTime, info.TimezoneOffset);
			return true;
		}

		protected virtual AgentStates CheckAgentState(AgentDescription agent)
		{
			// An agent is Idle if any of its media is available, and NotReady otherwise, including
			// when it has no media entries at all.
			return agent.ContactTypeState.Values.Any(m => m.Available) ? AgentStates.Idle : AgentStates.NotReady;
		}

		/// <summary>Nothing to add here: a derived machine gives each media its state.</summary>
		protected virtual void CheckAgentMediaStates(AgentDescription agent)
		{
		}

		protected virtual void AgentLogin(AgentLogin info)
		{
			AgentDescription agent = KnownAgent(info.AgentId);
			if (agent == null)
			{
				// The display flags and the personnel-queue hook apply only when the agent is
				// first created; a repeated login reuses the existing record.
				agent = new AgentDescription(info.AgentId);
				agent.DisplayPauseState = m_Config.DisplayPauseState;
				agent.DisplayWaitingState = m_Config.DisplayWaitingState;
				m_AgentList.Add(info.AgentId, agent);
				CreateAgentPersonnelQueue(info.AgentId);
			}
			// NotReady is forced before the refresh because RefreshAgentState keeps LogOff
			// unchanged, so without this step an agent record left in LogOff could not come back.
			agent.State = AgentStates.NotReady;
			agent.CurrentEventId = info.EventId;
			RefreshAgentState(agent, info.UTCDateTime, info.TimezoneOffset);
		}

		protected virtual void AgentReady(AgentReady info)
		{
			SetAvailable(info.AgentId, info.EventId, info.UTCDateTime, info.TimezoneOffset, info.Media, true);
		}

		protected virtual void AgentNotReady(AgentNotReady info)
		{
			SetAvailable(info.AgentId, info.EventId, info.UTCDateTime, info.TimezoneOffset, info.Media, false);
		}

		private void SetAvailable(string agentId, long eventId, DateTime date, TimeSpan timeZone, MediaType media, bool available)
		{
			AgentDescription agent = KnownAgent(agentId);
			if (agent == null)
				return;
			// The media argument is tested as bit flags: an item changes when it shares any bit
			// with media, so a value with two bits set updates both items, and MediaType.None
			// updates none.
			foreach (AgentStateMediaItem item in agent.ContactTypeState.Values)
				if ((media & item.ContactType) != MediaType.None)
					item.Available = available;
			// Becoming ready clears the pause code, otherwise the refresh would keep returning
			// Pause for an agent with no contacts; going not-ready leaves any pause code in place.
			if (available)
				agent.Parameters.CurrentPauseId = null;
			agent.CurrentEventId = eventId;
			RefreshAgentState(agent, date, timeZone);
		}

		protected virtual void AgentTeamChange(AgentTeamChange info)
		{
			AgentDescription agent = KnownAgent(info.AgentId);
			if (agent == null)
				return;
			// The old teams are copied before the list is replaced so UpdateTeam_AgentInfo can
			// compare old and new; a null team list becomes an empty one.
			string[] oldTeams = agent.Parameters.Teams.ToArray();
			agent.Parameters.Teams = (info.Teams ?? new string[0]).ToList();
			UpdateTeam_AgentInfo(agent, oldTeams);
		}

		protected virtual void AgentSetPauseCodeId(AgentSetPauseCodeId info)
		{
			AgentDescription agent = KnownAgent(info.AgentId);
			if (agent == null)
				return;
			agent.Parameters.CurrentPauseId = info.PauseCodeId;
			RefreshAgentState(agent, info.UTCDateTime, info.TimezoneOffset);
		}

		protected virtual void AgentSetWaitingCodeId(AgentSetWaitingCodeId info)
		{
			AgentDescription agent = KnownAgent(info.AgentId);
			if (agent == null)
				return;
			// Only the waiting code changes here and the state is passed through unchanged; unlike
			// RefreshAgentState, AgentEventChanged is not raised.
			if (agent.AgentStateChange(agent.State, info.UTCDateTime, info.TimezoneOffset, agent.Parameters.CurrentPauseId, info.WaitingCodeId))
				AgentStateChanged(agent);
		}

		protected virtual void AgentLogout(AgentLogout info)
		{
			AgentDescription agent = KnownAgent(info.AgentId);
			if (agent == null)
				return;
			// Availability is cleared and LogOff is set before the refresh, so the hooks see the
			// logout while the agent is still in m_AgentList. After DeleteAgent, further events
			// for this id are ignored until the next login.
			foreach (AgentStateMediaItem item in agent.ContactTypeState.Values)
				item.Available = false;
			agent.State = AgentStates.LogOff;
			RefreshAgentState(agent, info.UTCDateTime, info.TimezoneOffset);
			DeleteAgent(info.AgentId);
		}

		protected virtual void DeleteAgent(string agentId)
		{
			m_AgentList.Remove(agentId);
		}

		/// <summary>The agent takes the contact: it joins the contact's agents, connected.</summary>
		protected virtual void AgentProcessing(AgentProcessing info)
		{
			AgentDescription agent = KnownAgent(info.AgentId);
			ContactDescription contact;
			if (agent == null || !m_ContactList.TryGetValue(info.ContactId, out contact))
				return;
			// The action is recorded first so that the agent's CurrentContacts already holds the
			// contact when the refresh applies the pause rule.
			SetAgentAction(contact, agent, AgentContactAction.Connected, info.UTCDateTime);
			ChangeContactState(contact, ContactState.AgentConnected, info.UTCDateTime);
			RefreshAgentState(agent, info.UTCDateTime, info.TimezoneOffset);
		}

		protected virtual void AgentDialing(AgentDialing info)
		{
		}

		protected virtual void AgentUnreachable(AgentUnreachable info)
		{
		}

		protected virtual void AgentSoftphoneNetworkInfo(AgentSoftphoneNetworkInfo info)
		{
		}

		protected void SetAgentAction(ContactDescription contact, AgentDescription agent, AgentContactAction action, DateTime date)
		{
			ContactAgentActionList actions;
			// The first action of an agent on a contact creates its action list, with the start
			// date set to this event's date; later actions reuse that list.
			if (!contact.CurrentAgentList.TryGetValue(agent.Parameters.AgentId, out actions))
			{
				actions = new ContactAgentActionList(agent.Parameters.AgentId);
				actions.Current.Start = date;
				contact.CurrentAgentList.Add(agent.Parameters.AgentId, actions);
			}
			// The ContainsKey check is needed because Dictionary.Add throws on a duplicate key,
			// and the same agent and contact pair is linked again on every later action.
			if (!agent.CurrentContacts.ContainsKey(contact.Parameters.ContactId))
				agent.CurrentContacts.Add(contact.Parameters.ContactId, contact);
			actions.Change(action, date);
			AgentContactActionChanged(contact, agent.Parameters.AgentId);
		}

		protected virtual void AgentContactActionChanged(ContactDescription contact, string agtId)
		{
		}

		protected virtual bool AgentStateChanged(AgentDescription agt)
		{
			return true;
		}

		protected virtual void AgentEventChanged(AgentDescription agt, AgentStates agtState)
		{
		}

		protected virtual void CalculateRealTimeTeamAgentInfo(AgentDescription agent)
		{
		}

		protected virtual void UpdateTeam_AgentInfo(AgentDescription item, string[] oldTeams)
		{
		}

		protected virtual void RemoveRealTimeTeamAgentInfo(AgentDescription item)
		{
		}

		protected virtual void CreateAgentPersonnelQueue(string agentId)
		{
		}

		protected virtual void DeleteAgentPersonnelQueue(string agentId)
		{
		}

		/// <summary>Ends the agent's part in its contacts of that server (its server went down).</summary>
		protected void CleanAgentContacts(AgentDescription agent, string serverId, string siteId, TimeSpan timeZone, DateTime date)
		{
			// The contacts are copied with ToList because ReleaseAgent removes entries from
			// CurrentContacts, and changing a dictionary while enumerating it throws.
			foreach (ContactDescription contact in agent.CurrentContacts.Values.ToList())
				ReleaseAgent(contact, agent, date);
			RefreshAgentState(agent, date, timeZone);
		}

		/// <summary>The agent leaves the contact: released, it goes to the contact's past agents.</summary>
		private void ReleaseAgent(ContactDescription contact, AgentDescription agent, DateTime date)
		{
			ContactAgentActionList actions;
			// An agent with an action list has it closed as Released and moved to the contact's
			// history. The contact is removed from the agent's side even when no action list
			// existed.
			if (contact.CurrentAgentList.TryGetValue(agent.Parameters.AgentId, out actions))
			{
				actions.Change(AgentContactAction.Released, date);
				AgentContactActionChanged(contact, agent.Parameters.AgentId);
				contact.CurrentAgentList.Remove(agent.Parameters.AgentId);
				contact.HistoryAgentList.Add(actions);
			}
			agent.CurrentContacts.Remove(contact.Parameters.ContactId);
		}

		#endregion

		#region Contacts

		/// <summary>Moves the contact to the state and tells the change.</summary>
		protected void ChangeContactState(ContactDescription contact, ContactState state, DateTime date)
		{
			// ContactStateChanged runs only when the state list reports a change, so a repeated
			// state raises no hook.
			if (contact.ContactStateList.Change(state, date))
				ContactStateChanged(contact);
		}

		protected ContactState CheckContactState(ContactDescription contact)
		{
			// A contact waiting in at least one queue with no working agent is Queued whatever its
			// recorded state; otherwise its current recorded state is returned.
			if (contact.CurrentQueueList.Count > 0 && ContactWorkingAgentCount(contact) == 0)
				return ContactState.Queued;
			return contact.ContactStateList.Current.Value;
		}

		/// <summary>The agents still on the contact (not released).</summary>
		protected int ContactWorkingAgentCount(ContactDescription contact)
		{
			// Agents in Wrapup or Preview still count as working, so a contact in wrap-up does not
			// finish yet.
			return contact.CurrentAgentList.Values.Count(a => a.Current.Value != AgentContactAction.Released && a.Current.Value != AgentContactAction.Disconnect);
		}

		/// <summary>How the contact ended: handled by an agent, abandoned in a queue or the IVR, or in the system.</summary>
		protected ContactState ContactEndState(ContactDescription contact)
		{
			// The tests run in order and the first match wins. For example, a contact that was
			// enqueued and later connected to an agent counts as HandledByAgent, because the
			// connection test comes before the queue test. Overflow wins only when no agent ever
			// left the contact.
			if (contact.OverflowList.Count > 0 && contact.HistoryAgentList.Count == 0)
				return ContactState.OverflowedContact;
			if (contact.HistoryAgentList.Any(a => a.Connected) || contact.CurrentAgentList.Values.Any(a => a.Connected))
				return ContactState.HandledByAgent;
			// EnQueueTime differs from default(DateTime) once the contact has ever been enqueued,
			// so a contact that left every queue still ends as EndInQueue when no agent connected.
			if (contact.CurrentQueueList.Count > 0 || contact.EnQueueTime != default(DateTime))
				return ContactState.EndInQueue;
			if (contact.ContactStateList.History.Any(s => s.Value == ContactState.IvrFlow))
				return ContactState.EndInIVR;
			return ContactState.AfterSystemProcessing;
		}

		protected virtual void ContactStateChanged(ContactDescription contact)
		{
		}

		protected virtual void CreateContact(DateTime dte, TimeSpan timezone, string contactId)
		{
			// A duplicate id is ignored, so an existing contact keeps its record and history.
			if (!m_ContactList.ContainsKey(contactId))
				m_ContactList.Add(contactId, new ContactDescription(contactId, dte));
		}

		/// <summary>A new contact of the activity, in system processing.</summary>
		private void ContactOffered(string contactId, string activityId, string campaignId, MediaType type, ContactDirection direction, string originator, string destination, DateTime date)
		{
			ContactDescription contact;
			// An existing record, for example one made by CreateContact, is reused, and its
			// parameters are overwritten by this offer.
			if (!m_ContactList.TryGetValue(contactId, out contact))
			{
				contact = new ContactDescription(contactId, date);
				m_ContactList.Add(contactId, contact);
			}
			contact.Parameters.ActivityId = activityId;
			contact.Parameters.CampaignId = campaignId;
			contact.Parameters.ContactType = type;
			contact.Parameters.ContactDirection = direction;
			contact.Parameters.Originator = originator;
			contact.Parameters.Destination = destination;
			ChangeContactState(contact, ContactState.SystemPreProcessing, date);
		}

		protected virtual void PhoneContactOffered(PhoneContactOffered info)
		{
			// Direction comes from the kind of event: the offered events mark the contact Inbound
			// and PhoneContactDialing marks it Outbound, whatever the event data says.
			ContactOffered(info.ContactId, info.ActivityId, info.CampaignId, info.ContactType, ContactDirection.Inbound, info.Originator, info.Destination, info.UTCDateTime);
		}

		protected virtual void ChatContactOffered(ChatContactOffered info)
		{
			ContactOffered(info.ContactId, info.ActivityId, info.CampaignId, info.ContactType, ContactDirection.Inbound, info.Originator, info.Destination, info.UTCDateTime);
		}

		protected virtual void EMailContactOffered(EMailContactOffered info)
		{
			ContactOffered(info.ContactId, info.ActivityId, info.CampaignId, info.ContactType, ContactDirection.Inbound, info.Originator, info.Destination, info.UTCDateTime);
		}

		protected virtual void PhoneContactDialing(PhoneContactDialing info)
		{
			ContactOffered(info.ContactId, info.ActivityId, info.CampaignId, info.ContactType, ContactDirection.Outbound, info.Originator, info.Destination, info.UTCDateTime);
		}

		/// <summary>
		/// Both IVR events go through ChangeState, which ignores unknown contacts; leaving the IVR
		/// returns the contact to SystemPreProcessing.
		/// </summary>
		protected virtual void StartIVR(StartIVR info) { ChangeState(info.ContactId, ContactState.IvrFlow, info.UTCDateTime); }
		protected virtual void EndIVR(EndIVR info) { ChangeState(info.ContactId, ContactState.SystemPreProcessing, info.UTCDateTime); }

		private void ChangeState(string contactId, ContactState state, DateTime date)
		{
			ContactDescription contact;
			if (m_ContactList.TryGetValue(contactId, out contact))
				ChangeContactState(contact, state, date);
		}

		protected virtual void Enqueue(Enqueue info)
		{
			ContactDescription contact;
			// A second Enqueue for a queue the contact is already in is ignored, so the first
			// start time, and with it the measured wait, is kept.
			if (!m_ContactList.TryGetValue(info.ContactId, out contact) || contact.CurrentQueueList.ContainsKey(info.QueueId))
				return;
			contact.CurrentQueueList.Add(info.QueueId, new ContactQueueInformation
			{
				Id = info.QueueId,
				Adjustment = info.RepresentativeCountAdjustment,
				StartDateTime = info.UTCDateTime,
				QueueType = info.QueueType,
			});
			// Only the first enqueue sets EnQueueTime, so for a contact that passes through
			// several queues it records when the contact first entered any queue.
			if (contact.EnQueueTime == default(DateTime))
				contact.EnQueueTime = info.UTCDateTime;
			ChangeContactState(contact, ContactState.SystemPending, info.UTCDateTime);
		}

		protected virtual void QueuePositionChanged(QueuePositionChanged info)
		{
			ContactDescription contact;
			ContactQueueInformation queue;
			// The adjustment changes only when the contact is known and still in that queue; other
			// updates are dropped.
			if (m_ContactList.TryGetValue(info.ContactId, out contact) && contact.CurrentQueueList.TryGetValue(info.QueueId, out queue))
				queue.Adjustment = info.RepresentativeCountAdjustment;
		}

		/// <summary>The contact leaves the queue: to an agent, or abandoned when it is disconnected.</summary>
		protected virtual void Dequeue(Dequeue info)
		{
			ContactDescription contact;
			ContactQueueInformation queue;
			if (!m_ContactList.TryGetValue(info.ContactId, out contact) || !contact.CurrentQueueList.TryGetValue(info.QueueId, out queue))
				return;
			queue.Adjustment = info.Adjustment;
			// A dequeue after the customer hung up counts as abandoned.
			LeaveQueue(contact, queue, info.UTCDateTime, info.TimezoneOffset, contact.IsDisconnected);
		}

		/// <summary>The contact leaves the queue after its wait there; abandoned when the customer hung up.</summary>
		private void LeaveQueue(ContactDescription contact, ContactQueueInformation queue, DateTime date, TimeSpan timeZone, bool abandoned)
		{
			// The wait is the event date minus the queue's start. For example, enqueued at
			// 10:00:00 and dequeued at 10:00:45, 45 s is added to QueueTime and sWaitInQueue is
			// set; a dequeue with the same timestamp adds zero and leaves the flag as it is. A
			// date earlier than the start yields a negative duration that lowers QueueTime.
			contact.CurrentQueueList.Remove(queue.Id);
			queue.Duration = date - queue.StartDateTime;
			contact.QueueTime += queue.Duration;
			if (queue.Duration > TimeSpan.Zero)
				contact.sWaitInQueue = true;
			// isToOverflow is true when any overflow has been recorded on the contact.
			UpdateQueueHistory(queue, date, timeZone, abandoned, contact.OverflowList.Count > 0, null);
		}

		protected virtual void UpdateQueueHistory(ContactQueueInformation queue, DateTime date, TimeSpan timeZone, bool abandoned, bool isToOverflow, ZalriRex.Admin.InboundActivity inact)
		{
		}

		protected virtual void Overflow(Overflow info)
		{
			ContactDescription contact;
			if (m_ContactList.TryGetValue(info.ContactId, out contact))
			{
				// The overflow records the activity id the contact has at that moment;
				// ContactEndState only counts these entries.
				contact.OverflowList.Add(contact.Parameters.ActivityId);
				ChangeContactState(contact, ContactState.AgentOverflowing, info.UTCDateTime);
			}
		}

		protected virtual void ContactHeld(ContactHeld info)
		{
			// A true reason puts the contact on hold and false returns it to AgentConnected.
			ChangeState(info.ContactId, info.ContactHeldReason ? ContactState.AgentHoldOn : ContactState.AgentConnected, info.UTCDateTime);
		}

		protected virtual void ContactPreview(ContactPreview info)
		{
			AgentDescription agent = KnownAgent(info.AgentId);
			ContactDescription contact;
			if (agent == null || !m_ContactList.TryGetValue(info.ContactId, out contact))
				return;
			// Same order as AgentProcessing: the link comes first so the refresh sees the contact
			// on the agent.
			SetAgentAction(contact, agent, AgentContactAction.Preview, info.UTCDateTime);
			ChangeContactState(contact, ContactState.AgentPreview, info.UTCDateTime);
			RefreshAgentState(agent, info.UTCDateTime, info.TimezoneOffset);
		}

		protected virtual void ContactTopic(ContactTopic info) { }
		protected virtual void IVRInfo(IVRInfo info) { }
		protected virtual void ActivityIsClosed(ActivityIsClosed info) { }
		protected virtual void ChatMessage(ChatMessage info) { }
		protected virtual void EventserverStateChange(EventserverStateChange info) { }
		protected virtual void Reconnect(Reconnect info) { }

		protected virtual void SetCustomerId(SetCustomerId info)
		{
			ContactDescription contact;
			if (m_ContactList.TryGetValue(info.ContactId, out contact))
				contact.Parameters.CustomerId = info.CustomerId;
		}

		/// <summary>The customer hung up: the contact ends once no agent works on it any more, leaving its queues abandoned.</summary>
		protected virtual void ContactDisconnected(ContactDisconnected info)
		{
			ContactDescription contact;
			if (!m_ContactList.TryGetValue(info.ContactId, out contact))
				return;
			// The flag is set before anything else so that a later Dequeue reports the queue as
			// abandoned and the last ContactTerminated finishes the contact.
			contact.IsDisconnected = true;
			ChangeContactState(contact, ContactState.ClientTerminated, info.UTCDateTime);
			// While an agent still works on the contact, it stays open and its queues stay as they
			// are; ContactTerminated ends it when the last agent leaves.
			if (ContactWorkingAgentCount(contact) == 0)
			{
				// The queues are copied because LeaveQueue removes each one from CurrentQueueList
				// during the loop.
				foreach (ContactQueueInformation queue in contact.CurrentQueueList.Values.ToList())
					LeaveQueue(contact, queue, info.UTCDateTime, info.TimezoneOffset, true);
				ContactFinished(contact, info.UTCDateTime, info.TimezoneOffset);
			}
		}

		protected virtual void VoiceDisconnected(VoiceDisconnected info)
		{
			ContactDescription contact;
			AgentDescription agent = KnownAgent(info.AgentId);
			// The agent must already be on the contact, so this event never creates a new link
			// through SetAgentAction.
			if (agent == null || !m_ContactList.TryGetValue(info.ContactId, out contact) || !contact.CurrentAgentList.ContainsKey(info.AgentId))
				return;
			SetAgentAction(contact, agent, AgentContactAction.Wrapup, info.UTCDateTime);
			ChangeContactState(contact, ContactState.AgentWrapUp, info.UTCDateTime);
			RefreshAgentState(agent, info.UTCDateTime, info.TimezoneOffset);
		}

		/// <summary>The agent is done with the contact; the contact ends with its last agent once the customer is gone.</summary>
		protected virtual void ContactTerminated(ContactTerminated info)
		{
			ContactDescription contact;
			if (!m_ContactList.TryGetValue(info.ContactId, out contact))
				return;
			// An unknown agent is skipped but the end check still runs. For example, a
			// disconnected contact with two connected agents stays open after the first
			// ContactTerminated (one agent left) and becomes Inactive and finished after the
			// second; a contact that is not disconnected becomes Inactive without being finished.
			AgentDescription agent = KnownAgent(info.AgentId);
			if (agent != null)
			{
				ReleaseAgent(contact, agent, info.UTCDateTime);
				RefreshAgentState(agent, info.UTCDateTime, info.TimezoneOffset);
			}
			if (ContactWorkingAgentCount(contact) == 0)
			{
				ChangeContactState(contact, ContactState.Inactive, info.UTCDateTime);
				if (contact.IsDisconnected)
					ContactFinished(contact, info.UTCDateTime, info.TimezoneOffset);
			}
		}

		protected virtual void ContactFinished(ContactDescription contact, DateTime date, TimeSpan timeZone)
		{
			// Only the end date is set; nothing here removes the contact from m_ContactList.
			contact.Ended = date;
		}

		#endregion

		#region Supervision requests, recording and publishing

		/// <summary>
		/// These handlers return the id of the agent concerned for a derived class to use.
		/// </summary>
		protected virtual string MonitorStart(MonitorStart info) { return info.AgentId; }
		protected virtual string MonitorEnd(MonitorEnd info) { return info.AgentId; }
		protected virtual string VoiceListeningStart(VoiceListeningStart info) { return info.AgentId; }
		protected virtual string VoiceListeningStop(VoiceListeningStop info) { return info.AgentId; }
		protected virtual string ViewScreenStart(ViewScreenStart info) { return info.AgentId; }
		protected virtual string ViewScreenStop(ViewScreenStop info) { return info.AgentId; }
		/// <summary>
		/// A null agent id gives an empty array rather than null, so a caller can loop over the
		/// result without a check.
		/// </summary>
		protected virtual string[] RecordingStart(RecordingStart info) { return info.AgentId == null ? new string[0] : new[] { info.AgentId }; }
		protected virtual string[] RecordingStop(RecordingStop info) { return info.AgentId == null ? new string[0] : new[] { info.AgentId }; }
		protected virtual string AddRecordingRequest(AddRecordingRequest info) { return info.AgentId; }
		protected virtual string RemoveRecordingRequest(RemoveRecordingRequest info) { return info.AgentId; }

		/// <summary>
		/// Called by Publish under m_Sync, before SendPeakValuesToDispatcher and before the
		/// publisher is flushed.
		/// </summary>
		protected virtual void StateMachineDispatchSupValues()
		{
		}

		protected virtual void SendPeakValuesToDispatcher()
		{
		}

		internal virtual void OnRestoreRequest(StateMachineReset item)
		{
		}

		internal virtual void OnDispatchAllRequest(StateMachineSendDispatcher item)
		{
		}

		/// <summary>
		/// The persistence hooks do nothing here: the sequence is empty, no object is returned, and
		/// the last event id is 0.
		/// </summary>
		internal virtual string[] OnGetStateMachineSequence()
		{
			return new string[0];
		}

		internal virtual object GetStateMachineObject(string path)
		{
			return null;
		}

		internal virtual void SetStateMachineObject(object value)
		{
		}

		internal virtual long GetLastEventId()
		{
			return 0;
		}

		public virtual void SaveCurrentProgress(object value)
		{
		}

		public virtual void SaveStateMachine(long lastEventId)
		{
		}

		#endregion
	}
}
