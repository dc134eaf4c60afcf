/*
 * Specialises the state machine for supervision: each overridden handler notes what it needs
 * before the base class updates the shared agent and contact lists (whether the item already
 * existed, per-media availability, the old team list), calls the base, then compares and raises
 * added, changed or removed notifications. Ready and NotReady transitions and team changes go
 * through each agent's AgtCounterHelper, which calls back into
 * Supervision_AgentReadyCounterImpacted to move ready counts and refresh the affected item.
 * CheckAgentMediaState derives one state per media from current contacts, roles and availability,
 * and CreateContact replays a new contact as a synthetic offered or dialing event.
 */
namespace ZalriRex.Statistics {
    using System;
    using System.Timers;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Data.SqlClient;
    using ZalriRex;
    using ZalriRex.Data;
    using ZalriRex.Supervision;
    using ZalriRex.ApplicationServer.Diagnostics;


    // This StateMachineSupervisor define a dedicated version of the StateMachine used by the Supervision Event Service

    public partial class StateMachineSupervisor : StateMachine {

        #region Check Max Queue Time From

        // Get the oldest queue time for the contact for the specified strategy
        protected DateTime CheckMaxQueueTimeInbound(Inbound activity) {
            // Starts at DateTime.MaxValue so any real queue start is earlier; if no queued contact
            // of this activity has a non-InternalCallback queue entry, MaxValue is returned
            // unchanged.
            DateTime minDateTime = DateTime.MaxValue;
            // We need to process all contacts to identify the oldest time
            foreach(ContactDescription contact in m_ContactList.Values) {
                if (contact.Parameters.ActivityId == activity.Id) {
                    // Only contacts whose derived state is Queued count; a contact of this
                    // activity in any other state is skipped even if it still has queue entries.
                    if (CheckContactState(contact) == ContactState.Queued) {
                        foreach(ContactQueueInformation queue in contact.CurrentQueueList.Values) {
                            // Ignore internal contacts for each group, as it considered a normal queue
                            if (queue.QueueType != QueueType.InternalCallback) {
                                // Keeps the earliest StartDateTime across all queues of all
                                // matching contacts; e.g. queues started at 10:02 and 10:05 give
                                // 10:02.
                                if (queue.StartDateTime < minDateTime) {
                                    minDateTime = queue.StartDateTime;
                                }
                            }
                        }
                    }
                }
            }
            // Logs the oldest start next to the current UTC time so the wait can be read from the
            // log; with nothing queued the first value shows MaxValue's time part, 23:59:59.
            MonitoringLog(
                string.Format(
                    "[{0}] Max Queue Time '{1}' ==> '{2}'", 
                    activity.Id, 
                    minDateTime.ToString("HH:mm:ss"), 
                    DateTime.Now.ToUniversalTime().ToString("HH:mm:ss")), 
                MonitoringLevel.Medium);
            return(minDateTime);
        }

        #endregion

        #region Check Agent Media States

        /// <summary>
        /// Lets the base class compute the agent's overall state first, then overwrites
        /// AgentMediaState of each entry already present in ContactTypeState; media without an
        /// entry get no state here.
        /// </summary>
        protected override void CheckAgentMediaStates(AgentDescription agent) {

            base.CheckAgentMediaStates(agent);
            
            // Now check state for each media
            foreach (AgentStateMediaItem state in agent.ContactTypeState.Values) {
                // Each media is evaluated independently, so an agent can be Busy on Voice while
                // Inbound on Chat.
                state.AgentMediaState = CheckAgentMediaState(agent, state.ContactType);
            }
        }

