/*
 * Overrides the base StateMachine's contact event handlers so that the supervisor raises
 * supervision notifications and keeps real-time counters around each base call. Most handlers
 * check m_ContactList, and sometimes m_AgentList, before calling the base handler, then raise
 * change notifications based on those checks. Enqueue, Dequeue and QueuePositionChanged adjust
 * Waiting, ActiveContacts, OldestEnqueue and high-water marks on entries in ac, ae and ad, and
 * create a Queue entry on a first Enqueue. ContactDisconnected, VoiceDisconnected and
 * ContactTerminated share one retirement sequence: when ContactKeepHistory is set, add the
 * description to ab, then remove the contact from m_ContactList, then announce the removal and the
 * history entry.
 */
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Database;
using ZalriRex.Supervision;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriRex.Statistics
{
    /// <summary>
    /// Supervisor instance of the StateMachine
    /// </summary>
    public partial class StateMachineSupervisor : StateMachine
    {

        #region Custom Processing

        /// <summary>
        /// Processes ContactDisconnected Events.
        /// </summary>
        /// <param name="info">ContactDisconnected event object.</param>
        protected override void ContactDisconnected(ContactDisconnected info)
        {
            // Taken before any state change, so both the early return and the later notification
            // depend on whether the contact was tracked when the event arrived.
            bool flag1 = this.m_ContactList.ContainsKey(info.ContactId);
            
            // A repeated ContactDisconnected for a contact already marked disconnected skips the
            // base handler and all notifications. It only calls ContactFinished with the event's
            // UTC time and timezone offset.
            if (flag1 && this.m_ContactList[info.ContactId].IsDisconnected)
            {
                ContactDescription value1;
                if (m_ContactList.TryGetValue(info.ContactId, out value1))
                    ContactFinished(value1, info.UTCDateTime, info.TimezoneOffset);

                return;
            }

            // Reached only for the first disconnect of a tracked contact, or for a contact that is
            // not in m_ContactList.
            base.ContactDisconnected(info);

            // An untracked contact stops here, with no notification and no removal check.
            if (flag1)
            {
                // Realtime and Parameter are set together in one notification, unlike the
                // Realtime-only notifications in the other handlers of this file.
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime | SupervisionRefreshType.Parameter));
            }
            else
            {
                return;
            }

            ContactDescription value2;
            // The lookup is repeated after base.ContactDisconnected. If the contact is no longer
            // present, the else branch logs message 21000 at Debug.
            if (m_ContactList.TryGetValue(info.ContactId, out value2))
            {
                MonitoringLog(String.Format("ContactDisconnected. Contact {0}, remaining agents {1}", info.ContactId, value2.CurrentAgentList.Count), MonitoringLevel.Information);
                // The contact is retired only when ContactWorkingAgentCount returns zero.
                // Otherwise it stays listed, and a later VoiceDisconnected that finds zero working
                // agents and IsDisconnected set performs the removal instead.
                if (ContactWorkingAgentCount(value2) == 0)
                {
                    MonitoringLog(String.Format("Zero Agents left"), MonitoringLevel.Information);
                    // If ab already holds this contact id, only message 21007 is logged, and the
                    // contact remains in m_ContactList.
                    if (ab.TryGetValue(info.ContactId, out ContactDescription cd))
                    {
                        MonitoringLog(String.Format(m_MessageList.Message(21007), info.ContactId), MonitoringLevel.Debug);
                    }
                    else
                    {
                        // The ContactDescription is added to ab before it leaves m_ContactList, so
                        // it is already in ab when the ContactHistory item is announced below.
                        if (m_Config.ContactKeepHistory == true)
                        {
                            ab.Add(info.ContactId, value2);
                        }

                        m_ContactList.Remove(info.ContactId);

                        {
                            // The Contact removal is announced first. The ContactHistory addition
                            // follows only when history is kept, matching whether ab received the
                            // entry.
                            OnSupervisionItemRemoved(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));

                            if (m_Config.ContactKeepHistory == true)
                            {
                                OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.ContactHistory));
                            }
                        }
                    }
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Debug);
            }
        }

        /// <summary>
        /// Processes ContactHeld Events.
        /// </summary>
        /// <param name="info">ContactHeld event object.</param>
        protected override void ContactHeld(ContactHeld info)
        {
            // Logged before any lookup, so held events for untracked contacts are still recorded.
            MonitoringLog(String.Format("ContactHeld. Contact {0}, ContactHeldReason {1}", info.ContactId, info.ContactHeldReason.ToString()), MonitoringLevel.Information);

            // Recorded before base.ContactHeld. The Realtime notification is raised only for a
            // contact tracked when the event arrived, and a held contact is never removed here.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            base.ContactHeld(info);

            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Processes ContactPreview Events.
        /// </summary>
        /// <param name="info">ContactPreview event object.</param>
        protected override void ContactPreview(ContactPreview info)
        {
            MonitoringLog(String.Format("ContactPreview. Contact {0}, agentId {1}", info.ContactId, info.AgentId), MonitoringLevel.Information);

            // The contact and the agent are both checked before the base call.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);
            // Each gets its own Realtime notification below only if it was already tracked, so a
            // preview can notify the contact, the agent, both or neither.
            bool flag3 = this.m_AgentList.ContainsKey(info.AgentId);

            base.ContactPreview(info);

            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
            if (flag3)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Processes ContactTopic Events.
        /// </summary>
        /// <param name="info">ContactTopic event object.</param>
        protected override void ContactTopic(ContactTopic info)
        {
            // Same pattern as ContactHeld: the membership test comes before the base call, and a
            // Realtime notification follows only for a contact that was already tracked.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            base.ContactTopic(info);

            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Processes VoiceDisconnected Events.
        /// </summary>
        /// <param name="info">VoiceDisconnected event object.</param>
        protected override void VoiceDisconnected(VoiceDisconnected info)
        {
            // Events without a real agent, meaning null or the literal "None", are only logged.
            // The base handler is not called and nothing is notified.
            if (info.AgentId == "None" || info.AgentId == null)
            {
                MonitoringLog(String.Format("VoiceDisconnected, AgentId {0}, ContactId {1}", info.AgentId, info.ContactId), MonitoringLevel.Information);
                return;
            }

            // Captured before the filters below, which can return early without reaching the
            // notifications.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);
            bool flag3 = this.m_AgentList.ContainsKey(info.AgentId);
            
            ContactDescription value1;
            // For a tracked contact, the event is applied only when the agent is in that contact's
            // CurrentAgentList. For an untracked contact, these filters are skipped and the base
            // handler still runs.
            if (m_ContactList.TryGetValue(info.ContactId, out value1))
            {
                if (value1.CurrentAgentList.TryGetValue(info.AgentId, out ContactAgentActionList caal))
                {
                    // An agent whose current action is ReadyNoAnswer or ReadyVoiceMail keeps its
                    // state. The disconnect is logged and ignored.
                    if (caal.Current.Value == AgentContactAction.ReadyNoAnswer || caal.Current.Value == AgentContactAction.ReadyVoiceMail)
                    {
                        MonitoringLog(String.Format("VoiceDisconnected. Agent {0} with state ReadyVoiceMail/NoAnswer in AgentList for Contact {1} - action ignored", info.AgentId, info.ContactId), MonitoringLevel.Information);
                        return;
                    }
                }
                else
                {
                    MonitoringLog(String.Format("VoiceDisconnected: Agent {0} NOT in AgentList for Contact {1} - action ignored", info.AgentId, info.ContactId), MonitoringLevel.Information);
                    return;
                }

            }

            // Reached only after the agent filters have passed, or when the contact is untracked.
            base.VoiceDisconnected(info);

            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
            if (flag3)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }

            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cd1))
            {
                MonitoringLog(String.Format("VoiceDisconnected. Contact {0}, remaining agents {1}, InDisconnectedList {2}", info.ContactId, cd1.CurrentAgentList.Count, cd1.IsDisconnected), MonitoringLevel.Information);
                // Unlike ContactDisconnected, removal here requires both zero working agents and
                // IsDisconnected. A contact whose last agent hangs up before the contact
                // disconnects stays listed until ContactDisconnected runs its own zero-agent
                // check.
                if (ContactWorkingAgentCount(cd1) == 0 && cd1.IsDisconnected)
                {
                    MonitoringLog(String.Format("Zero Agents left"), MonitoringLevel.Information);
                    // A contact id already in ab is only logged with message 21007 and is left in
                    // m_ContactList.
                    if (ab.TryGetValue(info.ContactId, out ContactDescription cd))
                    {
                        MonitoringLog(String.Format(m_MessageList.Message(21007), info.ContactId), MonitoringLevel.Debug);
                    }
                    else
                    {
                        // The history copy is added before removal, so ab holds the description
                        // when the ContactHistory item is announced.
                        if (m_Config.ContactKeepHistory == true)
                        {
                            ab.Add(info.ContactId, cd1);
                        }

                        bool value2 = m_ContactList.Remove(info.ContactId);

                        {
                            // The announcement order is the same as in ContactDisconnected: the
                            // Contact removal first, then the ContactHistory addition if history
                            // is kept.
                            OnSupervisionItemRemoved(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));

                            if (m_Config.ContactKeepHistory == true)
                            {
                                OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.ContactHistory));
                            }
                        }
                    }
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Debug);
            }
        }

        /// <summary>
        /// Processes ContactTerminated Events.
        /// </summary>
        /// <param name="info">ContactTerminated event object.</param>
        protected override void ContactTerminated(ContactTerminated info)
        {
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);
            bool flag2 = this.m_AgentList.ContainsKey(info.AgentId); 
            // isPending only records whether the agent was on the contact before the base call. It
            // is used solely in the log message after the notifications.
            bool isPending = false;
            MonitoringLog(String.Format("ContactTerminated. AgentId {0}, ContactId {1}", info.AgentId, info.ContactId), MonitoringLevel.Information);
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cd))
            {
                // The agent's current action is logged before base.ContactTerminated, so the log
                // shows the state the event arrived in.
                if (cd.CurrentAgentList.TryGetValue(info.AgentId, out ContactAgentActionList caal))
                {
                    MonitoringLog(String.Format("ContactTerminated. Agent {0}, State {1}, ContactId {2}", info.AgentId, caal.Current.Value.ToString(), info.ContactId), MonitoringLevel.Information);
                    isPending = true;
                }
                else
                {
                    MonitoringLog(String.Format("ContactTerminated: Agent {0} NOT in AgentList for Contact {1} - isPending set to false.", info.AgentId, info.ContactId), MonitoringLevel.Debug);
                    isPending = false;
                }
            }
            // The base handler runs for every termination, whether or not the contact or agent is
            // tracked.
            base.ContactTerminated(info);

            // Both flags were taken before the base call, so the returns below depend on
            // membership when the event arrived.
            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
            else
            { return; } // The contact has already been terminated. Don't publish the termination event more than once.

            // An agent that is not tracked in m_AgentList also ends the method. This happens after
            // the contact notification but before the removal check.
            if (flag2)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            else
            { return; } // The contact has already been terminated. Don't publish the termination event more than once.

            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cd1))
            {
                MonitoringLog(String.Format("ContactTerminated. Contact {0}, ContactState {1}, AgentIsPending {2}", info.ContactId, cd1.ContactStateList.Current.Value.ToString(), isPending.ToString()), MonitoringLevel.Information);
                // Retirement on termination depends on the contact state being Inactive after the
                // base handler, not on the agent count. Any other state leaves the contact listed
                // and only writes a log line.
                if (cd1.ContactStateList.Current.Value == ContactState.Inactive)
                {
                    // A contact id already in ab is only logged with message 21007, and the
                    // contact stays in m_ContactList.
                    if (ab.TryGetValue(info.ContactId, out ContactDescription history))
                    {
                        MonitoringLog(String.Format(m_MessageList.Message(21007), info.ContactId), MonitoringLevel.Debug);
                    }
                    else
                    {
                        MonitoringLog(String.Format("ContactTerminated. Contact {0} remove handling", info.ContactId), MonitoringLevel.Information);
                        // The description goes into ab before removal, so the ContactHistory
                        // announcement below refers to an entry that exists.
                        if (m_Config.ContactKeepHistory == true)
                        {
                            ab.Add(info.ContactId, cd1);
                        }

                        bool value1 = m_ContactList.Remove(info.ContactId);

                        {
                            // The Contact removal is raised first, then the ContactHistory
                            // addition when history is kept.
                            OnSupervisionItemRemoved(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));

                            if (m_Config.ContactKeepHistory == true)
                            {
                                OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.ContactHistory));
                            }
                        }
                    }
                }
                else
                {
                    MonitoringLog(String.Format("ContactTerminated. ZeroAgents - Terminating Monitoring for Contact {0}, remaining agents {1}", info.ContactId, cd1.CurrentAgentList.Count), MonitoringLevel.Information);
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Debug);
            }
        }

        /// <summary>
        /// Processes Dequeue Events.
        /// </summary>
        /// <param name="info">Dequeue event object.</param>
        protected override void Dequeue(Dequeue info)
        {
            MonitoringLog(String.Format("Dequeue. Contact {0}, Queue {1}", info.ContactId, info.QueueId), MonitoringLevel.Information);
            // The direction comes from the event itself, not from the contact description. The
            // counters change before base.Dequeue, and this handler raises no supervision
            // notifications.
            switch (info.Direction)
            {
                case ContactDirection.Unknown:
                    {
                        MonitoringLog(m_MessageList.Message(21003), MonitoringLevel.Debug);
                        break;
                    }
                case ContactDirection.Inbound:
                    {
                        // Inbound activities shift both Waiting and ActiveContacts by Adjustment,
                        // e.g. an Adjustment of -1 turns Waiting 5 into 4 and ActiveContacts 7
                        // into 6. An id missing from ac is skipped.
                        if (ac.TryGetValue(info.ActivityId, out Inbound ia))
                        {
                            ia.RealTime.Waiting += info.Adjustment;
                            ia.RealTime.ActiveContacts += info.Adjustment;
                        }
                        break;
                    }
                case ContactDirection.Outbound:
                    {
                        // Outbound activities only track Waiting. A null ActivityId is never
                        // looked up in ae.
                        if (info.ActivityId != null)
                        {
                            if (ae.TryGetValue(info.ActivityId, out Outbound oa))
                            {
                                oa.RealTime.Waiting += info.Adjustment;
                            }
                        }
                        break;
                    }
            }
            base.Dequeue(info);
        }

        /// <summary>
        /// Processes EndIVR Events.
        /// </summary>
        /// <param name="info">EndIVR event object.</param>
        protected override void EndIVR(EndIVR info)
        {
            // Same pattern as ContactHeld: the contact is checked before base.EndIVR, and a
            // Realtime notification follows only if it was tracked.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            base.EndIVR(info);

            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Processes Enqueue Events.
        /// </summary>
        /// <param name="info">Enqueue event object.</param>
        protected override void Enqueue(Enqueue info)
        {
            // Records tracking before the base call. The test after the call also accepts a
            // contact that is present only afterwards.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            // flag2 notes that the contact already listed this QueueId in its CurrentQueueList
            // before the base call. In that case the live queue counters below are left alone, so
            // a repeated Enqueue for the same queue does not add to ad again.
            bool flag2 = false;
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cd))
            {
                if (cd.CurrentQueueList.TryGetValue(info.QueueId, out ContactQueueInformation tmp))
                {
                    flag2 = true;
                }
                // A disconnected contact ends processing here, before the activity counters,
                // base.Enqueue and every notification.
                if (cd.IsDisconnected)
                {
                    MonitoringLog(String.Format("Enqueue. Trapping Enqueue with ContactDisconnected=true, Contact {0}", info.ContactId), MonitoringLevel.Information);
                    return;
                }
                // The activity counters use the contact's stored direction and ActivityId. They
                // shift by RepresentativeCountAdjustment without the extra 1 that the queue
                // counter adds below.
                switch (cd.Parameters.ContactDirection)
                {
                    case ContactDirection.Unknown:
                    {
                        MonitoringLog(m_MessageList.Message(21003), MonitoringLevel.Debug);
                        break;
                    }
                    case ContactDirection.Inbound:
                    {
                        if (ac.TryGetValue(cd.Parameters.ActivityId, out Inbound value1))
                        {
                            value1.RealTime.Waiting += info.RepresentativeCountAdjustment;
                            value1.RealTime.ActiveContacts += info.RepresentativeCountAdjustment;
                        }
                        break;
                        }
                    case ContactDirection.Outbound:
                        {
                            if (ae.TryGetValue(cd.Parameters.ActivityId, out Outbound value2))
                            {
                                value2.RealTime.Waiting += info.RepresentativeCountAdjustment;
                            }
                            break;
                            
                        }

                }
            }

            base.Enqueue(info);

            // Taking the union of the two checks means a contact added by the base handler is also
            // notified and gets queue counting.
            if (flag || this.m_ContactList.ContainsKey(info.ContactId))
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
                // If the contact is gone after the base call, the else branch only logs message
                // 21000.
                if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cd1))
                {
                    // Live Queue Counters
                    if (!flag2)
                    {
                        // For a queue already in ad, the counters are updated in place and a
                        // change is announced. The else branch creates the queue.
                        if (this.ad.TryGetValue(info.QueueId, out Queue value3))
                        {
                            // The queue gains RepresentativeCountAdjustment plus one for this
                            // contact: an adjustment of 0 adds 1, and an adjustment of 2 adds 3.
                            value3.RealTime.Waiting += info.RepresentativeCountAdjustment + 1;
                            AddRealTimeTeamQueueInfo(value3);
                            // MaxQueueSize is a high-water mark: if Waiting rises from 3 to 4
                            // while MaxQueueSize is 3, MaxQueueSize becomes 4.
                            if (value3.RealTime.Waiting > value3.History.MaxQueueSize)
                            {
                                value3.History.MaxQueueSize = value3.RealTime.Waiting;
                            }
                            // OldestEnqueue is stored in whole seconds. The integer division by
                            // TicksPerSecond (10,000,000) drops the sub-second part, e.g.
                            // 1,234,567,899 ticks becomes 123.
                            value3.RealTime.OldestEnqueue = this.GetLongestQueueWaitTime(info.QueueId) / TimeSpan.TicksPerSecond;
                            // The stored seconds are turned back into ticks to build a DateTime;
                            // 123 becomes 1,230,000,000 ticks. The gap from the event's UTC time
                            // is the candidate for MaxWaitingTime, which only ever grows.
                            if (info.UTCDateTime.Subtract(new DateTime(value3.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond)) > value3.History.MaxWaitingTime)
                            {
                                value3.History.MaxWaitingTime = info.UTCDateTime.Subtract(new DateTime(value3.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond));
                            }
                            // An Agent-type queue is reported as the Agent with the same id, and
                            // only if that agent is tracked. Other queue types get a Queue
                            // notification with both Realtime and History.
                            if (value3.Type == QueueType.Agent)
                            {
                                if (m_AgentList.ContainsKey(info.QueueId))
                                {
                                    this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
                                }
                            }
                            else
                            {
                                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Queue, SupervisionRefreshType.Realtime | SupervisionRefreshType.History));
                            }

                            // Only inbound activities have OldestEnqueue refreshed and announced
                            // here. There is no outbound branch.
                            if (ac.TryGetValue(cd1.Parameters.ActivityId, out Inbound value1))
                            {
                                value1.RealTime.OldestEnqueue = this.GetLongestCampaignWaitTime(cd1.Parameters.ActivityId) / TimeSpan.TicksPerSecond;
                                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(value1.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                            }
                        }
                        else
                        {
                            // A failure anywhere in the creation block is logged at Critical,
                            // followed by the exception text, and is not rethrown, so the handler
                            // returns normally.
                            try
                            {
                                // A queue not yet in ad is created here with the description from
                                // message 20600 and the event's QueueType. It then goes through
                                // the same counter updates as an existing queue.
                                ad.Add(info.QueueId, new Queue());
                                ad[info.QueueId].Id = info.QueueId;
                                ad[info.QueueId].Description = m_MessageList.Message(20600);
                                ad[info.QueueId].Type = info.QueueType;
                                // Like the existing-queue path, it adds
                                // RepresentativeCountAdjustment plus one to whatever Waiting the
                                // new Queue starts with.
                                ad[info.QueueId].RealTime.Waiting += info.RepresentativeCountAdjustment + 1;

                                if (ad[info.QueueId].RealTime.Waiting > ad[info.QueueId].History.MaxQueueSize)
                                {
                                    ad[info.QueueId].History.MaxQueueSize = ad[info.QueueId].RealTime.Waiting;
                                }
                                ad[info.QueueId].RealTime.OldestEnqueue = this.GetLongestQueueWaitTime(info.QueueId) / TimeSpan.TicksPerSecond;

                                if (info.UTCDateTime.Subtract(new DateTime(ad[info.QueueId].RealTime.OldestEnqueue * TimeSpan.TicksPerSecond)) > ad[info.QueueId].History.MaxWaitingTime)
                                {
                                    ad[info.QueueId].History.MaxWaitingTime = info.UTCDateTime.Subtract(new DateTime(ad[info.QueueId].RealTime.OldestEnqueue * TimeSpan.TicksPerSecond));
                                }
                                // For an Agent-type queue, the new Queue is attached to the
                                // tracked agent as PersonnelQueue and announced as an Agent
                                // change. Any other type is announced as a newly added Queue item.
                                if (ad[info.QueueId].Type == QueueType.Agent)
                                {
                                    if (m_AgentList.ContainsKey(info.QueueId))
                                    {
                                        m_AgentList[info.QueueId].PersonnelQueue = ad[info.QueueId];
                                        this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
                                    }
                                }
                                else
                                {
                                    this.OnSupervisionItemAdded(new SupervisionEventArgs(info.QueueId, SupervisionDataClass.Queue));
                                }
                                if (ac.TryGetValue(cd1.Parameters.ActivityId, out Inbound value2))
                                {
                                    value2.RealTime.OldestEnqueue = this.GetLongestCampaignWaitTime(cd1.Parameters.ActivityId) / TimeSpan.TicksPerSecond;
                                    this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(value2.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                                }
                                MonitoringLog(m_MessageList.Message(21601), MonitoringLevel.Debug);
                            }
                            catch (Exception e)
                            {
                                MonitoringLog(m_MessageList.Message(22600), MonitoringLevel.Critical);
                                MonitoringLog(e.ToString(), MonitoringLevel.Critical);
                            }
                        }


                    }
                }
                else
                {
                    // Reached when the contact was counted as tracked but is absent after
                    // base.Enqueue.
                    MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Debug);
                }


            }
        }

        /// <summary>
        /// Processes QueuePositionChanged Events.
        /// </summary>
        /// <param name="info">QueuePositionChanged event object.</param>
        protected override void QueuePositionChanged(QueuePositionChanged info)
        {
            // Taken before the base call. The check after the call also accepts a contact that
            // appears only afterwards.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cd))
            {
                // Same disconnected guard as Enqueue: processing ends before the base call and all
                // notifications.
                if (cd.IsDisconnected)
                {
                    MonitoringLog(String.Format("Enqueue. Trapping Enqueue with ContactDisconnected=true, Contact {0}", info.ContactId), MonitoringLevel.Information);
                    return;
                }
                // Unlike Enqueue, each activity update here is followed by its own Inbound or
                // Outbound Realtime notification.
                switch (cd.Parameters.ContactDirection)
                {
                    case ContactDirection.Unknown:
                        {
                            MonitoringLog(m_MessageList.Message(21003), MonitoringLevel.Debug);
                            break;
                        }
                    case ContactDirection.Inbound:
                        {
                            if (ac.TryGetValue(cd.Parameters.ActivityId, out Inbound value1))
                            {
                                value1.RealTime.Waiting += info.RepresentativeCountAdjustment;
                                value1.RealTime.ActiveContacts += info.RepresentativeCountAdjustment;
                                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(cd.Parameters.ActivityId, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                            }
                            break;
                        }
                    case ContactDirection.Outbound:
                        {
                            if (ae.TryGetValue(cd.Parameters.ActivityId, out Outbound value2))
                            {
                                value2.RealTime.Waiting += info.RepresentativeCountAdjustment;
                                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(cd.Parameters.ActivityId, SupervisionDataClass.Outbound, SupervisionRefreshType.Realtime));
                            }
                            break;
                        }

                }
            }

            base.QueuePositionChanged(info);

            // Notifications and queue counters run only for a contact tracked before or after the
            // base call.
            if (flag || this.m_ContactList.ContainsKey(info.ContactId))
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
                if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription value3))
                {
                    // Live Queue Counters
                    if (this.ad.TryGetValue(info.QueueId, out Queue value5))
                    {
                        value5.RealTime.Waiting += info.RepresentativeCountAdjustment;
                        AddRealTimeTeamQueueInfo(value5);
                        if (value5.RealTime.Waiting > value5.History.MaxQueueSize)
                        {
                            value5.History.MaxQueueSize = value5.RealTime.Waiting;
                        } 
                        // Same whole-second truncation and MaxWaitingTime rule as in Enqueue.
                        value5.RealTime.OldestEnqueue = this.GetLongestQueueWaitTime(info.QueueId) / TimeSpan.TicksPerSecond;
                        if (info.UTCDateTime.Subtract(new DateTime(value5.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond)) > value5.History.MaxWaitingTime)
                        {
                            value5.History.MaxWaitingTime = info.UTCDateTime.Subtract(new DateTime(value5.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond));
                        }
                        if (value5.Type == QueueType.Agent)
                        {
                            if (m_AgentList.ContainsKey(info.QueueId))
                            {
                                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
                            }
                        }
                        else
                        {
                            this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Queue, SupervisionRefreshType.Realtime | SupervisionRefreshType.History));
                        }

                        if (ac.TryGetValue(value3.Parameters.ActivityId, out Inbound value4))
                        {
                            value4.RealTime.OldestEnqueue = this.GetLongestCampaignWaitTime(value3.Parameters.ActivityId) / TimeSpan.TicksPerSecond;
                            this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(value4.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                        }
                    }
                }
                else
                {
                    MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Debug);
                }


            }
        }

        /// <summary>
        /// Processes IVRInfo Events.
        /// </summary>
        /// <param name="info">IVRInfo event object.</param>
        protected override void IVRInfo(IVRInfo info)
        {
            // Same pattern as ContactHeld: a Realtime notification after base.IVRInfo, only for a
            // contact tracked beforehand.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            base.IVRInfo(info);

            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Processes ActivityIsClosed Events.
        /// </summary>
        /// <param name="info">ActivityIsClosed event object.</param>
        protected override void ActivityIsClosed(ActivityIsClosed info)
        {
            // Same pattern: a closed activity only refreshes a tracked contact. Counters and list
            // membership are not touched here.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            base.ActivityIsClosed(info);

            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Processes Overflow Events.
        /// </summary>
        /// <param name="info">Overflow event object.</param>
        protected override void Overflow(Overflow info)
        {
            // Same pattern: an overflow only triggers a Realtime contact notification when the
            // contact was tracked before the base call.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            base.Overflow(info);

            if (flag)
            {
                this.OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Processes PhoneContactDialing Events.
        /// </summary>
        /// <param name="info">PhoneContactDialing event object.</param>
        protected override void PhoneContactDialing(PhoneContactDialing info)
        {
            // Captured before the base call. A contact not tracked at that point is announced as
            // Added once the base handler has run.
            bool flag = this.m_ContactList.ContainsKey(info.ContactId);

            // An outbound activity missing from ae is created with MediaType Voice and the
            // description from message 20400, then announced as Added. A null or empty ActivityId
            // skips creation.
            if (!ae.TryGetValue(info.ActivityId, out Outbound oa))
            {
                if (!string.IsNullOrEmpty(info.ActivityId))
                {
                    try
                    {
                        ae.Add(info.ActivityId, new Outbound());
                        ae[info.ActivityId].Id = info.ActivityId;
                        ae[info.ActivityId].Description = m_MessageList.Message(20400);
                        ae[info.ActivityId].MediaType = MediaType.Voice;
                        MonitoringLog(m_MessageList.Message(21401), MonitoringLevel.Debug);
                        this.OnSupervisionItemAdded(new SupervisionEventArgs(info.ActivityId, SupervisionDataClass.Outbound));
                    }
                    catch (Exception e)
                    {
                        // A creation failure is logged at Critical with the exception detail at
                        // Debug. Processing continues with CheckCampaign.
                        MonitoringLog(m_MessageList.Message(22400), MonitoringLevel.Critical);
                        MonitoringLog(e.ToString(), MonitoringLevel.Debug);
                    }
                }
            }

            // CheckCampaign runs for every dialing event, whether or not the activity entry was
            // created above.
            CheckCampaign(info.CampaignId, info.ActivityId);

            base.PhoneContactDialing(info);

            if (!flag)
            {
                // Added is raised on flag alone, without checking whether the base handler put the
                // contact into m_ContactList.
                OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
            }

        }

        #endregion
    }
}
