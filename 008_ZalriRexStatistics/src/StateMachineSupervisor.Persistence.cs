/*
 * Supervision statistics for agents, contacts, queues and campaigns are reset, republished and
 * persisted here. Timed dispatch drains the pending publisher items under a lock and re-queues
 * them with a per-item delay. Restore and dispatch-all requests walk the in-memory collections and
 * raise one OnSupervisionItemChanged event per matching item. Persistence maps file paths to
 * collections through a fixed six-file sequence, accepts only agent and contact dictionaries back
 * by runtime type name, and rotates the current save file into a backup name.
 */
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Supervision;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Finds the earliest StartDateTime among contacts currently in the given queue and returns
        /// it as ticks, so a smaller result means a longer wait. If no contact is in that queue,
        /// the result stays at DateTime.MaxValue.Ticks, which callers must treat as "no waiting
        /// contact".
        /// </summary>
        private long GetLongestQueueWaitTime(string QueueID)
        {
            DateTime lastDateTime = DateTime.MaxValue;

            foreach (ContactDescription contact in m_ContactList.Values)
            {
                if (contact.CurrentQueueList.ContainsKey(QueueID))
                {
                    // Strict less-than keeps the first earliest time found when two contacts share
                    // the same start.
                    if (contact.CurrentQueueList[QueueID].StartDateTime < lastDateTime)
                        lastDateTime = contact.CurrentQueueList[QueueID].StartDateTime;
                }
            }

            return lastDateTime.Ticks;
        }

        /// <summary>
        /// Like the queue version, but it scans every queue entry of each contact whose ActivityId
        /// matches, so one contact in several queues adds several candidate start times. With no
        /// matching contact the result is DateTime.MaxValue.Ticks.
        /// </summary>
        private long GetLongestCampaignWaitTime(string ActID)
        {
            DateTime lastDateTime = DateTime.MaxValue;

            foreach (ContactDescription contact in m_ContactList.Values)
            {
                if (contact.Parameters.ActivityId.Equals(ActID))
                {
                    foreach (ContactQueueInformation Qinfo in contact.CurrentQueueList.Values)
                    {
                        if (Qinfo.StartDateTime < lastDateTime)
                            lastDateTime = Qinfo.StartDateTime;
                    }
                }
            }

            return lastDateTime.Ticks;
        }

        /// <summary>
        /// Writes msg to the monitoring log only when it differs from the last message stored under
        /// key, so repeated identical status lines are suppressed. For example, two calls with the
        /// same key and text log once, and a third call with new text logs again and replaces the
        /// stored text.
        /// </summary>
        protected void LogDiffMsg(string key, string msg)
        {
            if (mLogchk.ContainsKey(key))
            {
                if (mLogchk[key] != msg)
                {
                    MonitoringLog(msg, MonitoringLevel.Information);
                    mLogchk[key] = msg;
                }
            }
            else
            {
                MonitoringLog(msg, MonitoringLevel.Information);
                mLogchk.Add(key, msg);
            }
        }

        /// <summary>
        /// The base dispatch runs first, then pending publisher items are moved out of ah and
        /// queued with a shared delay, and one SupGroup update item is queued last.
        /// </summary>
        protected override void StateMachineDispatchSupValues()
        {
            base.StateMachineDispatchSupValues();
            List<DispatcherPublisherArg> mDispatcherCopy = null;
            // Copying and clearing inside the same lock means an item added by another thread
            // lands either in this batch or in the next one, never in both and never lost between
            // the copy and the clear.
            lock(ah)
            {
                mDispatcherCopy = new List<DispatcherPublisherArg>(ah.Values);
                ah.Clear();
            }

            // Calculate Sleep time based on dispatching item
            int itemCount = mDispatcherCopy.Count == 0 ? 0 : 2500 / mDispatcherCopy.Count;
            // The unclamped value is kept only for the log line, so the log shows both the
            // computed and the applied delay.
            int itemCountTrue = itemCount;

            // Clamp to 10..100. With 50 items, 2500 / 50 = 50 and the total is 2500. With 500
            // items, 5 is raised to 10, for 5000 in total. With 10 items, 250 is lowered to 100,
            // for 1000. With 0 items the delay becomes 10, but no item uses it.
            if (itemCount < 10)
                itemCount = 10;

            if (itemCount > 100)
                itemCount = 100;

            // Set delay timing. Consolidate time to 2.5 sec
            foreach (DispatcherPublisherArg state in mDispatcherCopy)
            {
                state.ItemDelay = itemCount;
                _DispatcherPublisher.AddToQueue(state);
            }

            // Fixed key, so this line is logged only when the item count, the delays or the queue
            // length change.
            LogDiffMsg("Supervision-DispatchingItems", string.Format("Add Supervision Item from {0} with {1} item delay. Calculated {2}. Dispatching Queue is {3}", mDispatcherCopy.Count, itemCount, itemCountTrue, _DispatcherPublisher.GetQueueCount()));

            // Dispatch new update
            bool sent = _DispatcherPublisher.AddToQueue(new DispatcherPublisherArg("rDispatcherSup", DispatcherItemTypes.SupGroup, DisptacherAction.Update));
        }

        /// <summary>
        /// A non-empty Target resets only the entries whose id equals it, in every collection, so
        /// one id present in several collections is reset in each of them. An empty or null Target
        /// resets everything. Each reset replaces the history and/or production objects with fresh
        /// ones and then raises a change event naming what was reset.
        /// </summary>
        internal override void OnRestoreRequest(ZalriRex.Data.StateMachineReset item)
        {
            if (!string.IsNullOrEmpty(item.Target))
            {
                //restore Agent
                foreach (AgentDescription ad in m_AgentList.Values.Where(p => p.Parameters.AgentId.Equals(item.Target)))
                {
                    ad.SupervisionHistory = new AgentSupervisionHistory();
                    ad.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(ad.Parameters.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }

                //restore Inbound
                foreach (Inbound id in ac.Values.Where(p => p.Id.Equals(item.Target)))
                {
                    id.History = new InboundHistory();
                    id.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(id.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }

                //restore Outbound
                foreach (Outbound od in ae.Values.Where(p => p.Id.Equals(item.Target)))
                {
                    od.History = new OutboundHistory();
                    od.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(od.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }

                //restore Queue
                foreach (Queue qd in ad.Values.Where(p => p.Id.Equals(item.Target)))
                {
                    qd.History = new QueueHistory();
                    
                    // Queues of any type get a fresh history, but only ACD queues raise a change
                    // event, which matches the dispatch-all path where only ACD queues are sent to
                    // the supervisor.
                    if (qd.Type == QueueType.ACD)
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(qd.Id, SupervisionDataClass.Queue, SupervisionRefreshType.History));
                }

                //restore Team
                foreach (TeamDescription td in af.Values.Where(p => p.Id.Equals(item.Target)))
                {
                    // Teams and campaigns have only production reset, so their events carry
                    // Production alone.
                    td.Production = new Production();
                    
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(td.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                }

                //restore Campaign
                foreach (CampaignDescription cd in ag.Values.Where(p => p.Id.Equals(item.Target)))
                {
                    cd.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(cd.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Production));
                }
            }
            else
            {
                // The full reset is logged once, and the per-item events below carry the actual
                // data.
                MonitoringLog($"Reset Supervision Data Source", MonitoringLevel.Information);

                //restore Agent
                foreach (AgentDescription ad in m_AgentList.Values)
                {
                    ad.SupervisionHistory = new AgentSupervisionHistory();
                    ad.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(ad.Parameters.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }

                //restore Inbound
                foreach (Inbound id in ac.Values)
                {
                    id.History = new InboundHistory();
                    id.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(id.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }

                //restore Outbound
                foreach (Outbound od in ae.Values)
                {
                    od.History = new OutboundHistory();
                    od.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(od.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }

                //restore Queue
                foreach (Queue qd in ad.Values)
                {
                    qd.History = new QueueHistory();

                    if (qd.Type == QueueType.ACD)
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(qd.Id, SupervisionDataClass.Queue, SupervisionRefreshType.History));
                }

                //restore Team
                foreach (TeamDescription td in af.Values)
                {
                    td.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(td.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                }

                //restore Campaign
                foreach (CampaignDescription cd in ag.Values)
                {
                    cd.Production = new Production();

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(cd.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Production));
                }
            }
        }

        /// <summary>
        /// Converts the requested dispatcher refresh flags into supervision refresh flags, then
        /// raises one change event per selected item class. The count of raised events is logged at
        /// the end.
        /// </summary>
        internal override void OnDispatchAllRequest(StateMachineSendDispatcher item)
        {
            base.OnDispatchAllRequest(item);
            int itemCount = 0;
            SupervisionRefreshType type = SupervisionRefreshType.None;

            // (x | F) == x holds exactly when every bit of F is already set in x, so each block
            // tests whether that refresh flag was requested. Since type starts at None, the first
            // matching block assigns the flag and later ones OR theirs in.
            if ((item.Type | DispatcherRefreshType.History) == item.Type)
            {
                if (type == SupervisionRefreshType.None)
                    type = SupervisionRefreshType.History;
                else
                    type = type | SupervisionRefreshType.History;
            }

            if ((item.Type | DispatcherRefreshType.Parameter) == item.Type)
            {
                if (type == SupervisionRefreshType.None)
                    type = SupervisionRefreshType.Parameter;
                else
                    type = type | SupervisionRefreshType.Parameter;
            }

            if ((item.Type | DispatcherRefreshType.Production) == item.Type)
            {
                if (type == SupervisionRefreshType.Production)
                    type = SupervisionRefreshType.Production;
                else
                    type = type | SupervisionRefreshType.Production;
            }

            if ((item.Type | DispatcherRefreshType.RealTime) == item.Type)
            {
                if (type == SupervisionRefreshType.None)
                    type = SupervisionRefreshType.Realtime;
                else
                    type = type | SupervisionRefreshType.Realtime;
            }

            // Item classes use the same flag test, so a request can select agents, inbounds,
            // outbounds, queues and campaigns together. Teams are not dispatched here.
            if ((item.Item | DispatcherItemTypes.Agent) == item.Item)
            {
                foreach (AgentDescription ad in m_AgentList.Values)
                {
                    //if selected refresh type is update and is not idle
                    if (item.Type == DispatcherRefreshType.Production)
                    {
                        // Agents in NotReady, FatalError or NotAvailable are skipped. Any other
                        // state raises the event and is counted.
                        if (ad.AgentStateList.Current.Value != AgentStates.NotReady)
                        {
                            if (ad.AgentStateList.Current.Value != AgentStates.FatalError)
                            {
                                if (ad.AgentStateList.Current.Value != AgentStates.NotAvailable)
                                {
                                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(ad.Parameters.AgentId, SupervisionDataClass.Agent, type));
                                    itemCount += 1;
                                }
                            }
                        }
                    }
                    else
                    {
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(ad.Parameters.AgentId, SupervisionDataClass.Agent, type));
                        itemCount += 1;
                    }
                }
            }

            if ((item.Item | DispatcherItemTypes.Inbound) == item.Item)
            {
                foreach (Inbound id in ac.Values)
                {
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(id.Id, SupervisionDataClass.Inbound, type));
                    itemCount += 1;
                }
            }

            if ((item.Item | DispatcherItemTypes.OutboundCampaign) == item.Item)
            {
                foreach (Outbound od in ae.Values)
                {
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(od.Id, SupervisionDataClass.Outbound, type));
                    itemCount += 1;
                }
            }

            if( (item.Item | DispatcherItemTypes.Queue) == item.Item)
            {
                foreach(Queue qd in ad.Values)
                {
                    //only acd queue are committed to supervisor.
                    if (qd.Type == QueueType.ACD)
                    {
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(qd.Id, SupervisionDataClass.Queue, type));
                        itemCount += 1;
                    }
                }
            }

            if( (item.Item | DispatcherItemTypes.Campaign) == item.Item)
            {
                foreach(CampaignDescription cd in ag.Values)
                {
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(cd.Id, SupervisionDataClass.Campaign, type));
                    itemCount += 1;
                }
            }

            MonitoringLog($"Restore Supervisor Data with {itemCount.ToString()} items", MonitoringLevel.Information);
        }

        /// <summary>
        /// Six paths in a fixed order, each built from File_Path plus a backslash and a file name.
        /// The same six file names are the cases GetStateMachineObject resolves.
        /// </summary>
        internal override string[] OnGetStateMachineSequence()
        {
            return new string[6] { m_Config.File_Path + @"\m_AgentList.xml", 
                                m_Config.File_Path + @"\m_ContactList.xml",
                                m_Config.File_Path + @"\mTeamList.xml",
                                m_Config.File_Path + @"\mQueueList.xml",
                                m_Config.File_Path + @"\mInboundList.xml",
                                m_Config.File_Path + @"\mOutboundList.xml"
                                };
        }

        /// <summary>
        /// Deliberately does nothing, so progress for this supervisor is not saved through this
        /// call.
        /// </summary>
        public override void SaveCurrentProgress(object value)
        {
            return;
        }

        /// <summary>
        /// Only the last backslash-separated segment is matched, so the directory part of the path
        /// is ignored. For example, "C:\data\mQueueList.xml" yields "mQueueList.xml" and returns
        /// ad.
        /// </summary>
        internal override object GetStateMachineObject(string path)
        {
            string[] Files = path.Split('\\');

            switch (Files[Files.GetUpperBound(0)])
            {
                case "m_AgentList.xml":
                    return m_AgentList;
                    
                case "m_ContactList.xml":
                    return m_ContactList;

                case "mTeamList.xml":
                    return af;

                case "mOutboundList.xml":
                    return ae;

                case "mInboundList.xml":
                    return ac;

                case "mQueueList.xml":
                    return ad;
            }

            // A name outside the six known files is logged and yields null, so callers must handle
            // a null result.
            MonitoringLog($"[GetStateMachineObject] Unable to Find Path {path}",MonitoringLevel.Information);
            return null;
        }

        /// <summary>
        /// The match is on the full runtime type name of the generic Dictionary, so only the agent
        /// and contact dictionaries with string keys are accepted. The other collections returned
        /// by GetStateMachineObject are not restored here and fall to the default branch.
        /// </summary>
        internal override void SetStateMachineObject(object value)
        {
            switch (value.GetType().ToString())
            {
                case "System.Collections.Generic.Dictionary`2[System.String,ZalriRex.Statistics.AgentDescription]":
                    m_AgentList = (Dictionary<string, AgentDescription>)value;
                    break;

                case "System.Collections.Generic.Dictionary`2[System.String,ZalriRex.Statistics.ContactDescription]":
                    m_ContactList = (Dictionary<string, ContactDescription>)value;
                    break;

                default:
                    // Unrecognised types are logged as Critical and dropped, and the current
                    // collections stay unchanged.
                    MonitoringLog($"[SetStateMachineObject] Invalid Type {value.GetType().ToString()}",MonitoringLevel.Critical);
                    break;
            }
        }

        /// <summary>
        /// Nothing happens when saving is disabled in the configuration. Otherwise the base save
        /// runs first, and then the file at the normal path is rotated into the backup path.
        /// </summary>
        public override void SaveStateMachine(long lastEventId)
        {
            if (!m_Config.SaveStateMachine)
                return;

            base.SaveStateMachine(lastEventId);

            try
            {
                string path = m_Config.File_Path + ak + aj + "" + m_Config.File_Extention;
                // The backup name differs from the normal name only by File_ExtentionBackup, which
                // is inserted before File_Extention.
                string pathdump = m_Config.File_Path + ak + aj + m_Config.File_ExtentionBackup + "" + m_Config.File_Extention;

                // The old backup is deleted first because File.Move fails when the destination
                // already exists. After this step at most one backup is kept.
                if (File.Exists(pathdump))
                    File.Delete(pathdump);

                // When no current file exists, nothing is moved and any existing backup has
                // already been deleted.
                if (File.Exists(path))
                    File.Move(path, pathdump);
            }
            catch (Exception er)
            {
                // Failures are logged as Critical together with the exception text and are not
                // rethrown, so the save call always returns normally.
                MonitoringLog($"Add Supervisor Logging Setting for {aj}, Overwrite", MonitoringLevel.Critical);
                MonitoringLog(er.ToString(), MonitoringLevel.Critical);
            }
        }

        /// <summary>
        /// Always returns 0, so no last processed event id is reported from this class.
        /// </summary>
        internal override long GetLastEventId()
        {
            return 0;
        }
    }
}