        // Check the media state of a specific agent
        protected virtual AgentStates CheckAgentMediaState(AgentDescription agent, MediaType type) {

            // The flags collect over all of the agent's contacts of this media; their priority is
            // applied only after the loop, so the order of contacts does not change the result.
            bool b_Blending = false;
            bool b_Reserved = false;    // Preview, Ringing
            bool b_Connected = false;   // Engaged
            bool b_Preview = false;

            // Counts a contact of this media even when the agent has no action entry on it, so
            // such a contact alone still leads to the fallback Busy result below.
            Int32 agentContactCount = 0;

            if (agent.CurrentContacts.Count > 0) {
                foreach (ContactDescription contact in agent.CurrentContacts.Values) {
                    if (contact.Parameters.ContactType == type) {
                        agentContactCount++;
                        // Preview comes from the contact's dialing mode alone, whatever action the
                        // agent is in.
                        if (contact.Parameters.DialingMode == OutboundMode.Preview) {
                            b_Preview = true;
                        }
                        ContactAgentActionList agentActionList = null;
                        // Only this agent's own current action on the contact matters; other
                        // agents listed on the same contact have no effect.
                        if (contact.CurrentAgentList.TryGetValue(agent.Parameters.AgentId, out agentActionList) == true) {
                            if (agentActionList.Current.Value == AgentContactAction.Ringing ||
                                agentActionList.Current.Value == AgentContactAction.Dialing) {
                                b_Reserved = true;
                            }
                            if (agentActionList.Current.Value == AgentContactAction.Offered ||
                                agentActionList.Current.Value == AgentContactAction.Accepted) {
                                b_Blending = true;
                            }
                            if (agentActionList.Current.Value == AgentContactAction.Talking ||
                                agentActionList.Current.Value == AgentContactAction.Connected) {
                                b_Connected = true;
                            }
                        }
                    }
                }
                // Priority is Busy (talking or connected) over Reserved (ringing or dialing) over
                // Preview over Inbound or BlendedVoice (offered or accepted); e.g. one voice
                // contact ringing plus another talking gives Busy, and a preview contact that is
                // ringing gives Reserved.
                if (agentContactCount > 0) {
                    if (b_Connected == true) {
                        return (AgentStates.Busy);
                    }
                    else if (b_Reserved == true) {
                        return (AgentStates.Reserved);
                    }
                    else if (b_Preview == true) {
                        return (AgentStates.Preview);
                    }
                    else if (b_Blending == true) {
                        // With AgentSplitWaitingVoiceState on, an offered or accepted voice
                        // contact is shown as BlendedVoice rather than Inbound; other media still
                        // show Inbound.
                        if (m_Config.AgentSplitWaitingVoiceState && type == MediaType.Voice) {
                            return (AgentStates.BlendedVoice);
                        }
                        else {
                            return (AgentStates.Inbound);
                        }
                    }
                    else {
                        // Contacts of this media exist but none set a flag, e.g. the agent has no
                        // entry on them or is in another action, so the media is treated as Busy.
                        return (AgentStates.Busy);
                    }
                }
            }
            // OR-ing a flag into the roles and comparing with the original tests whether that bit
            // is already set: unequal means System is absent, so only non-System agents without a
            // contact on this media get a role-based state.
            if ((agent.Parameters.UserRoles | AgentRoles.System) != agent.Parameters.UserRoles) {
                // The role checks run in fixed order, so an agent holding both Supervisor and
                // VirtualAgent reports Supervisor; none of these results looks at availability.
                if ((agent.Parameters.UserRoles | AgentRoles.Supervisor) == agent.Parameters.UserRoles) {
                    return (AgentStates.Supervisor);
                }
                if ((agent.Parameters.UserRoles | AgentRoles.VirtualAgent) == agent.Parameters.UserRoles) {
                    return (AgentStates.VirtualAgent);
                }
                if ((agent.Parameters.UserRoles | AgentRoles.IPPOut) == agent.Parameters.UserRoles) {
                    return (AgentStates.AgentIPP);
                }
                if ((agent.Parameters.UserRoles | AgentRoles.EBSP) == agent.Parameters.UserRoles) {
                    return (AgentStates.AgentEBSPOut);
                }
            }
            // Now check if the agent is ready
            bool b_Ready = false;
            // Same split as for contacts: with AgentSplitWaitingVoiceState on, an available voice
            // media reads BlendedVoice instead of Inbound.
            bool b_BlendedVoiceReady = false;
            // Any exception while reading the media entry, such as the media being absent from
            // ContactTypeState, is swallowed and leaves both flags false, which gives NotReady.
            try {
                if (m_Config.AgentSplitWaitingVoiceState && type == MediaType.Voice) {
                    if (agent.ContactTypeState[type].Available == true) {
                        b_BlendedVoiceReady = true;
                    }
                }
                else {
                    if (agent.ContactTypeState[type].Available == true) {
                        b_Ready = true;
                    }
                }
            }
            catch {
            }
            if (b_BlendedVoiceReady == true) {
                return (AgentStates.BlendedVoice);
            }
            if (b_Ready == true) {
                return (AgentStates.Inbound);
            }
            // Reached when no contact, no role and no availability applies to this media.
            return (AgentStates.NotReady);
        }

