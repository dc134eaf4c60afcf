/*
 * Keeps a supervision view of queues, inbound and outbound activities and agents in sorted lists
 * keyed by id, and works out each agent's displayed state from its contacts, roles and media
 * availability. Construction registers dispatcher callbacks, creates the lists and queues
 * server-state entries for publishing. When an admin source is given, the constructor then
 * subscribes to its add, delete and update events and replays the source's current teams, queues,
 * campaigns, activities, agents and qualifications through those same handlers. Each handler shown
 * first updates the matching list and then raises an added, changed or removed supervision event
 * for that id, so listeners see a change only after the list holds it.
 */
using System;
using System.Collections.Generic;

using ZalriRex.Dispatcher;
using ZalriRex.Admin;
using ZalriRex.Supervision;
using ZalriRex.ApplicationServer.Diagnostics;
using Common.Tools;

using QueueEvents = ZalriRex.Data.QueueEvents;
using AgentEvents = ZalriRex.Data.AgentEvents;
using AgentClientRoles = ZalriRex.Data.AgentClientRoles;
using OutboundContactState = ZalriRex.Data.OutboundContactState;
using QueueType = ZalriRex.Data.QueueType;
using OutboundMode = ZalriRex.Data.OutboundMode;
using ConvertList = ZalriRex.Data.ConvertList;
using AgentContactAction = ZalriRex.Data.AgentContactAction;
using AgentStates = ZalriRex.Data.AgentStates;
/// <summary>
/// The main module that is responsible to build the CR State map
/// </summary>
namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {

        /// <summary>	
        /// A list of contact descriptions that reflects the state machine contact list.
        /// </summary>
        private SortedList<string, ContactDescription> _contactList;

        /// <summary>	
        /// A list of Inbound activity descriptions that reflects the state machine inbound list.
        /// </summary>
        private SortedList<string, Inbound> _inboundList;

        /// <summary>	
        /// A list of Inbound queue descriptions that reflects the state machine queue list.
        /// </summary>
        private SortedList<string, Queue> _queueList;

        /// <summary>	
        /// A list of Outbound activity descriptions that reflects the state machine outbound list.
        /// </summary>
        private SortedList<string, Outbound> _outboundList;

        /// <summary>	
        /// A list of team descriptions that reflects the state machine team list.
        /// </summary>
        private SortedList<string, TeamDescription> _teamList;

        /// <summary>	
        /// A list of Campaign descriptions that reflects the state machine campaign list.
        /// </summary>
        private SortedList<string, CampaignDescription> _campaignList;

        private long _sequence;

        /// <summary>	
        /// The instance id
        /// </summary>
        private string _instanceId;

        /// <summary>	
        /// The serial file name
        /// </summary>
        private string _serialFileName;

        private A.RN _stateFile;

        private int _firstCounter;

        private int _secondCounter;

        /// <summary>	
        /// a list of contact descriptions
        /// </summary>
        private SortedList<string, DispatcherPublisherArg> _publisherArgs = new SortedList<string, DispatcherPublisherArg>();

        /// <summary>	
        /// Initializes a new instance of the StateMachineSupervisor Class.
        /// </summary>
        /// <param name="dispatcherClient">	
        /// The dispatcher client.
        /// </param>
        public StateMachineSupervisor(IDispatcherClient dispatcherClient) : base(dispatcherClient)
        {
            // m_StartUp stays true for the whole of InitializeSupervisor and is cleared only when
            // it returns. No admin source is attached here, so this constructor subscribes none of
            // the admin handlers.
            m_StartUp = true;
            InitializeSupervisor();
            m_StartUp = false;
        }

        /// <summary>	
        /// Initializes a new instance of the StateMachineSupervisor Class.
        /// </summary>
        /// <param name="dispatcherClient">	
        /// The dispatcher client.
        /// </param>
        /// <param name="adminAccess">	
        /// The admin access.
        /// </param>
        public StateMachineSupervisor(IDispatcherClient dispatcherClient, AdminAccess adminAccess) : base(dispatcherClient)
        {
            m_StartUp = true;
            // InitializeSupervisor must run before the admin subscription because it creates the
            // sorted lists that the replayed admin items are written into. Subscribing first would
            // make the handlers index into null lists.
            InitializeSupervisor();
            try
            {
                // SubscribeAdminEvents both attaches the handlers and replays every existing admin
                // item through them, so an exception thrown by any handler during the replay also
                // lands in the catch below.
                aa = adminAccess; SubscribeAdminEvents();
            }
            catch (Exception exception)
            {
                // A failed subscription is logged and not rethrown, so the object is still
                // constructed and works on dispatcher data alone. aa is set back to null, so no
                // admin source stays attached.
                MonitoringLog(A.CO.A(30367), MonitoringLevel.Information);
                MonitoringLog(exception.ToString(), MonitoringLevel.Information);
                aa = null;
            }
            // Reached on every path, including after a caught subscription failure, because the
            // catch does not rethrow.
            m_StartUp = false;
        }

        /// <summary>	
        /// Initializes a new instance of the StateMachineSupervisor Class.
        /// </summary>
        /// <param name="dispatcherClient">	
        /// The dispatcher client.
        /// </param>
        /// <param name="adminAccess">	
        /// The admin access.
        /// </param>
        /// <param name="stateMachineFolder">	
        /// Pathname of the state machine folder.
        /// </param>
        public StateMachineSupervisor(IDispatcherClient dispatcherClient, AdminAccess adminAccess, string stateMachineFolder) : base(dispatcherClient)
        {
            m_StartUp = true;
            // The folder is stored in the config before m_Config.File_Path is checked. The
            // directory at File_Path is created if it is absent, so it exists before
            // InitializeSupervisor builds _stateFile from that same File_Path.
            m_Config.StateMachineFolder = stateMachineFolder;
            if (!global::System.IO.Directory.Exists(m_Config.File_Path))
            {
                global::System.IO.DirectoryInfo info = global::System.IO.Directory.CreateDirectory(m_Config.File_Path);
                
            }
            InitializeSupervisor();
            try
            {
                // Same order as the two-argument constructor: the lists are created first, then
                // the admin subscription and replay run.
                aa = adminAccess; SubscribeAdminEvents();
            }
            catch (Exception exception)
            {
                // Same recovery as the two-argument constructor, except that the failure is logged
                // at Alarm level instead of Information.
                MonitoringLog(A.CO.A(30367), MonitoringLevel.Alarm);
                MonitoringLog(exception.ToString(), MonitoringLevel.Alarm);
                aa = null;
            }
            m_StartUp = false;
        }


        /// <summary>	
        /// React to the changes of the agent role.
        /// </summary>
        /// <param name="info">	
        /// General information describing the agent client role.
        /// </param>	
        protected override bool AgentClientRoles(AgentClientRoles info)
        {
            // The agent change event is raised, with a realtime refresh, only when the base
            // handler returns true. Otherwise no event is raised and false is passed back.
            if (base.AgentClientRoles(info))
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
                return true;
            }
            return false;
        }


        /// <summary>	
        /// The state machine responsibile callMedia, of the agent, decides if the agent state
        /// </summary>
        /// <returns>	
        /// AgentStates
        /// </returns>
        protected override AgentStates CheckAgentState(AgentDescription agent)
        {
            // Runs before anything below reads agent.ContactTypeState, so the media availability
            // tested at the end of this method reflects this call.
            CheckAgentMediaStates(agent);

            // Each flag records whether any current contact put this agent in that condition. The
            // flags are ranked only after every contact has been visited, so the result never
            // depends on the order of the contacts.
            bool agentContactRinging = false;
            bool agentContactAnswering = false;
            bool agentContactInteractive = false;
            bool agentContactDialing = false;
            bool agentContactWrapup = false;

            if (agent.CurrentContacts.Count > 0)
            {
                ContactAgentActionList currentAgent;

                foreach (ContactDescription contact in agent.CurrentContacts.Values)
                {
                    // This flag depends only on the contact's dialing mode. A Preview contact
                    // therefore sets it even when this agent has no entry in that contact's agent
                    // list.
                    if (contact.Parameters.DialingMode == OutboundMode.Preview)
                    {
                        agentContactDialing = true;
                    }

                    // Contacts that do not list this agent are skipped for the remaining flags.
                    // Because the actions tested are distinct, one contact can set at most one of
                    // the ringing, answering, interactive and wrapup flags.
                    if (contact.CurrentAgentList.TryGetValue(agent.Parameters.AgentId, out currentAgent))
                    {
                        if (currentAgent.Current.Value == AgentContactAction.Removed
                            || currentAgent.Current.Value == AgentContactAction.ComponentActive) //ComponentActive 5, Removed 4 - Ring No Answer
                        {
                            agentContactRinging = true;
                        }

                        if (currentAgent.Current.Value == AgentContactAction.Answered
                            || currentAgent.Current.Value == AgentContactAction.LoggedOut) //Conference joined 1, LoggedOut 6 - Agent Answering
                        {
                            agentContactAnswering = true;
                        }

                        if (currentAgent.Current.Value == AgentContactAction.Misced //Miss Answered 3
                            || currentAgent.Current.Value == AgentContactAction.Error)  //Error 2
                        {
                            agentContactInteractive = true;
                        }

                        if (currentAgent.Current.Value == AgentContactAction.Wrapup) //Wrapup 8
                        {
                            agentContactWrapup = true;
                        }
                    }

                }
                // The flags are ranked in a fixed order: interactive, then ringing, then dialing,
                // then answering. For example, an agent with one contact Answered and another in
                // Wrapup gets Answering, because answering is tested before the wrapup check.
                if (agentContactInteractive)
                {
                    return AgentStates.Interactive;
                }
                if (agentContactRinging)
                {
                    return AgentStates.Ringing;
                }
                if (agentContactDialing)
                {
                    return AgentStates.Dialing;
                }
                if (agentContactAnswering)
                {
                    return AgentStates.Answering;
                }
                // When contacts exist but none set a flag, the agent is Interactive. Only a wrapup
                // contact with no higher flag lets the method fall through to the role and media
                // checks, so an agent in wrapup can end up Available or WaitingState.
                if (!agentContactWrapup)
                {
                    // do not reset only in case of wrapup!!!
                    return AgentStates.Interactive;
                }
            }

            // ACD or voice agents (phone subscribed agent) only receive this state input if on calls
            // but transitioniong from Interactive to Wait 
            if ((agent.Parameters.UserRoles | AgentRoles.ACDAgent) != agent.Parameters.UserRoles)
            {
                // OR-ing a flag into UserRoles leaves it unchanged only when that flag is already
                // set. So the outer test passes when the agent lacks ACDAgent, and each inner test
                // passes when the agent holds that role. For example, a non-ACD agent with
                // Supervisor and Email gets Supervising, because Supervisor is tested first. An
                // ACD agent, or a non-ACD agent holding none of these roles, goes on to the media
                // checks.
                if ((agent.Parameters.UserRoles | AgentRoles.Supervisor) == agent.Parameters.UserRoles)
                {
                    return AgentStates.Supervising;
                }
                else if ((agent.Parameters.UserRoles | AgentRoles.WebCallback) == agent.Parameters.UserRoles)
                {
                    return AgentStates.CallbackAccess;
                }
                else if ((agent.Parameters.UserRoles | AgentRoles.Backup) == agent.Parameters.UserRoles)
                {
                    return AgentStates.Backup;
                }
                else if ((agent.Parameters.UserRoles | AgentRoles.Email) == agent.Parameters.UserRoles)
                {
                    return AgentStates.EmailAccess;
                }

            }


            //Else set The state based on the Media State.
            // The speciality here is, that PMode, can be entered even if non calls are there (e.g. in wait)
            // if this is the case, the state will switch to available, if the agent is already available
            bool availableForMediaCalls = false;
            bool availableForVoicePreview = false;
            // Voice availability feeds only one of the two flags. With AgentSplitWaitingVoiceState
            // on, it marks the agent for voice preview; with it off, it counts the same as
            // callback and email availability.
            if (m_Config.AgentSplitWaitingVoiceState)
            {
                if (agent.ContactTypeState[MediaType.Voice].Available)
                    availableForVoicePreview = true;
            }
            else
            {
                if (agent.ContactTypeState[MediaType.Voice].Available)
                    availableForMediaCalls = true;
            }

            // Callback and email availability count towards Available whatever the split setting
            // is.
            if (agent.ContactTypeState[MediaType.CallBack].Available)
                availableForMediaCalls = true;

            if (agent.ContactTypeState[MediaType.Email].Available)
                availableForMediaCalls = true;

            // VoicePreview is tested before Available. With the split setting on, an agent
            // available for voice and email reports VoicePreview; with it off, the same agent
            // reports Available. An agent available for no media type reports WaitingState.
            if (availableForVoicePreview)
            {
                //Agent is available for Preview calls.
                return AgentStates.VoicePreview;
            }
            else if (availableForMediaCalls)
            {
                //Agent is available for calls.
                return AgentStates.Available;
            }

            return AgentStates.WaitingState;
        }

        /// <summary>
        /// All handlers are attached before the replay loops, so each existing admin item goes
        /// through the same code path that a live add event would take.
        /// </summary>
        private void SubscribeAdminEvents()
        {
            aa.AgentAddedEvent += new AgentAddedDelegate(this.ProcessAgentUpdate);
            aa.AgentDeletedEvent += new AgentDeletedDelegate(this.OnAgentDeleted);
            aa.AgentUpdatedEvent += new AgentUpdatedDelegate(this.OnAgentUpdated);

            aa.InboundActivityAddedEvent += new InboundActivityDelegate(this.OnInboundActivityAdded);
            aa.InboundActivityDeletedEvent += new InboundActivityDelegate(this.OnInboundActivityDeleted);
            aa.InboundActivityUpdatedEvent += new InboundActivityUpdatedDelegate(this.OnInboundActivityUpdated);

            aa.OutboundActivityAddedEvent += new OutboundActivityAddedDelegate(this.OnOutboundActivityAdded);
            aa.OutboundActivityDeletedEvent += new OutboundActivityDeletedDelegate(this.OnOutboundActivityDeleted);
            aa.OutboundActivityUpdatedEvent += new OutboundActivityUpdatedDelegate(this.OnOutboundActivityUpdated);

            aa.QueueAddedEvent += new QueueAddedDelegate(this.OnQueueAdded);
            aa.QueueDeletedEvent += new QueueDeletedDelegate(this.OnQueueDeleted);
            aa.QueueUpdatedEvent += new QueueUpdatedDelegate(this.OnQueueUpdated);

            aa.TeamAddedEvent += new TeamAddedDelegate(this.ProcessTeamInsert);
            aa.TeamDeletedEvent += new TeamDeletedDelegate(this.ProcessTeamDelete);
            aa.TeamUpdatedEvent += new TeamUpdatedDelegate(this.ProcessTeamUpdate);

            aa.CampaignAddedEvent += new CampaignAddedDelegate(this.ProcessCampaignInsert);
            aa.CampaignDeletedEvent += new CampaignDeletedDelegate(this.ProcessCampaignDelete);
            aa.CampaignUpdatedEvent += new CampaignUpdatedDelegate(this.ProcessCampaignUpdate);

            aa.QualificationAddedEvent += new QualificationAddedDelegate(this.ProcessQualificationInsert);
            aa.QualificationDeletedEvent += new QualificationDeletedDelegate(this.ProcessQualificationDelete);
            aa.QualificationUpdatedEvent += new QualificationUpdateDelegate(this.ProcessQualificationUpdate);

            // Teams, queues and campaigns are replayed before the inbound and outbound activities,
            // whose handlers read _campaignList to fill in CampaignName.
            foreach (ZalriRex.Admin.Team team in aa.Teams)
            {
                this.ProcessTeamInsert(team);
            }
            foreach (ZalriRex.Admin.Queue queue in aa.Queues)
            {
                this.OnQueueAdded(queue);
            }
            foreach (ZalriRex.Admin.Campaign campaign in aa.Campaigns)
            {
                this.ProcessCampaignInsert(campaign);
            }
            foreach (InboundActivity activity in aa.InboundActivities)
            {
                this.OnInboundActivityAdded(activity);
            }
            foreach (OutboundActivity activity2 in aa.OutboundActivities)
            {
                this.OnOutboundActivityAdded(activity2);
            }
            // Agents are replayed through ProcessAgentUpdate after the teams, queues, campaigns
            // and activities. Qualifications come last.
            foreach (global::ZalriRex.Admin.Agent agent in aa.Agents)
            {
                this.ProcessAgentUpdate(agent);
            }
            foreach (ZalriRex.Admin.Qualification qualification in aa.Qualifications)
            {
                this.ProcessQualificationInsert(qualification);
            }
        }

        private void InitializeSupervisor()
        {
            MonitoringLog(String.Format(m_MessageList.Message(20800), A.CO.A(16545)), MonitoringLevel.Information);

            // Contact data is routed to two callbacks, each under its own filter argument.
            // Server-state data goes to the same operation callback as the second contact
            // registration.
            _DispatcherClient.RegisterDataChangeTarget(DispatcherItemTypes.Contacts, null, A.CO.A(16566), new DispatcherDataDelegate(OnRealTimeStatisticsReceived));
            _DispatcherClient.RegisterDataChangeTarget(DispatcherItemTypes.Contacts, null, A.CO.A(16581), new DispatcherDataDelegate(OnDispatcherOperationReceived));
            _DispatcherClient.RegisterDataChangeTarget(DispatcherItemTypes.ServerStates, null, A.CO.A(16581), new DispatcherDataDelegate(this.OnDispatcherOperationReceived));
            // The lists are created here rather than at their declarations, so they exist only
            // after this method has run. Every admin handler reads from and writes into them.
            _contactList = new SortedList<string, ContactDescription>();
            _inboundList = new SortedList<string, Inbound>();
            _queueList = new SortedList<string, Queue>();
            _outboundList = new SortedList<string, Outbound>();
            _teamList = new SortedList<string, TeamDescription>();
            _campaignList = new SortedList<string, CampaignDescription>();
            _instanceId = A.CO.A(16632);
            _serialFileName = A.CO.A(16665);
            // _stateFile is built from m_Config.File_Path, the folder that the three-argument
            // constructor creates when it is missing.
            _stateFile = new A.RN(m_Config.File_Path + A.CO.A(16690));
            // Two server-state entries are queued under the same identifier, in this order: an Add
            // carrying the name of the assembly that holds StateMachine, then an Update carrying
            // the current UTC time.
            DispatcherPublisherArg arg = new DispatcherPublisherArg();
            arg.Action = DisptacherAction.Add;
            arg.Identifier = A.CO.A(16733);
            arg.DispatcherItemTypes = DispatcherItemTypes.ServerStates;
            arg.Keys = new string[]
		{
			A.CO.A(16782)
		};
            // Values runs parallel to Keys: element zero is the value for the single key, and that
            // value is itself a one-element string array.
            arg.Values = new object[]
		{
			new string[]
			{
				typeof(StateMachine).Assembly.ToString()
			}
		};
            _DispatcherPublisher.AddToQueue(arg);
            arg = new DispatcherPublisherArg();
            arg.Action = DisptacherAction.Update;
            arg.Identifier = A.CO.A(16733);
            arg.DispatcherItemTypes = DispatcherItemTypes.ServerStates;
            arg.Keys = new string[]
		{
			A.CO.A(16807)
		};
            arg.Values = new object[]
		{
			new string[]
			{
				DateTimeTools.ToArrayString(DateTime.UtcNow)
			}
		};
            bool flag = _DispatcherPublisher.AddToQueue(arg);
            
        }

        /// <summary>
        /// There are four cases, set by whether the id is already listed and whether the new queue
        /// is active. Listed and active refreshes the description and groups and raises a change.
        /// Listed and inactive removes the queue and raises a removal. Unlisted and active adds a
        /// Standard queue and raises an add. Unlisted and inactive does nothing. So deactivating a
        /// listed queue takes it out of _queueList entirely.
        /// </summary>
        private void OnQueueUpdated(ZalriRex.Admin.Queue oldQueue, ZalriRex.Admin.Queue newQueue)
        {
            MonitoringLog(string.Format(A.CO.A(16828), newQueue.Id), MonitoringLevel.Information);
            Queue queue;
            if (_queueList.TryGetValue(newQueue.Id, out queue))
            {
                if (newQueue.Active)
                {
                    queue.Description = newQueue.Description;
                    queue.GroupKey = newQueue.GroupKey;
                    queue.SupGroup = newQueue.SupGroupKey;

                    // The refresh path returns early, so the removal below runs only for a listed
                    // queue that is now inactive.
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(newQueue.Id, SupervisionDataClass.Queue, SupervisionRefreshType.Parameter));

                    return;
                }
                // IndexOfKey cannot return -1 here because TryGetValue has just found the key, so
                // RemoveAt always gets a valid index.
                _queueList.RemoveAt(_queueList.IndexOfKey(newQueue.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(newQueue.Id, SupervisionDataClass.Queue));
                return;

            }
            else
            {
                if (newQueue.Active)
                {
                    // The entry is added empty and then filled through the indexer. Add cannot hit
                    // a duplicate key because the id was just found missing. Queues added from
                    // admin data always get Type Standard.
                    _queueList.Add(newQueue.Id, new Queue());

                    _queueList[newQueue.Id].Id = newQueue.Id;
                    _queueList[newQueue.Id].Description = newQueue.Description;
                    _queueList[newQueue.Id].GroupKey = newQueue.GroupKey;
                    _queueList[newQueue.Id].SupGroup = newQueue.SupGroupKey;
                    _queueList[newQueue.Id].Type = QueueType.Standard;

                    OnSupervisionItemAdded(new SupervisionEventArgs(newQueue.Id, SupervisionDataClass.Queue));
                }
            }
            return;
        }

        /// <summary>
        /// An unknown id is ignored and raises no removal event. Deleting a queue that was never
        /// listed, such as one that was never active, therefore has no effect.
        /// </summary>
        private void OnQueueDeleted(ZalriRex.Admin.Queue adminQueue)
        {
            MonitoringLog(string.Format(A.CO.A(16889), adminQueue.Id), MonitoringLevel.Information);
            Queue queue;
            if (_queueList.TryGetValue(adminQueue.Id, out queue))
            {
                _queueList.RemoveAt(_queueList.IndexOfKey(adminQueue.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(adminQueue.Id, SupervisionDataClass.Queue));

                return;

            }
        }

        /// <summary>
        /// A queue that is already listed is refreshed whatever its Active flag, unlike
        /// OnQueueUpdated, which removes inactive ones. An unlisted queue is added only when it is
        /// active.
        /// </summary>
        private void OnQueueAdded(ZalriRex.Admin.Queue adminQueue)
        {
            MonitoringLog(string.Format(A.CO.A(16950), adminQueue.Id), MonitoringLevel.Information);
            Queue queue;
            if (_queueList.TryGetValue(adminQueue.Id, out queue))
            {
                queue.Description = adminQueue.Description;
                queue.GroupKey = adminQueue.GroupKey;
                queue.SupGroup = adminQueue.SupGroupKey;

                OnSupervisionItemChanged(new SupervisionChangeEventArgs(adminQueue.Id, SupervisionDataClass.Queue, SupervisionRefreshType.Parameter));

                return;

            }
            if (adminQueue.Active)
            {
                _queueList.Add(adminQueue.Id, new Queue());

                _queueList[adminQueue.Id].Id = adminQueue.Id;
                _queueList[adminQueue.Id].Description = adminQueue.Description;
                _queueList[adminQueue.Id].GroupKey = adminQueue.GroupKey;
                _queueList[adminQueue.Id].SupGroup = adminQueue.SupGroupKey;
                _queueList[adminQueue.Id].Type = QueueType.Standard;

                OnSupervisionItemAdded(new SupervisionEventArgs(adminQueue.Id, SupervisionDataClass.Queue));


                return;
            }
        }

        /// <summary>
        /// Follows the same four-way rule as OnQueueUpdated, applied to _outboundList with
        /// SupervisionDataClass.Outbound.
        /// </summary>
        private void OnOutboundActivityUpdated(OutboundActivity oldActivity, OutboundActivity newActivity)
        {
            MonitoringLog(string.Format(A.CO.A(17005), newActivity.Id), MonitoringLevel.Information);
            Outbound outbound;
            if (_outboundList.TryGetValue(newActivity.Id, out outbound))
            {
                if (newActivity.Active)
                {
                    outbound.Description = newActivity.Description;
                    outbound.CampaignId = newActivity.CampaignId;
                    // The campaign name is copied from _campaignList at this moment. If the
                    // campaign is not listed, the value from A.CO.A(730) is stored instead.
                    // UpdateCampaignName can later rewrite it, because it matches entries by
                    // campaign id.
                    outbound.CampaignName = _campaignList.ContainsKey(newActivity.CampaignId) ? _campaignList[newActivity.CampaignId].Description : A.CO.A(730);
                    outbound.GroupKey = newActivity.GroupKey;
                    outbound.SupGroup = newActivity.SupGroupKey;
                    // The dialing mode is passed to ConvertList as its ToString text, not as the
                    // value itself.
                    outbound.Mode = ConvertList.DialingModeToOutboundMode(newActivity.Mode.ToString());
                    // Running is the inverse of the admin Paused flag, so a paused activity is
                    // listed with Running false.
                    outbound.Running = !newActivity.Paused;
                    outbound.MediaType = newActivity.MediaType;
                    outbound.PluginId = newActivity.PluginId;

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(newActivity.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.Parameter));

                    return;
                }
                _outboundList.RemoveAt(_outboundList.IndexOfKey(newActivity.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(newActivity.Id, SupervisionDataClass.Outbound));
                return;

            }
            if (newActivity.Active)
            {
                _outboundList.Add(newActivity.Id, new Outbound());

                _outboundList[newActivity.Id].Id = newActivity.Id;
                _outboundList[newActivity.Id].Description = newActivity.Description;
                _outboundList[newActivity.Id].GroupKey = newActivity.GroupKey;
                _outboundList[newActivity.Id].SupGroup = newActivity.SupGroupKey;
                _outboundList[newActivity.Id].CampaignId = newActivity.CampaignId;
                _outboundList[newActivity.Id].MediaType = newActivity.MediaType;
                _outboundList[newActivity.Id].PluginId = newActivity.PluginId;
                _outboundList[newActivity.Id].CampaignName = _campaignList.ContainsKey(newActivity.CampaignId) ? _campaignList[newActivity.CampaignId].Description : A.CO.A(730);
                _outboundList[newActivity.Id].Mode = ConvertList.DialingModeToOutboundMode(newActivity.Mode.ToString());
                _outboundList[newActivity.Id].Running = !newActivity.Paused;

                OnSupervisionItemAdded(new SupervisionEventArgs(newActivity.Id, SupervisionDataClass.Outbound));


                return;
            }
        }

        /// <summary>
        /// Unknown ids are ignored and raise no event.
        /// </summary>
        private void OnOutboundActivityDeleted(OutboundActivity activity)
        {
            MonitoringLog(string.Format(A.CO.A(17072), activity.Id), MonitoringLevel.Information);
            Outbound outbound;
            if (_outboundList.TryGetValue(activity.Id, out outbound))
            {
                _outboundList.RemoveAt(_outboundList.IndexOfKey(activity.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(activity.Id, SupervisionDataClass.Outbound));

                return;

            }
        }

        /// <summary>
        /// For a listed activity this path refreshes only the description, groups, campaign, media
        /// type and plugin, whatever its Active flag. Mode and Running are written here only when
        /// the entry is first created below.
        /// </summary>
        private void OnOutboundActivityAdded(OutboundActivity activity)
        {
            MonitoringLog(string.Format(A.CO.A(17139), activity.Id), MonitoringLevel.Information);
            Outbound outbound;
            if (_outboundList.TryGetValue(activity.Id, out outbound))
            {
                outbound.Description = activity.Description;
                outbound.GroupKey = activity.GroupKey;
                outbound.SupGroup = activity.SupGroupKey;
                outbound.CampaignId = activity.CampaignId;
                outbound.MediaType = activity.MediaType;
                outbound.PluginId = activity.PluginId;
                outbound.CampaignName = _campaignList.ContainsKey(activity.CampaignId) ? _campaignList[activity.CampaignId].Description : A.CO.A(730);

                OnSupervisionItemChanged(new SupervisionChangeEventArgs(activity.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.Parameter));

                return;

            }
            if (activity.Active)
            {
                _outboundList.Add(activity.Id, new Outbound());

                _outboundList[activity.Id].Id = activity.Id;
                _outboundList[activity.Id].Description = activity.Description;
                _outboundList[activity.Id].GroupKey = activity.GroupKey;
                _outboundList[activity.Id].SupGroup = activity.SupGroupKey;
                _outboundList[activity.Id].CampaignId = activity.CampaignId;
                _outboundList[activity.Id].Mode = ConvertList.DialingModeToOutboundMode(activity.Mode.ToString());
                _outboundList[activity.Id].Running = !activity.Paused;
                _outboundList[activity.Id].MediaType = activity.MediaType;
                _outboundList[activity.Id].PluginId = activity.PluginId;
                _outboundList[activity.Id].CampaignName = _campaignList.ContainsKey(activity.CampaignId) ? _campaignList[activity.CampaignId].Description : A.CO.A(730);

                OnSupervisionItemAdded(new SupervisionEventArgs(activity.Id, SupervisionDataClass.Outbound));


                return;
            }
        }

        /// <summary>
        /// Follows the same four-way rule as OnQueueUpdated. The service-level fields are copied on
        /// both the refresh path and the create path.
        /// </summary>
        private void OnInboundActivityUpdated(InboundActivity oldActivity, InboundActivity newActivity)
        {
            MonitoringLog(string.Format(A.CO.A(17200), newActivity.Id), MonitoringLevel.Information);
            Inbound inbound;
            if (_inboundList.TryGetValue(newActivity.Id, out inbound))
            {
                if (newActivity.Active)
                {
                    inbound.Description = newActivity.Description;
                    inbound.GroupKey = newActivity.GroupKey;
                    inbound.SupGroup = newActivity.SupGroupKey;
                    inbound.CampaignId = newActivity.CampaignId;
                    inbound.MediaType = newActivity.MediaType;
                    inbound.PluginId = newActivity.PluginId;
                    inbound.CampaignName = _campaignList.ContainsKey(newActivity.CampaignId) ? _campaignList[newActivity.CampaignId].Description : A.CO.A(730);
                    inbound.Sla_PercentageHandledInTime = newActivity.SlaPercentageHandledInTime;
                    inbound.Sla_PercentageToHandle = newActivity.SlaPercentageToHandle;
                    // SlaTime is read as whole seconds. For example, a value of 90 becomes a
                    // TimeSpan of one minute thirty seconds.
                    inbound.Sla_Time = new TimeSpan(0, 0, newActivity.SlaTime);
                    inbound.Sla_Mode = newActivity.SlaMode;
                    inbound.Sla_IncludeOverflow = newActivity.SlaIncludeOverflow;

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(newActivity.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Parameter));

                    return;
                }
                _inboundList.RemoveAt(_inboundList.IndexOfKey(newActivity.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(newActivity.Id, SupervisionDataClass.Inbound));

                return;

            }
            if (newActivity.Active)
            {
                _inboundList.Add(newActivity.Id, new Inbound());

                _inboundList[newActivity.Id].Id = newActivity.Id;
                _inboundList[newActivity.Id].Description = newActivity.Description;
                _inboundList[newActivity.Id].GroupKey = newActivity.GroupKey;
                _inboundList[newActivity.Id].SupGroup = newActivity.SupGroupKey;
                _inboundList[newActivity.Id].CampaignId = newActivity.CampaignId;
                _inboundList[newActivity.Id].MediaType = newActivity.MediaType;
                _inboundList[newActivity.Id].PluginId = newActivity.PluginId;
                _inboundList[newActivity.Id].CampaignName = _campaignList.ContainsKey(newActivity.CampaignId) ? _campaignList[newActivity.CampaignId].Description : A.CO.A(730);
                _inboundList[newActivity.Id].Sla_PercentageHandledInTime = newActivity.SlaPercentageHandledInTime;
                _inboundList[newActivity.Id].Sla_PercentageToHandle = newActivity.SlaPercentageToHandle;
                _inboundList[newActivity.Id].Sla_Time = new TimeSpan(0, 0, newActivity.SlaTime);
                _inboundList[newActivity.Id].Sla_Mode = newActivity.SlaMode;
                _inboundList[newActivity.Id].Sla_IncludeOverflow = newActivity.SlaIncludeOverflow;

                OnSupervisionItemAdded(new SupervisionEventArgs(newActivity.Id, SupervisionDataClass.Inbound));

                return;
            }
        }

        private void OnInboundActivityDeleted(InboundActivity activity)
        {
            MonitoringLog(string.Format(A.CO.A(17265), activity.Id), MonitoringLevel.Information);
            Inbound inbound;
            if (_inboundList.TryGetValue(activity.Id, out inbound))
            {
                _inboundList.RemoveAt(_inboundList.IndexOfKey(activity.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(activity.Id, SupervisionDataClass.Inbound));

                return;

            }
        }

        /// <summary>
        /// A listed entry is refreshed regardless of Active, including its service-level settings.
        /// An unlisted one is created only when it is active.
        /// </summary>
        private void OnInboundActivityAdded(InboundActivity activity)
        {
            MonitoringLog(string.Format(A.CO.A(17330), activity.Id), MonitoringLevel.Information);
            Inbound inbound;
            if (_inboundList.TryGetValue(activity.Id, out inbound))
            {
                inbound.Description = activity.Description;
                inbound.GroupKey = activity.GroupKey;
                inbound.SupGroup = activity.SupGroupKey;
                inbound.CampaignId = activity.CampaignId;
                inbound.MediaType = activity.MediaType;
                inbound.PluginId = activity.PluginId;
                inbound.CampaignName = _campaignList.ContainsKey(activity.CampaignId) ? _campaignList[activity.CampaignId].Description : A.CO.A(730);
                inbound.Sla_PercentageHandledInTime = activity.SlaPercentageHandledInTime;
                inbound.Sla_PercentageToHandle = activity.SlaPercentageToHandle;
                inbound.Sla_Time = new TimeSpan(0, 0, activity.SlaTime);
                inbound.Sla_Mode = activity.SlaMode;
                inbound.Sla_IncludeOverflow = activity.SlaIncludeOverflow;

                OnSupervisionItemChanged(new SupervisionChangeEventArgs(activity.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Parameter));

                return;

            }
            if (activity.Active)
            {
                _inboundList.Add(activity.Id, new Inbound());

                _inboundList[activity.Id].Id = activity.Id;
                _inboundList[activity.Id].Description = activity.Description;
                _inboundList[activity.Id].GroupKey = activity.GroupKey;
                _inboundList[activity.Id].SupGroup = activity.SupGroupKey;
                _inboundList[activity.Id].CampaignId = activity.CampaignId;
                _inboundList[activity.Id].MediaType = activity.MediaType;
                _inboundList[activity.Id].PluginId = activity.PluginId;
                _inboundList[activity.Id].CampaignName = _campaignList.ContainsKey(activity.CampaignId) ? _campaignList[activity.CampaignId].Description : A.CO.A(730);
                _inboundList[activity.Id].Sla_PercentageHandledInTime = activity.SlaPercentageHandledInTime;
                _inboundList[activity.Id].Sla_PercentageToHandle = activity.SlaPercentageToHandle;
                _inboundList[activity.Id].Sla_Time = new TimeSpan(0, 0, activity.SlaTime);
                _inboundList[activity.Id].Sla_Mode = activity.SlaMode;
                _inboundList[activity.Id].Sla_IncludeOverflow = activity.SlaIncludeOverflow;

                OnSupervisionItemAdded(new SupervisionEventArgs(activity.Id, SupervisionDataClass.Inbound));

                return;
            }
        }

        /// <summary>
        /// Writes campaignName into every inbound and outbound entry whose CampaignId equals
        /// campaignId. A change event is raised only for entries whose stored name differed. For
        /// example, if two inbound entries use the campaign and one already holds the new name,
        /// exactly one event is raised; repeating the same name raises none.
        /// </summary>
        private void UpdateCampaignName(string campaignId, string campaignName)
        {
            foreach (Inbound inbound in _inboundList.Values)
            {
                if (inbound.CampaignId == campaignId)
                {
                    if (inbound.CampaignName != campaignName)
                    {
                        inbound.CampaignName = campaignName;

                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Parameter));
                    }
                }
            }
            foreach (Outbound outbound in _outboundList.Values)
            {
                if (outbound.CampaignId == campaignId)
                {
                    if (outbound.CampaignName != campaignName)
                    {
                        outbound.CampaignName = campaignName;

                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(outbound.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.Parameter));
                    }
                }
            }
        }

        /// <summary>
        /// This handler never removes a listed agent. When the new record is inactive, the agent
        /// keeps its entry, is flagged DeleteAgent, has Active copied as false, and still gets a
        /// change event. An unlisted agent is added only when it is active.
        /// </summary>
        private void OnAgentUpdated(ZalriRex.Admin.Agent oldAgent, ZalriRex.Admin.Agent newAgent)
        {
            MonitoringLog(string.Format(A.CO.A(17391), newAgent.Id), MonitoringLevel.Information);
            AgentDescription agent;
            if (m_AgentList.TryGetValue(newAgent.Id, out agent))
            {
                if (newAgent.Active)
                {
                    // The display settings are read from the config again on every active update.
                    // A config change therefore reaches an existing agent the next time its admin
                    // record changes.
                    agent.DisplayPauseState = m_Config.DisplayPauseState;
                    agent.DisplayWaitingState = m_Config.DisplayWaitingState;
                    agent.Parameters.AgentAccount = newAgent.Account;
                    agent.Parameters.AgentFirstName = newAgent.FirstName;
                    agent.Parameters.AgentLastName = newAgent.LastName;
                    agent.Parameters.Group = newAgent.GroupKey;
                    agent.Parameters.SupGroup = newAgent.SupGroupKey;

                    // Runs after the parameters are written and before the change event is raised.
                    CreateAgentPersonnelQueue(newAgent.Id);

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(newAgent.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter));

                    return;
                }
                agent.Parameters.AgentAccount = newAgent.Account;
                agent.Parameters.AgentFirstName = newAgent.FirstName;
                agent.Parameters.AgentLastName = newAgent.LastName;
                agent.Parameters.Group = newAgent.GroupKey;
                agent.Parameters.SupGroup = newAgent.SupGroupKey;

                agent.DeleteAgent = true;
                agent.Parameters.Active = newAgent.Active;

                CreateAgentPersonnelQueue(newAgent.Id);

                OnSupervisionItemChanged(new SupervisionChangeEventArgs(newAgent.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter));

                return;

            }
            if (newAgent.Active)
            {

                // The description is keyed by the admin id and then filled through the indexer.
                // Add cannot meet a duplicate because TryGetValue has just missed this id.
                m_AgentList.Add(newAgent.Id, new AgentDescription(newAgent.Id));
                m_AgentList[newAgent.Id].DisplayPauseState = m_Config.DisplayPauseState;
                m_AgentList[newAgent.Id].DisplayWaitingState = m_Config.DisplayWaitingState;
                m_AgentList[newAgent.Id].Parameters.AgentId = newAgent.Id;
                m_AgentList[newAgent.Id].Parameters.AgentAccount = newAgent.Account;
                m_AgentList[newAgent.Id].Parameters.AgentFirstName = newAgent.FirstName;
                m_AgentList[newAgent.Id].Parameters.AgentLastName = newAgent.LastName;
                m_AgentList[newAgent.Id].Parameters.Group = newAgent.GroupKey;
                m_AgentList[newAgent.Id].Parameters.SupGroup = newAgent.SupGroupKey;

                CreateAgentPersonnelQueue(newAgent.Id);

                OnSupervisionItemAdded(new SupervisionEventArgs(newAgent.Id, SupervisionDataClass.Agent));
            }
            return;
        }

        /// <summary>
        /// Deletion does not take the agent out of m_AgentList. It refreshes the names and
        /// supervisor group, flags DeleteAgent, copies Active, clears the agent's teams and deletes
        /// its personnel queue. It then raises a change event rather than a removal. Unknown ids
        /// are ignored.
        /// </summary>
        private void OnAgentDeleted(ZalriRex.Admin.Agent adminAgent)
        {
            MonitoringLog(string.Format(A.CO.A(17452), adminAgent.Id), MonitoringLevel.Information);
            AgentDescription agent;
            if (m_AgentList.TryGetValue(adminAgent.Id, out agent))
            {
                agent.Parameters.AgentAccount = adminAgent.Account;
                agent.Parameters.AgentFirstName = adminAgent.FirstName;
                agent.Parameters.AgentLastName = adminAgent.LastName;
                agent.Parameters.SupGroup = adminAgent.SupGroupKey;
                agent.DeleteAgent = true;
                agent.Parameters.Active = adminAgent.Active;
                agent.Parameters.Teams.Clear();

                DeleteAgentPersonnelQueue(adminAgent.Id);

                OnSupervisionItemChanged(new SupervisionChangeEventArgs(adminAgent.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter));

                return;

            }
        }
    }
}
