/*
 * Keeps the statistics server's in-memory supervision lists in step with admin changes to agents,
 * campaigns and teams, and publishes each resulting change. The Process handlers look up an entry
 * by id in m_AgentList, m_CampaignList or m_TeamList, then create, overwrite or remove it, and
 * only after that raise OnSupervisionItemAdded, OnSupervisionItemChanged or
 * OnSupervisionItemRemoved. Agent changes also create or refresh a personnel queue in m_QueueList,
 * stored under the agent's id and linked back to the agent. OnSupervisionItemChanged reads the
 * entry straight from these shared lists, so an entry must be stored before it is raised; an
 * unknown id is caught and logged there.
 */
using System;
using System.Collections.Generic;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Supervision;
using NCS.Server;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Mirrors one agent's admin record into m_AgentList under its Id, using the record passed
        /// as Before. A known agent has its account, names, groups and active flag overwritten and
        /// keeps its display settings; it is reported as a parameter change and stays in the list
        /// even when Active is now false. An unknown agent is added only if active, with display
        /// settings taken from m_Config, and is reported as added. An unknown inactive agent is
        /// ignored.
        /// </summary>
        private void ProcessAgentUpdate(Agent Before)
        {
            MonitoringLog(String.Format(Strings.AgentUpdate, Before.Id), MonitoringLevel.Notification);
            if (m_AgentList.ContainsKey(Before.Id))
            {
                m_AgentList[Before.Id].Parameters.AgentAccount = Before.Account;
                m_AgentList[Before.Id].Parameters.AgentFirstName = Before.FirstName;
                m_AgentList[Before.Id].Parameters.AgentLastName = Before.LastName;
                m_AgentList[Before.Id].Parameters.Group = Before.GroupKey;
                m_AgentList[Before.Id].Parameters.SupGroup = Before.SupGroupKey;
                m_AgentList[Before.Id].Parameters.Active = Before.Active;
                // The personnel queue is refreshed after the names are written because its
                // description is built from the account, first name and last name just stored.
                CreateAgentPersonnelQueue(Before.Id);
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Before.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter));
            }
            else
            {
                if (Before.Active)
                {
                    // The entry must be in m_AgentList before CreateAgentPersonnelQueue runs,
                    // since that method does nothing beyond its base call for an id it cannot find
                    // there.
                    m_AgentList.Add(Before.Id, new AgentDescription(Before.Id));
                    m_AgentList[Before.Id].DisplayPauseState = m_Config.DisplayPauseState;
                    m_AgentList[Before.Id].DisplayWaitingState = m_Config.DisplayWaitingState;
                    m_AgentList[Before.Id].Parameters.AgentId = Before.Id;
                    m_AgentList[Before.Id].Parameters.Active = Before.Active;
                    m_AgentList[Before.Id].Parameters.AgentAccount = Before.Account;
                    m_AgentList[Before.Id].Parameters.AgentFirstName = Before.FirstName;
                    m_AgentList[Before.Id].Parameters.AgentLastName = Before.LastName;
                    m_AgentList[Before.Id].Parameters.Group = Before.GroupKey;
                    m_AgentList[Before.Id].Parameters.SupGroup = Before.SupGroupKey;
                    CreateAgentPersonnelQueue(Before.Id);
                    // Raised last so listeners see the entry with its parameters and personnel
                    // queue already set.
                    OnSupervisionItemAdded(new SupervisionEventArgs(Before.Id, SupervisionDataClass.Agent));
                }
            }
        }

        /// <summary>
        /// Keeps one personnel queue per agent in m_QueueList, stored under the agent's own id, so
        /// the agent and its queue share one key. After the base call, it acts only when the agent
        /// is in m_AgentList and otherwise changes nothing more. An existing queue is updated in
        /// place rather than replaced, so other references to that Queue object see the new
        /// description.
        /// </summary>
        protected override void CreateAgentPersonnelQueue(string agentId)
        {
            base.CreateAgentPersonnelQueue(agentId);
            AgentDescription agent;

            bool found = m_AgentList.TryGetValue(agentId, out agent);

            if (found)
            {
                MonitoringLog(String.Format(Strings.PersonnelQueueCreated, agentId), MonitoringLevel.Notification);
                Queue Queue;
                if (m_QueueList.TryGetValue(agentId, out Queue))
                {
                    // The description comes from Strings.PersonnelQueueDescription with account,
                    // first name and last name in that order, so renaming an agent changes its
                    // queue description on the next agent update.
                    Queue.Description = String.Format(Strings.PersonnelQueueDescription, m_AgentList[agentId].Parameters.AgentAccount, m_AgentList[agentId].Parameters.AgentFirstName, m_AgentList[agentId].Parameters.AgentLastName);
                    // Personnel queues go into SystemGroupKey whatever group the agent belongs to.
                    Queue.GroupKey = SystemGroupKey;
                    Queue.Type = QueueType.Personnel;
                }
                else
                {
                    // The new queue's Id equals the agent id, which is the key both lists use.
                    m_QueueList.Add(agentId, new Queue());
                    m_QueueList[agentId].Id = agentId;
                    m_QueueList[agentId].Description = String.Format(Strings.PersonnelQueueDescription, m_AgentList[agentId].Parameters.AgentAccount, m_AgentList[agentId].Parameters.AgentFirstName, m_AgentList[agentId].Parameters.AgentLastName);
                    m_QueueList[agentId].GroupKey = SystemGroupKey;
                    m_QueueList[agentId].Type = QueueType.Personnel;
                }
                // Both branches end here, so the agent points at the queue object now held in
                // m_QueueList under its id.
                m_AgentList[agentId].PersonnelQueue = m_QueueList[agentId];
            }
        }

        /// <summary>
        /// After the base call, announces the deletion through OnQueueDeleted with a fresh Queue
        /// carrying only the agent id, and unlinks the agent's PersonnelQueue if the agent is still
        /// listed. An agent id that is not in m_AgentList still produces the deletion notice.
        /// </summary>
        protected override void DeleteAgentPersonnelQueue(string agentId)
        {
            base.DeleteAgentPersonnelQueue(agentId);
            // Only Id is set on this Queue, so handlers of OnQueueDeleted get the id and nothing
            // else: no description, group or type.
            ZalriRex.Admin.Queue queue = new ZalriRex.Admin.Queue();
            queue.Id = agentId;
            OnQueueDeleted(queue);
            if (m_AgentList.ContainsKey(agentId))
            {
                m_AgentList[agentId].PersonnelQueue = null;
            }
        }

        /// <summary>
        /// Applies a campaign change using only After; Before is not read. A listed campaign that
        /// is still active has its description, groups and activity id lists rebuilt and is
        /// reported as changed. A listed campaign that is now inactive is removed and reported as
        /// removed. An unlisted campaign is added only when active; an unlisted inactive one is
        /// ignored.
        /// </summary>
        private void ProcessCampaignUpdate(Campaign Before, Campaign After)
        {
            MonitoringLog(String.Format(Strings.CampaignUpdate, After.Id), MonitoringLevel.Notification);
            CampaignDescription campaignEntry;
            // campaigns refers to the same SortedList as m_CampaignList, so every change made
            // through it changes the shared list.
            SortedList<string, CampaignDescription> campaigns = m_CampaignList;
            if (campaigns.TryGetValue(After.Id, out campaignEntry))
            {
                if (After.Active)
                {
                    campaignEntry.Description = After.Description;
                    campaignEntry.Group = After.GroupKey;
                    campaignEntry.SupGroup = After.SupGroupKey;
                    // Inbound and Outbound are cleared before refilling so that activities dropped
                    // from the campaign disappear; without the clear, old ids would remain. For
                    // example, inbound ids I1 and I2 changing to just I2 leave only I2 in the
                    // list.
                    campaignEntry.Inbound.Clear();
                    foreach (var inboundactivitiy in After.InboundActivities)
                    {
                        campaignEntry.Inbound.Add(inboundactivitiy.Id);
                    }
                    campaignEntry.Outbound.Clear();
                    foreach (var outboundactivitiy in After.OutboundActivities)
                    {
                        campaignEntry.Outbound.Add(outboundactivitiy.Id);
                    }
                    // UpdateCampaignName gets the description as the campaign's name, keeping that
                    // name in step with this entry.
                    UpdateCampaignName(After.Id, After.Description);
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(After.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Parameter));
                }
                else
                {
                    // IndexOfKey cannot return -1 here because TryGetValue has just found the key.
                    campaigns.RemoveAt(campaigns.IndexOfKey(After.Id));
                    OnSupervisionItemRemoved(new SupervisionEventArgs(After.Id, SupervisionDataClass.Campaign));
                }
            }
            else
            {
                if (After.Active)
                {
                    // SortedList.Add throws on a key already present, which is why the TryGetValue
                    // check above decides between updating and adding.
                    campaigns.Add(After.Id, new CampaignDescription());
                    campaigns[After.Id].Id = After.Id;
                    campaigns[After.Id].Description = After.Description;
                    campaigns[After.Id].Group = After.GroupKey;
                    campaigns[After.Id].SupGroup = After.SupGroupKey;
                    foreach (var inboundactivitiy in After.InboundActivities)
                    {
                        campaigns[After.Id].Inbound.Add(inboundactivitiy.Id);
                    }
                    foreach (var outboundactivitiy in After.OutboundActivities)
                    {
                        campaigns[After.Id].Outbound.Add(outboundactivitiy.Id);
                    }
                    UpdateCampaignName(After.Id, After.Description);
                    OnSupervisionItemAdded(new SupervisionEventArgs(After.Id, SupervisionDataClass.Campaign));
                }
            }
        }

        /// <summary>
        /// Removes a campaign from m_CampaignList and reports it removed. An id not in the list is
        /// only logged, so deleting the same campaign twice raises the removed event once.
        /// </summary>
        private void ProcessCampaignDelete(Campaign After)
        {
            MonitoringLog(String.Format(Strings.CampaignDelete, After.Id), MonitoringLevel.Notification);
            CampaignDescription campaignEntry;
            SortedList<string, CampaignDescription> campaigns = m_CampaignList;
            if (campaigns.TryGetValue(After.Id, out campaignEntry))
            {
                campaigns.RemoveAt(campaigns.IndexOfKey(After.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(After.Id, SupervisionDataClass.Campaign));
            }
        }

        /// <summary>
        /// Handles a campaign insert like ProcessCampaignUpdate with one difference: an entry
        /// already listed is refreshed and reported as changed whatever its Active flag, instead of
        /// being removed when inactive. Only an unlisted campaign is gated on Active.
        /// </summary>
        private void ProcessCampaignInsert(Campaign After)
        {
            MonitoringLog(String.Format(Strings.CampaignInsert, After.Id), MonitoringLevel.Notification);
            CampaignDescription campaignEntry;
            SortedList<string, CampaignDescription> campaigns = m_CampaignList;
            if (campaigns.TryGetValue(After.Id, out campaignEntry))
            {
                campaignEntry.Description = After.Description;
                campaignEntry.Group = After.GroupKey;
                campaignEntry.SupGroup = After.SupGroupKey;
                campaignEntry.Inbound.Clear();
                foreach (var inboundactivitiy in After.InboundActivities)
                {
                    campaignEntry.Inbound.Add(inboundactivitiy.Id);
                }
                campaignEntry.Outbound.Clear();
                foreach (var outboundactivitiy in After.OutboundActivities)
                {
                    campaignEntry.Outbound.Add(outboundactivitiy.Id);
                }
                UpdateCampaignName(After.Id, After.Description);
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(After.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Parameter));
            }
            else
            {
                if (After.Active)
                {
                    campaigns.Add(After.Id, new CampaignDescription());
                    campaigns[After.Id].Id = After.Id;
                    campaigns[After.Id].Description = After.Description;
                    campaigns[After.Id].Group = After.GroupKey;
                    campaigns[After.Id].SupGroup = After.SupGroupKey;
                    foreach (var inboundactivitiy in After.InboundActivities)
                    {
                        campaigns[After.Id].Inbound.Add(inboundactivitiy.Id);
                    }
                    foreach (var outboundactivitiy in After.OutboundActivities)
                    {
                        campaigns[After.Id].Outbound.Add(outboundactivitiy.Id);
                    }
                    UpdateCampaignName(After.Id, After.Description);
                    OnSupervisionItemAdded(new SupervisionEventArgs(After.Id, SupervisionDataClass.Campaign));
                }
            }
        }

        /// <summary>
        /// Rebuilds a team's queue id and agent id lists from scratch. Queue ids come from each of
        /// the team's cross points, in order; agent ids come from the list aa.GetAgentsInTeam
        /// returns for the team id. Both lists are cleared first, so queues or agents no longer in
        /// the team drop out. The team callers use it for both new and existing teams.
        /// </summary>
        private void ProcessCampaignQueues(TeamDescription teamDescription, Team After)
        {
            teamDescription.Queues.Clear();
            for (int i = 0; i < After.CrossPoints.Count; i++)
            {
                teamDescription.Queues.Add(After.CrossPoints[i].QueueId);
            }

            teamDescription.Agents.Clear();
            List<Agent> agentsinteam = aa.GetAgentsInTeam(After.Id);
            foreach (Agent teamAgent in agentsinteam)
            {
                teamDescription.Agents.Add(teamAgent.Id);
            }
        }

        /// <summary>
        /// Applies a team change from After only; Before is not read. A listed team gets its
        /// description, group, queues and agents refreshed and is reported as changed. An unlisted
        /// team is added and reported as added. Teams have no Active check, so every team that
        /// arrives here ends up in m_TeamList.
        /// </summary>
        private void ProcessTeamUpdate(Team Before, Team After)
        {
            MonitoringLog(String.Format(Strings.TeamUpdate, After.Id), MonitoringLevel.Notification);
            TeamDescription teamDescription;
            SortedList<string, TeamDescription> teams = m_TeamList;
            if (teams.TryGetValue(After.Id, out teamDescription))
            {
                teamDescription.Description = After.Description;
                teamDescription.Group = After.GroupKey;
                ProcessCampaignQueues(teamDescription, After);
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(After.Id, SupervisionDataClass.Team, SupervisionRefreshType.Parameter));
            }
            else
            {
                // The new entry is stored before ProcessCampaignQueues so that method fills the
                // object the list holds, and before the added event so listeners find it.
                teams.Add(After.Id, new TeamDescription());
                teams[After.Id].Id = After.Id;
                teams[After.Id].Description = After.Description;
                teams[After.Id].Group = After.GroupKey;
                ProcessCampaignQueues(teams[After.Id], After);
                OnSupervisionItemAdded(new SupervisionEventArgs(After.Id, SupervisionDataClass.Team));
            }
        }

        /// <summary>
        /// Removes a team from m_TeamList and reports it removed; an unknown id is only logged.
        /// </summary>
        private void ProcessTeamDelete(Team After)
        {
            MonitoringLog(String.Format(Strings.TeamDelete, After.Id), MonitoringLevel.Notification);
            TeamDescription teamDescription;
            SortedList<string, TeamDescription> teams = m_TeamList;
            if (teams.TryGetValue(After.Id, out teamDescription))
            {
                teams.RemoveAt(teams.IndexOfKey(After.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(After.Id, SupervisionDataClass.Team));
            }
        }

        /// <summary>
        /// Same steps as ProcessTeamUpdate, so insert and update of a team give the same result. A
        /// team inserted twice is refreshed and reported as changed rather than added again, which
        /// SortedList.Add would reject with an exception.
        /// </summary>
        private void ProcessTeamInsert(Team After)
        {
            MonitoringLog(String.Format(Strings.TeamInsert, After.Id), MonitoringLevel.Notification);
            TeamDescription teamDescription;
            SortedList<string, TeamDescription> teams = m_TeamList;
            if (teams.TryGetValue(After.Id, out teamDescription))
            {
                teamDescription.Description = After.Description;
                teamDescription.Group = After.GroupKey;
                ProcessCampaignQueues(teamDescription, After);
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(After.Id, SupervisionDataClass.Team, SupervisionRefreshType.Parameter));
            }
            else
            {
                teams.Add(After.Id, new TeamDescription());
                teams[After.Id].Id = After.Id;
                teams[After.Id].Description = After.Description;
                teams[After.Id].Group = After.GroupKey;
                ProcessCampaignQueues(teams[After.Id], After);
                OnSupervisionItemAdded(new SupervisionEventArgs(After.Id, SupervisionDataClass.Team));
            }
        }

        private void ProcessQualificationUpdate(Qualification Before, Qualification After)
        {
        }

        private void ProcessQualificationDelete(Qualification After)
        {
        }

        private void ProcessQualificationInsert(Qualification After)
        {
        }
        #region Supervision Monitoring

        /// <summary>
        /// Publishes a changed supervision item to the supervision clients and the dispatcher
        /// </summary>
        /// <param name="e">event arguments</param>
        public void OnSupervisionItemChanged(SupervisionChangeEventArgs e)
        {
            // Each lookup below indexes a list by e.Identifier directly. An unknown id throws
            // KeyNotFoundException, which the catch turns into a log entry instead of letting it
            // reach the caller.
            try
            {
                // Data classes with no case here are ignored without any log entry.
                switch (e.DataClass)
                {
                    case SupervisionDataClass.Agent:
                        // Supervision clients are notified once per call and before any dispatcher
                        // entry, whichever refresh flags are set.
                        m_Supervision.fireSupervisionItemChanged(m_AgentList[e.Identifier]);
                        // (flags | Parameter) == flags holds exactly when every bit of Parameter
                        // is already set in RefeshType, so several flags can be combined in one
                        // event. For example, RefeshType = Parameter | History yields two
                        // dispatcher entries here, one for parameters and one for history, and
                        // none for status or production.
                        if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            // The identifier is the data class name, a dot and the id, for example
                            // Agent.1234 for agent 1234. All parts published for one item share
                            // this identifier and are told apart by their key.
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            // The parameter part uses the Parameters object's own key and values,
                            // not the agent-level key used for status below.
                            dispatcherArgs.Keys = new string[] { m_AgentList[e.Identifier].Parameters.DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_AgentList[e.Identifier].Parameters.ToDispatcherValueArray() };
                            // Each flag that is set adds one entry, and entries are added in the
                            // order Parameter, Status, History, Production.
                            AddToDispatcherList(dispatcherArgs);
                        }
                        if ((e.RefeshType | SupervisionRefreshType.Status) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            // For agents, the Status part is the agent description itself,
                            // published under its own DispatcherKey.
                            dispatcherArgs.Keys = new string[] { m_AgentList[e.Identifier].DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_AgentList[e.Identifier].ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        if ((e.RefeshType | SupervisionRefreshType.History) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            // History for agents comes from SupervisionHistory. Queues and
                            // activities use their History property instead.
                            dispatcherArgs.Keys = new string[] { m_AgentList[e.Identifier].SupervisionHistory.DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_AgentList[e.Identifier].SupervisionHistory.ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        if ((e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            // Production parts use KeyName and GetDispatcherValues rather than
                            // DispatcherKey and ToDispatcherValueArray.
                            dispatcherArgs.Keys = new string[] { m_AgentList[e.Identifier].Production.KeyName };
                            dispatcherArgs.Values = new object[] { m_AgentList[e.Identifier].Production.GetDispatcherValues() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        break;
                    case SupervisionDataClass.Queue:
                        // Queues publish Parameter, Status and History parts but no Production
                        // part. A Production flag for a queue only triggers the client
                        // notification.
                        m_Supervision.fireSupervisionItemChanged(m_QueueList[e.Identifier]);
                        if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            dispatcherArgs.Keys = new string[] { m_QueueList[e.Identifier].DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_QueueList[e.Identifier].ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        if ((e.RefeshType | SupervisionRefreshType.Status) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            // For queues and activities, the Status part comes from RealTime
                            // rather than from the item itself.
                            dispatcherArgs.Keys = new string[] { m_QueueList[e.Identifier].RealTime.DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_QueueList[e.Identifier].RealTime.ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        if ((e.RefeshType | SupervisionRefreshType.History) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            dispatcherArgs.Keys = new string[] { m_QueueList[e.Identifier].History.DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_QueueList[e.Identifier].History.ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        break;
                    case SupervisionDataClass.Inbound:
                        // Inbound activities publish the same parts as queues and add a Production
                        // part.
                        m_Supervision.fireSupervisionItemChanged(m_InboundList[e.Identifier]);
                        if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            dispatcherArgs.Keys = new string[] { m_InboundList[e.Identifier].DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_InboundList[e.Identifier].ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }

                        if ((e.RefeshType | SupervisionRefreshType.Status) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            dispatcherArgs.Keys = new string[] { m_InboundList[e.Identifier].RealTime.DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_InboundList[e.Identifier].RealTime.ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        if ((e.RefeshType | SupervisionRefreshType.History) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            dispatcherArgs.Keys = new string[] { m_InboundList[e.Identifier].History.DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_InboundList[e.Identifier].History.ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        if ((e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            dispatcherArgs.Keys = new string[] { m_InboundList[e.Identifier].Production.KeyName };
                            dispatcherArgs.Values = new object[] { m_InboundList[e.Identifier].Production.GetDispatcherValues() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        break;
                    case SupervisionDataClass.Outbound:
                        // For Outbound, a null or empty id skips everything, including the client
                        // notification, instead of reaching the catch through a failed lookup.
                        if (!String.IsNullOrEmpty(e.Identifier))
                        {
                            m_Supervision.fireSupervisionItemChanged(m_OutboundList[e.Identifier]);
                            if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                            {
                                DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                                dispatcherArgs.Action = DisptacherAction.Update;
                                dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                                dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                                dispatcherArgs.Keys = new string[] { m_OutboundList[e.Identifier].DispatcherKey };
                                dispatcherArgs.Values = new object[] { m_OutboundList[e.Identifier].ToDispatcherValueArray() };
                                AddToDispatcherList(dispatcherArgs);
                            }

                            if ((e.RefeshType | SupervisionRefreshType.Status) == e.RefeshType)
                            {
                                DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                                dispatcherArgs.Action = DisptacherAction.Update;
                                dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                                dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                                dispatcherArgs.Keys = new string[] { m_OutboundList[e.Identifier].RealTime.DispatcherKey };
                                dispatcherArgs.Values = new object[] { m_OutboundList[e.Identifier].RealTime.ToDispatcherValueArray() };
                                AddToDispatcherList(dispatcherArgs);
                            }
                            if ((e.RefeshType | SupervisionRefreshType.History) == e.RefeshType)
                            {
                                DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                                dispatcherArgs.Action = DisptacherAction.Update;
                                dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                                dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                                dispatcherArgs.Keys = new string[] { m_OutboundList[e.Identifier].History.DispatcherKey };
                                dispatcherArgs.Values = new object[] { m_OutboundList[e.Identifier].History.ToDispatcherValueArray() };
                                AddToDispatcherList(dispatcherArgs);
                            }
                            if ((e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                            {
                                DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                                dispatcherArgs.Action = DisptacherAction.Update;
                                dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                                dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                                dispatcherArgs.Keys = new string[] { m_OutboundList[e.Identifier].Production.KeyName };
                                dispatcherArgs.Values = new object[] { m_OutboundList[e.Identifier].Production.GetDispatcherValues() };
                                AddToDispatcherList(dispatcherArgs);
                            }
                        }
                        break;
                    case SupervisionDataClass.Team:
                        // Teams publish only their Parameter part. Other flags on a team event
                        // only notify clients.
                        m_Supervision.fireSupervisionItemChanged(m_TeamList[e.Identifier]);
                        if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                        {
                            DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                            dispatcherArgs.Action = DisptacherAction.Update;
                            dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                            dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                            dispatcherArgs.Keys = new string[] { m_TeamList[e.Identifier].DispatcherKey };
                            dispatcherArgs.Values = new object[] { m_TeamList[e.Identifier].ToDispatcherValueArray() };
                            AddToDispatcherList(dispatcherArgs);
                        }
                        break;
                    case SupervisionDataClass.Campaign:
                        // As for Outbound, a null or empty campaign id is skipped without any
                        // notification or log entry.
                        if (!String.IsNullOrEmpty(e.Identifier))
                        {
                            m_Supervision.fireSupervisionItemChanged(m_CampaignList[e.Identifier]);
                            // The campaign's main entry goes out for either Parameter or
                            // Production. A Production-only event therefore sends two entries, the
                            // main entry and then the production entry. With Parameter |
                            // Production the main entry is still sent only once.
                            if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType || (e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                            {
                                DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                                dispatcherArgs.Action = DisptacherAction.Update;
                                dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                                dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                                dispatcherArgs.Keys = new string[] { m_CampaignList[e.Identifier].DispatcherKey };
                                dispatcherArgs.Values = new object[] { m_CampaignList[e.Identifier].ToDispatcherValueArray() };
                                AddToDispatcherList(dispatcherArgs);
                            }
                            if ((e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                            {
                                DispatcherPublisherArg dispatcherArgs = new DispatcherPublisherArg();
                                dispatcherArgs.Action = DisptacherAction.Update;
                                dispatcherArgs.Identifier = e.DataClass.ToString() + "." + e.Identifier;
                                dispatcherArgs.DispatcherItemTypes = DispatcherItemTypes.Json;
                                dispatcherArgs.Keys = new string[] { m_CampaignList[e.Identifier].Production.KeyName };
                                dispatcherArgs.Values = new object[] { m_CampaignList[e.Identifier].Production.GetDispatcherValues() };
                                AddToDispatcherList(dispatcherArgs);
                            }
                        }
                        break;
                }
            }
            catch (Exception x)
            {
                // Logs the identifier first, then the full exception text. Any exception inside
                // the switch, not only a missing key, ends processing of this event. Dispatcher
                // entries already added before it stay in the list.
                MonitoringLog(String.Format(Strings.InvalidIdentifier, e.Identifier), MonitoringLevel.Error);
                MonitoringLog(x.ToString(), MonitoringLevel.Error);
            }
        }

        #endregion

    }
}