        #endregion

        #region Contact processing

        // Document to be derived for Supervision, when a new contact has been recognized and interpreted 
        protected override void CreateContact(DateTime dte, TimeSpan timezone, string contactId) {

            // Base runs first so the contact is created in the base state before the synthetic
            // event below is processed.
            base.CreateContact(dte, timezone, contactId);

            MediaType type = MediaType.None;
            try {
                // Each dispatcher read is guarded on its own; a failed read or failed cast keeps
                // the default, and a type that stays None ends all further handling.
                type = (MediaType) this._DispatcherClient.GetItemData(Dispatcher.DispatcherItemTypes.ContactState, contactId, "ContactType");
            }
            catch {
            }
            if (type == MediaType.None) {
                // Ignore contacts without a known media type
                return;
            }
            // Get the contact direction
            ContactDirection direction = ContactDirection.None;
            // Direction may stay None; that only matters for Voice, where neither branch then
            // fires.
            try {
                direction = (ContactDirection) this._DispatcherClient.GetItemData(Dispatcher.DispatcherItemTypes.ContactState, contactId, "ContactDirection");
            }
            catch {
            }
            // Get the entry point
            string activityId = "";
            // A failed read keeps activityId empty, and the event is still raised with that empty
            // ActivityId.
            try {
                activityId = (string) this._DispatcherClient.GetItemData(Dispatcher.DispatcherItemTypes.ContactState, contactId, "ActivityId");
            }
            catch {
            }
            // Replays the new contact through this class's own offered or dialing handler, so its
            // creation reaches supervision like a live event; fields the dispatcher does not
            // supply are set to empty strings and EventId 0. Media types other than Chat, EMail
            // and Voice raise nothing.
            switch (type) {
                case MediaType.Chat: {
                        ChatContactOffered e = new ChatContactOffered();
                        e.ActivityId = activityId;
                        e.CampaignId = "";
                        e.ContactId = contactId;
                        e.ContactType = type;
                        e.Destination = "";
                        e.EventId = 0;
                        e.Originator = "";
                        e.ServerId = "";
                        e.SiteId = "";
                        e.TimezoneOffset = timezone;
                        e.UTCDateTime = dte;
                        this.ChatContactOffered(e);
                    }
                    break;
                case MediaType.EMail: {
                        EMailContactOffered e = new EMailContactOffered();
                        e.ActivityId = activityId;
                        e.CampaignId = "";
                        e.ContactId = contactId;
                        e.ContactType = type;
                        e.Destination = "";
                        e.EventId = 0;
                        e.Originator = "";
                        e.ServerId = "";
                        e.SiteId = "";
                        e.TimezoneOffset = timezone;
                        e.UTCDateTime = dte;
                        this.EMailContactOffered(e);
                    }
                    break;
                case MediaType.Voice: {
                        // Voice is split by direction: inbound becomes PhoneContactOffered,
                        // outbound becomes PhoneContactDialing.
                        if (direction == ContactDirection.Inbound) {
                            PhoneContactOffered e = new PhoneContactOffered();
                            e.ActivityId = activityId;
                            e.CampaignId = "";
                            e.ContactId = contactId;
                            e.ContactType = type;
                            e.Destination = "";
                            e.EventId = 0;
                            e.Originator = "";
                            e.ServerId = "";
                            e.SiteId = "";
                            e.TimezoneOffset = timezone;
                            e.UTCDateTime = dte;
                            this.PhoneContactOffered(e);
                        }
                        else if (direction == ContactDirection.Outbound) {
                            PhoneContactDialing e = new PhoneContactDialing();
                            e.ActivityId = activityId;
                            e.CampaignId = "";
                            e.ContactId = contactId;
                            e.ContactType = type;
                            e.Destination = "";
                            e.EventId = 0;
                            e.Originator = "";
                            e.ServerId = "";
                            e.SiteId = "";
                            e.TimezoneOffset = timezone;
                            e.UTCDateTime = dte;
                            this.PhoneContactDialing(e);
                        }
                    }
                    break;
            }
        }

        #endregion

        #region Agent authentication and media state processing

        // Document to be derived to supervision event notification
        protected override void AgentLogin(AgentLogin info) {

            // Check if the agent is already known before updating
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);

            // Existence is captured before base updates the list, so a repeated login is reported
            // as a change of parameters and real-time data while a first login is reported as an
            // added item.
            base.AgentLogin(info);

            if (existingAgent == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter | SupervisionRefreshType.Realtime));
            }
            else {
                // Notify Supervision upper layers
                OnSupervisionItemAdded(new SupervisionEventArgs(info.AgentId, SupervisionDataClass.Agent));
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentReady(AgentReady info) {

            // Check if the agent is already known before updating
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);

            // Snapshot of Available per media before base handles the event; only media that
            // already had a ContactTypeState entry are recorded, so media that appear during the
            // event are not compared below.
            Dictionary<MediaType, bool> lastState = new Dictionary<MediaType, bool>();
            AgentDescription agent;

            if (m_AgentList.TryGetValue(info.AgentId, out agent) == true) {
                foreach (MediaType currentMedia in Enum.GetValues(typeof(MediaType))) {
                    if (currentMedia == MediaType.None || currentMedia == MediaType.Virtual) {
                        continue;
                    }
                    bool currentValue = false;
                    AgentStateMediaItem currentAgentMediaState;
                    if (agent.ContactTypeState.TryGetValue(currentMedia, out currentAgentMediaState) == true) {
                        currentValue = currentAgentMediaState.Available;
                        lastState[currentMedia] = currentValue;
                    }
                }
            }
            MonitoringLog(
                string.Format(
                    "Agent [{0}] received Agent Ready on media [{1}]", 
                    info.AgentId, 
                    info.Media.ToString()), 
                MonitoringLevel.Maximum);

            // Base applies the Ready event; everything after compares its result with the
            // snapshot.
            base.AgentReady(info);

            if (m_AgentList.TryGetValue(info.AgentId, out agent) == true) {
                foreach (MediaType newMedia in Enum.GetValues(typeof(MediaType))) {
                    // None and Virtual are skipped in both passes, so they never reach the
                    // counters.
                    switch (newMedia) {
                        case MediaType.None:
                        case MediaType.Virtual:
                            continue;
                    }
                    // Now compare to previously Ready media
                    bool lastValue = false;
                    if (lastState.TryGetValue(newMedia, out lastValue) == true) {
                        bool currentValue = false;
                        // Only media named in the event's Media flags are compared; e.g. with
                        // Media = Voice, Chat is left out even if its availability differs from
                        // the snapshot.
                        if ((info.Media & newMedia) != MediaType.None) {
                            AgentStateMediaItem currentAgentMediaState;
                            if (agent.ContactTypeState.TryGetValue(newMedia, out currentAgentMediaState) == true) {
                                // If the entry disappeared during base processing, currentValue
                                // stays false.
                                currentValue = currentAgentMediaState.Available;
                            }
                            MonitoringLog(
                                string.Format(
                                    "Agent [{0}] received Ready on media [{1}] - {2} -> {3}", 
                                    info.AgentId, 
                                    newMedia.ToString(), 
                                    lastValue.ToString(), 
                                    currentValue.ToString()), 
                                MonitoringLevel.Maximum);
                            // Only a false-to-true change raises ready counters here; a
                            // true-to-false change seen during a Ready event is logged but not
                            // counted, that direction being counted only by AgentNotReady.
                            if (currentValue != lastValue) {
                                if (currentValue == true) {
                                    // check all aggregated types to update counter if needed
                                    try {
                                        // The helper gets Supervision_AgentReadyCounterImpacted as
                                        // callback so each team, queue or inbound activity whose
                                        // count changes is updated and notified; a failure is
                                        // logged at Error level and the remaining media are still
                                        // processed.
                                        agent.AgtCounterHelper.SetReadyState(this._StatsObject, newMedia, true, this.Supervision_AgentReadyCounterImpacted);
                                    }
                                    catch (Exception e) {
                                        MonitoringLog(
                                            string.Format(
                                                "CheckAgentRealTimeCountersReady {0} -> {1}", 
                                                info.AgentId, e.ToString()), 
                                            MonitoringLevel.Error);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Only agents known before the event are announced; an agent first created by a Ready
            // event gets no added notification here.
            if (existingAgent == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter | SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Receives one counter change per affected item, adds change to that item's
        /// RealTime.AgentInReady and requests a real-time refresh of that item only; e.g. change =
        /// -1 for a team lowers its ready count by one. Items not found and other
        /// DispatcherRefreshItem values are ignored.
        /// </summary>
        private void Supervision_AgentReadyCounterImpacted(DispatcherRefreshItem type, string id, int change) {
            // Dispatch the change to Supervision subscribers to optimize refresh flow
            if (type == DispatcherRefreshItem.Team) {
                TeamDescription teamDescription = null;
                bool b_found = af.TryGetValue(id, out teamDescription);
                if (teamDescription != null) {
                    teamDescription.RealTime.AgentInReady += change;
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(id, SupervisionDataClass.Team, SupervisionRefreshType.Realtime));
                }
            }
            else if (type == DispatcherRefreshItem.Queue) {
                Queue queueDescription = null;
                bool b_found = ad.TryGetValue(id, out queueDescription);
                if (queueDescription != null) {
                    queueDescription.RealTime.AgentInReady += change;
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(id, SupervisionDataClass.Queue, SupervisionRefreshType.Realtime));
                }
            }
            else if (type == DispatcherRefreshItem.Inbound) {
                Inbound inboundDescription = null;
                bool b_found = ac.TryGetValue(id, out inboundDescription);
                if (inboundDescription != null) {
                    inboundDescription.RealTime.AgentInReady += change;
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(id, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                }
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentNotReady(AgentNotReady info) {

            // Check if the agent is already known before updating
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);

            // Mirrors AgentReady: availability per media is captured before base so the change can
            // be detected afterwards.
            Dictionary<MediaType, bool> lastState = new Dictionary<MediaType, bool>();
            AgentDescription agent;
            if (m_AgentList.TryGetValue(info.AgentId, out agent) == true) {
                foreach (MediaType currentMedia in Enum.GetValues(typeof(MediaType))) {
                    switch (currentMedia) {
                        case MediaType.None:
                        case MediaType.Virtual:
                            continue;
                    }
                    bool currentValue = false;
                    AgentStateMediaItem currentAgentMediaState;
                    if (agent.ContactTypeState.TryGetValue(currentMedia, out currentAgentMediaState) == true) {
                        currentValue = currentAgentMediaState.Available;
                        lastState[currentMedia] = currentValue;
                    }
                }
            }
            MonitoringLog(
                string.Format(
                    "Agent [{0}] received Agent NotReady on media [{1}]", 
                    info.AgentId, 
                    info.Media.ToString()), 
                MonitoringLevel.Maximum);

            base.AgentNotReady(info);

            if (m_AgentList.TryGetValue(info.AgentId, out agent) == true) {
                foreach (MediaType newMedia in Enum.GetValues(typeof(MediaType))) {
                    switch (newMedia) {
                        case MediaType.None:
                        case MediaType.Virtual:
                            continue;
                    }
                    // Now compare to previously Ready media
                    bool lastValue = false;
                    if (lastState.TryGetValue(newMedia, out lastValue) == true) {
                        bool currentValue = false;
                        // As in AgentReady, only media named in the event's Media flags are
                        // compared.
                        if ((info.Media & newMedia) != MediaType.None) {
                            AgentStateMediaItem currentAgentMediaState;
                            if (agent.ContactTypeState.TryGetValue(newMedia, out currentAgentMediaState) == true) {
                                currentValue = currentAgentMediaState.Available;
                            }
                            MonitoringLog(
                                string.Format(
                                    "Agent [{0}] received NotReady on media [{1}] - {2} -> {3}", 
                                    info.AgentId, 
                                    newMedia.ToString(), 
                                    lastValue.ToString(), 
                                    currentValue.ToString()), 
                                MonitoringLevel.Maximum);
                            if (currentValue != lastValue) {
                                // Only a true-to-false change lowers ready counters, passing false
                                // to SetReadyState; a false-to-true change here is logged only.
                                if (currentValue == false) {
                                    // check all aggregated types to update counter if needed
                                    try {
                                        agent.AgtCounterHelper.SetReadyState(this._StatsObject, newMedia, false, this.Supervision_AgentReadyCounterImpacted);
                                    }
                                    catch (Exception e) {
                                        MonitoringLog(
                                            string.Format(
                                                "CheckAgentRealTimeCountersReady {0} -> {1}", 
                                                info.AgentId, e.ToString()), 
                                            MonitoringLevel.Error);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Known agents get a parameter and real-time refresh; a previously unknown agent gets
            // none.
            if (existingAgent == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter | SupervisionRefreshType.Realtime));
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentTeamChange(AgentTeamChange info) {
            // The team list is copied before base changes it; once teams that are kept are taken
            // out of the copy, what remains are the teams the agent left.
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);
            StringCollection existingTeams = new StringCollection();
            if (existingAgent == true) {
                existingTeams.AddRange(m_AgentList[info.AgentId].Parameters.Teams.ToArray());
            }
            base.AgentTeamChange(info);
            AgentDescription agent;
            m_AgentList.TryGetValue(info.AgentId, out agent);
            if (agent != null) {
                // Diffs old against new: a team only in the new list is joined (true), a team in
                // both is removed from the copy. E.g. old {A,B}, new {B,C}: C is set true, B is
                // removed from the copy, A is set false below. For a previously unknown agent the
                // copy is empty, so every team counts as joined.
                foreach (string currentTeam in agent.Parameters.Teams) {
                    if (existingTeams.Contains(currentTeam) == false) {
                        agent.AgtCounterHelper.SetTeamState(this._StatsObject, currentTeam, true, this.Supervision_AgentReadyCounterImpacted);
                    }
                    else {
                        existingTeams.Remove(currentTeam);
                    }
                }
                // Raises no agent notification itself; team, queue and inbound refreshes come only
                // through the counter callback.
                foreach (string currentTeam in existingTeams) {
                    agent.AgtCounterHelper.SetTeamState(this._StatsObject, currentTeam, false, this.Supervision_AgentReadyCounterImpacted);
                }
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentSetPauseCodeId(AgentSetPauseCodeId info) {

            // Check if the agent is already known before updating
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);

            // A pause code change refreshes both parameters and real-time data of the agent.
            base.AgentSetPauseCodeId(info);

            if (existingAgent == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter | SupervisionRefreshType.Realtime));
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentSetWaitingCodeId(AgentSetWaitingCodeId info) {

            // Check if the agent is already known before updating
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);

            // A waiting code change refreshes only real-time data, unlike a pause code change.
            base.AgentSetWaitingCodeId(info);

            if (existingAgent == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentLogout(AgentLogout info) {

            // Check if the agent is already known before updating
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);

            // Whether the agent remains after base decides the notification: still listed means
            // logout only changed its state, gone means it was removed; an agent unknown before
            // the call triggers nothing.
            base.AgentLogout(info);

            if (existingAgent == true) {
                if (m_AgentList.ContainsKey(info.AgentId) == true) {
                    // Notify Supervision upper layers
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter | SupervisionRefreshType.Realtime));
                }
                else {
                    // Notify Supervision upper layers
                    OnSupervisionItemRemoved(new SupervisionEventArgs(info.AgentId, SupervisionDataClass.Agent));
                }
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentProcessing(AgentProcessing info) {

            // Check if the agent is already known
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);

            // Check if the agent is already known before updating
            bool existingContact = m_ContactList.ContainsKey(info.ContactId);
            // Logs how many agents the contact lists before base processes the event, or 0 when
            // the contact is unknown.
            MonitoringLog(
                string.Format(
                    "InboundFlow [{0}] Processing from Agent [{1}] - Current agent reservation = [{2}]", 
                    info.ContactId, 
                    info.AgentId,  
                    m_ContactList.ContainsKey(info.ContactId) == false? 0: m_ContactList[info.ContactId].CurrentAgentList.Count), 
                MonitoringLevel.Maximum);

            // Contact and agent are each refreshed only if they existed before the event, so items
            // that base creates here are not announced.
            base.AgentProcessing(info);

            if (existingContact == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
            if (existingAgent == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentDialing(AgentDialing info) {

            // Logged before any lookup, so the entry appears even for unknown agents.
            MonitoringLog(
                string.Format(
                "Agent [{0}] received Agent Dialing for contact [{1}] requested to Team [{2}]", 
                info.AgentId, 
                info.ContactId, 
                info.TeamId), 
                MonitoringLevel.Maximum);

            // Check if the agent is already known before updating
            bool existingAgent = m_AgentList.ContainsKey(info.AgentId);

            // Check if the agent is already known before updating
            bool existingContact = m_ContactList.ContainsKey(info.ContactId);

            // Base runs first; the Dialing state and contact link below are applied on top of its
            // result.
            base.AgentDialing(info);

            // Update the agent state
            AgentDescription agent;
            if (m_AgentList.TryGetValue(info.AgentId, out agent) == true) {
                // Records the event id, then moves the agent to Dialing keeping its pause and
                // waiting codes; AgentStateChanged is called only when AgentStateChange reports a
                // change.
                agent.CurrentEventId = info.EventId;
                if (agent.AgentStateChange(AgentStates.Dialing, info.UTCDateTime, info.TimezoneOffset, agent.Parameters.CurrentPauseId, agent.CurrentWaitingId) == true) {
                    bool posted = AgentStateChanged(agent);
                }
                // Links the contact to the agent when the contact is known and not yet linked, so
                // the media states recomputed next include it; an unknown contact leaves
                // CurrentContacts unchanged.
                if (agent.CurrentContacts.ContainsKey(info.ContactId) == false) {
                    if (m_ContactList.ContainsKey(info.ContactId) == true) {
                        agent.CurrentContacts.Add(info.ContactId, m_ContactList[info.ContactId]);
                    }
                }
                CheckAgentMediaStates(agent);
            }
            else {
                // An unknown agent is logged with a catalogue message and the method returns
                // without any notification, even for a known contact.
                MonitoringLog(
                    m_MessageList.Message(21200),
                    MonitoringLevel.Minimum);
                return;
            }

            if (existingContact == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
            if (existingAgent == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
        }

        // Document to be derived to supervision event notification
        protected override void AgentUnreachable(AgentUnreachable info) {

            // Check if the agent is already known before updating
            bool existingContact = m_ContactList.ContainsKey(info.ContactId);

            // Only the contact is refreshed; this override does not notify the agent.
            base.AgentUnreachable(info);

            if (existingContact == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
        }

        #endregion

        #region Customer identification 

        // Document to be derived to supervision event notification
        protected override void SetCustomerId(SetCustomerId info) {

            // Check if the agent is already known before updating
            bool existingContact = m_ContactList.ContainsKey(info.ContactId);

            // Customer identity is contact data, so a parameter refresh is requested rather than a
            // real-time one.
            base.SetCustomerId(info);

            if (existingContact == true) {
                // Notify Supervision upper layers
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Parameter));
            }
        }

        #endregion

        #region Process Chat interaction

        /// <summary>
        /// Document to be derived for Supervision, to support notification
        /// </summary>
        protected override void ChatMessage(ChatMessage info) {

            MonitoringLog(
                string.Format(
                    "Chat From [{0}] To [{1}] for Contact [{2}]", 
                    info.Originator,
                    info.Destination,
                    info.ContactId), 
                MonitoringLevel.Maximum);

            // Read receipts return before base, so they change no contact state and raise no
            // notifications.
            if (info.MessageType == MessageEventType.Read) {
                MonitoringLog(
                    string.Format(
                    "Chat Read message from [{0}] To [{1}] for Contact [{2}]", 
                    info.Originator,
                    info.Destination,
                    info.ContactId), 
                MonitoringLevel.Maximum);
                // Do not really need to change the status for the specified contact, as not very relevant
                return;
            }

            MonitoringLog(
                string.Format(
                    "Chat From [{0}] To [{1}] for Contact [{2}]", 
                    info.Originator,
                    info.Destination,
                    info.ContactId), 
                MonitoringLevel.Maximum);

            // Base handles the message before any listener is notified.
            base.ChatMessage(info);

            // The originator and each destination that is a known agent get a History refresh;
            // names that are not agent ids are skipped.
            if (m_AgentList.ContainsKey(info.Originator) == true) {
                // Send to Supervision Event set  -  Requires another event to be notified later
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.Originator, SupervisionDataClass.Agent, SupervisionRefreshType.History));
            }
            // Destination is split on commas and each part is looked up as is, so surrounding
            // spaces make an agent id fail to match.
            string[] destinations = info.Destination.Split(',');
            for (int index = 0; index < destinations.Length; index ++) {
                // Send to Supervision Event set  -  Requires another event to be notified later
                if (m_AgentList.ContainsKey(destinations[index]) == true) {
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(destinations[index], SupervisionDataClass.Agent, SupervisionRefreshType.History));
                }
            }
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact) == true) {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
                // For inbound contacts the activity counters grow per message: one sent and one
                // received per destination, e.g. Destination "a1,a2" adds 1 to ContactMsgSend and
                // 2 to ContactMsgReceived, whoever the originator is.
                if (contact.Parameters.ContactDirection == ContactDirection.Inbound) {
                    Inbound inbound;
                    if (ac.TryGetValue(contact.Parameters.ActivityId, out inbound) == true) {
                        inbound.RealTime.ContactMsgSend++;
                        inbound.RealTime.ContactMsgReceived += destinations.Length;
                        // Send to Supervision Event set  -  Requires another event to be notified later
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(contact.Parameters.ActivityId, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                    }
                }
            }
        }

        #endregion

    }

}
