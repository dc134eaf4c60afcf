/*
 * Keeps queue, team, inbound and agent statistics current as contacts leave queues, and turns
 * supervision add, remove and change notifications into dispatcher publisher items.
 * UpdateQueueHistory runs the base handling first, then adjusts real-time waiting counts and
 * history totals, recomputes SLA ratios scaled by 10,000,000 and raises change events.
 * OnSupervisionItemAdded and OnSupervisionItemRemoved build DispatcherPublisherArg items with
 * parallel key and value arrays and pass them to AddToDispatcherList. Add and Remove items go
 * straight to the publisher queue, while Update items are merged per identifier into ah under a
 * lock. ProcessEvent saves the state machine every 1000 events, and the dispatcher callbacks write
 * active targeted callback counts back into outbound and agent records.
 */
using System;
using System.Collections.Generic;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Configuration;
using ZalriRex.Configuration.Resources;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Dispatcher.Operations;
using ZalriRex.EventQueue;
using ZalriRex.ManagedInstances;
using ZalriRex.Managers;
using ZalriRex.Supervision;
using Common.Errors;
using Common.Tools;
using Common.Tools.Resources;

namespace ZalriRex.Statistics;

////--------------------------------
////-------------------------
//// Stats Supervision class
////-------------------------
////--------------------------------
public partial class StateMachineSupervisor : StateMachine
{
    #region Properties

    /// <summary>
    /// Each getter returns the backing list object itself, so callers see and share the same
    /// entries this class updates.
    /// </summary>
    public SortedList<string, ContactDescription> ContactHistoryList
    {
        get
        { return ab; }
    }

    public SortedList<string, Inbound> Inbound
    {
        get
        { return ac; }
    }

    public SortedList<string, Queue> Queue
    {
        get
        { return ad; }
    }

    public SortedList<string, Outbound> Outbound
    {
        get
        { return ae; }
    }

    public SortedList<string, TeamDescription> Teams
    {
        get
        { return af; }
    }

    public bool StartUp
    {
        get
        { return m_StartUp; }

        set
        { m_StartUp = value; }
    }

    #endregion Properties

    #region Override

    /// <summary>
    /// Adds nothing to the base reconnect handling.
    /// </summary>
    protected override void Reconnect(Reconnect info)
    { base.Reconnect(info); }

    /// <summary>
    /// Runs after the base update for a contact leaving a queue: adjusts the queue's waiting count
    /// and team counters, tracks the longest wait, adds to the history totals, recomputes the SLA
    /// ratios and then raises the matching change event.
    /// </summary>
    protected override void UpdateQueueHistory(ContactQueueInformation queue, DateTime date, TimeSpan timeZone, bool abandoned, bool isToOverflow, InboundActivity inact)
    {
        base.UpdateQueueHistory(queue, date, timeZone, abandoned, isToOverflow, inact);

        // A queue id that is not in ad is not counted at all; only a warning is logged in the else
        // branch.
        if (ad.TryGetValue(queue.Id, out Queue planqueue))
        {
            // Abandoned contacts take one off Waiting; otherwise Waiting moves by Adjustment minus
            // one, so an Adjustment of 1 leaves it unchanged and 0 lowers it by one.
            if (abandoned)
                --planqueue.RealTime.Waiting;
            else
                planqueue.RealTime.Waiting += (queue.Adjustment - 1);

            // Runs for every departing contact, so each team listing this queue loses one
            // waiting-in-queue count before the history is touched.
            RemoveRealTimeTeamQueueInfo(planqueue);

            // OldestEnqueue holds whole seconds; multiplying by ticks per second rebuilds a
            // DateTime. If date is 30 seconds past that instant and MaxWaitingTime is 20 seconds,
            // MaxWaitingTime becomes 30 seconds.
            if (date.Subtract(new DateTime(planqueue.RealTime.OldestEnqueue * 10000000)) > planqueue.History.MaxWaitingTime)
                planqueue.History.MaxWaitingTime = date.Subtract(new DateTime(planqueue.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond));

            // The oldest wait is refreshed after the departure and checked again below, so both
            // the contact that left and the new oldest contact can raise MaxWaitingTime.
            planqueue.RealTime.OldestEnqueue = GetLongestQueueWaitTime(queue.Id) / TimeSpan.TicksPerSecond;

            if (date.Subtract(new DateTime(planqueue.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond)) > planqueue.History.MaxWaitingTime)
                planqueue.History.MaxWaitingTime = date.Subtract(new DateTime(planqueue.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond));

            // With an inbound activity, its oldest-enqueue value is refreshed the same way and its
            // realtime view is notified, but only when the id is in ac.
            if (inact != null)
            {
                if (ac.TryGetValue(inact.Id, out Inbound callcenter))
                {
                    callcenter.RealTime.OldestEnqueue = GetLongestCampaignWaitTime(inact.Id) / TimeSpan.TicksPerSecond;

                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(callcenter.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                }
            }

            // Every departing contact counts as received, then falls into exactly one of
            // abandoned, overflow, direct or waiting. Direct means a zero duration, so
            // ProcessedDirectTime only ever gains zero.
            ++planqueue.History.Received;
            planqueue.History.ReceivedTime += queue.Duration;
            if (abandoned)
            {
                ++planqueue.History.Abandoned;
                planqueue.History.AbandonedTime += queue.Duration;
            }
            else
            {
                ++planqueue.History.Processed;
                planqueue.History.ProcessedTime += queue.Duration;

                if (isToOverflow)
                {
                    ++planqueue.History.ProcessedOverflow;
                    planqueue.History.ProcessedOverflowTime += queue.Duration;
                }
                else
                {
                    if (queue.Duration == new TimeSpan())
                    {
                        ++planqueue.History.ProcessedDirect;
                        planqueue.History.ProcessedDirectTime += queue.Duration;
                    }
                    else
                    {
                        ++planqueue.History.ProcessedWaiting;
                        planqueue.History.ProcessedWaitingTime += queue.Duration;
                    }
                }
            }

            // Overflowed contacts are excluded from processed so the SLA ratios measure only
            // contacts handled in this queue.
            int processed = planqueue.History.Processed - planqueue.History.ProcessedOverflow;
            int received = 0;
            if (inact != null)
            {
                // With SlaMode above 0, only processed non-overflow contacts whose duration is at
                // most SlaTime seconds count as handled in time; otherwise every processed
                // non-overflow contact counts.
                if (inact.SlaMode > 0)
                {
                    if ((!abandoned) && (!isToOverflow))
                        if (queue.Duration <= TimeSpan.FromSeconds(inact.SlaTime))
                            ++planqueue.History.Sla_HandledInTime;
                }
                else
                {
                    if ((!abandoned) && (!isToOverflow))
                        ++planqueue.History.Sla_HandledInTime;
                }

                // SlaIncludeOverflow picks the denominator: all received contacts, or received
                // minus overflowed.
                if (inact.SlaIncludeOverflow)
                    received = planqueue.History.Received;
                else
                    received = planqueue.History.Received - planqueue.History.ProcessedOverflow;
            }
            else
            {
                if ((!abandoned) && (!isToOverflow))
                    ++planqueue.History.Sla_HandledInTime;

                received = planqueue.History.Received;
            }

            // A ratio of 1 is stored as 10,000,000. With nothing received both ratios are set to
            // that full value rather than dividing by zero.
            if (received == 0)
            {
                planqueue.History.Sla_RatioToHandle = 10000000;
                planqueue.History.Sla_RatioHandledInTime = 10000000;
            }
            else
            {
                // Example: 45 processed of 50 received gives 9,000,000; 36 handled in time of
                // those 45 gives 8,000,000 below. With no processed contacts the in-time ratio is
                // 0.
                planqueue.History.Sla_RatioToHandle = (int)((processed * 10000000.0) / received);

                if (processed > 0)
                    planqueue.History.Sla_RatioHandledInTime = (int)((planqueue.History.Sla_HandledInTime * 10000000.0) / processed);
                else
                    planqueue.History.Sla_RatioHandledInTime = 0;
            }

            // Agent queues raise an agent realtime event only when m_AgentList holds the queue id;
            // other queues refresh both realtime and history views.
            if (planqueue.Type == QueueType.Agent)
            {
                if (m_AgentList.ContainsKey(queue.Id))
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(queue.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            else
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(
                    queue.Id,
                    SupervisionDataClass.Queue,
                    SupervisionRefreshType.Realtime | SupervisionRefreshType.History));
        }
        else
            MonitoringLog(m_MessageList.Message(Management.SupervisionQueueDoesNotExist), MonitoringLevel.Warning);
    }

    /// <summary>
    /// Walks every team and every queue entry; a team that lists the same queue id twice is
    /// decremented and notified twice.
    /// </summary>
    protected void RemoveRealTimeTeamQueueInfo(Queue queue)
    {
        foreach (TeamDescription team in af.Values)
        {
            for (int i = 0; i < team.Queues.Count; i++)
            {
                if (queue.Id == team.Queues[i])
                {
                    --team.RealTime.WaitingInQueue;
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(
                        team.Id,
                        SupervisionDataClass.Team,
                        SupervisionRefreshType.Realtime));
                }
            }
        }
    }

    /// <summary>
    /// After the base handling, the counter ai triggers SaveStateMachine(0) on every 1000th call,
    /// e.g. when it reaches 1000, 2000 and so on.
    /// </summary>
    public override void ProcessEvent(object obj)
    {
        base.ProcessEvent(obj);

        // Any exception from the increment or from saving is swallowed and the counter restarts at
        // 1, so event processing continues.
        try
        {
            if ((++ai % Convert.ToInt64(1000)) == 0)
            { SaveStateMachine(0); }
        }
        catch
        { ai = 1; }
    }
    #endregion Override

    /// <summary>
    /// Builds an Add item whose identifier combines the data class and the item id, with Keys and
    /// Values kept index-aligned so key i describes value i. A missing id throws from the list
    /// indexer and is caught and logged below, so nothing is published for it.
    /// </summary>
    public void OnSupervisionItemAdded(SupervisionEventArgs e)
    {
        try
        {
            var publisherArg = new DispatcherPublisherArg { Action = DisptacherAction.Add };
            publisherArg.Identifier = string.Format(Resources.StringResources.StateMachine_Supervision_Diapcher_Identifier_Format,
                                                    e.DataClass, e.Identifier);
            switch (e.DataClass)
            {
                case SupervisionDataClass.Agent:
                    // Agent items carry four pairs in order: parameters, the agent itself,
                    // supervision history and production.
                    publisherArg.Keys = new[] { m_AgentList[e.Identifier].Parameters.DispatcherKey };
                    publisherArg.Values = new[] { m_AgentList[e.Identifier].Parameters.ToDispatcherValueArray() };
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { m_AgentList[e.Identifier].DispatcherKey });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { m_AgentList[e.Identifier].ToDispatcherValueArray() });
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { m_AgentList[e.Identifier].SupervisionHistory.DispatcherKey });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { m_AgentList[e.Identifier].SupervisionHistory.ToDispatcherValueArray() });
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { m_AgentList[e.Identifier].Production.KeyName });
                    // Production values are wrapped in an object array so the whole returned set
                    // fills a single slot of Values, keeping it aligned with its single key.
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new object[] { m_AgentList[e.Identifier].Production.GetDispatcherValues() });
                    publisherArg.DispatcherItemTypes = DispatcherItemTypes.MonitoredObject;
                    AddToDispatcherList(publisherArg);
                    break;

                // Queue and Team read through the public properties, which return the same lists
                // as ad and af.
                case SupervisionDataClass.Queue:
                    publisherArg.Keys = new[] { Queue[e.Identifier].DispatcherKey };
                    publisherArg.Values = new[] { Queue[e.Identifier].ToDispatcherValueArray() };
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Queue[e.Identifier].RealTime.DispatcherKey });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { Queue[e.Identifier].RealTime.ToDispatcherValueArray() });
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Queue[e.Identifier].History.DispatcherKey });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { Queue[e.Identifier].History.ToDispatcherValueArray() });
                    publisherArg.DispatcherItemTypes = DispatcherItemTypes.MonitoredObject;
                    AddToDispatcherList(publisherArg);
                    break;

                case SupervisionDataClass.Inbound:
                    publisherArg.Keys = new[] { Inbound[e.Identifier].DispatcherKey };
                    publisherArg.Values = new[] { Inbound[e.Identifier].ToDispatcherValueArray() };
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Inbound[e.Identifier].RealTime.DispatcherKey });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { Inbound[e.Identifier].RealTime.ToDispatcherValueArray() });
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Inbound[e.Identifier].History.DispatcherKey });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { Inbound[e.Identifier].History.ToDispatcherValueArray() });
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Inbound[e.Identifier].Production.KeyName });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new object[] { Inbound[e.Identifier].Production.GetDispatcherValues() });
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Inbound[e.Identifier].Production.KeyName });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new object[] { Inbound[e.Identifier].Production.GetDispatcherValues() });
                    publisherArg.DispatcherItemTypes = DispatcherItemTypes.MonitoredObject;
                    AddToDispatcherList(publisherArg);
                    break;
                case SupervisionDataClass.Outbound:
                    // An empty or null outbound id publishes nothing, unlike the queue, inbound
                    // and team cases, which would throw and log.
                    if (!string.IsNullOrEmpty(e.Identifier))
                    {
                        publisherArg.Keys = new[] { Outbound[e.Identifier].DispatcherKey };
                        publisherArg.Values = new[] { Outbound[e.Identifier].ToDispatcherValueArray() };
                        publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Outbound[e.Identifier].RealTime.DispatcherKey });
                        publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { Outbound[e.Identifier].RealTime.ToDispatcherValueArray() });
                        publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Outbound[e.Identifier].History.DispatcherKey });
                        publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { Outbound[e.Identifier].History.ToDispatcherValueArray() });
                        publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Outbound[e.Identifier].Production.KeyName });
                        publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new object[] { Outbound[e.Identifier].Production.GetDispatcherValues() });
                        publisherArg.DispatcherItemTypes = DispatcherItemTypes.MonitoredObject;
                        AddToDispatcherList(publisherArg);
                    }
                    break;

                case SupervisionDataClass.Team:
                    publisherArg.Keys = new[] { Teams[e.Identifier].DispatcherKey };
                    publisherArg.Values = new[] { Teams[e.Identifier].ToDispatcherValueArray() };
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Teams[e.Identifier].RealTime.DispatcherKey });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new[] { Teams[e.Identifier].RealTime.ToDispatcherValueArray() });
                    publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { Teams[e.Identifier].Production.KeyName });
                    publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new object[] { Teams[e.Identifier].Production.GetDispatcherValues() });
                    publisherArg.DispatcherItemTypes = DispatcherItemTypes.MonitoredObject;
                    AddToDispatcherList(publisherArg);
                    break;
                // Campaign items carry only the descriptor pair and the production pair, read from
                // ag.
                case SupervisionDataClass.Campaign:
                    if (!string.IsNullOrEmpty(e.Identifier))
                    {
                        publisherArg.Keys = new[] { ag[e.Identifier].DispatcherKey };
                        publisherArg.Values = new[] { ag[e.Identifier].ToDispatcherValueArray() };
                        publisherArg.Keys = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Keys, new[] { ag[e.Identifier].Production.KeyName });
                        publisherArg.Values = Common.Tools.ArrayTools.AddArrayToArray(publisherArg.Values, new object[] { ag[e.Identifier].Production.GetDispatcherValues() });
                        publisherArg.DispatcherItemTypes = DispatcherItemTypes.MonitoredObject;
                        AddToDispatcherList(publisherArg);
                    }
                    break;
                // Other data classes, such as Contact, publish nothing on add.
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            MonitoringLog(string.Format(Resources.StringResources.StateMachine_Supervision_Added_Error_Format, e.Identifier), MonitoringLevel.Error);
            MonitoringLog(ex.ToString(), MonitoringLevel.Error);
        }
    }

    /// <summary>
    /// Contact and ContactHistory removals are ignored; every other class sends a Remove item that
    /// carries only the identifier and no keys or values.
    /// </summary>
    public void OnSupervisionItemRemoved(SupervisionEventArgs e)
    {
        try
        {
            if (e.DataClass == SupervisionDataClass.Contact)
            { }
            else if (e.DataClass == SupervisionDataClass.ContactHistory)
            { }
            else
            {
                var publisherArg = new DispatcherPublisherArg { Action = DisptacherAction.Remove };
                // Uses the same identifier format as OnSupervisionItemAdded, so a Remove addresses
                // the item published by the matching Add.
                publisherArg.Identifier = string.Format(Resources.StringResources.StateMachine_Supervision_Diapcher_Identifier_Format,
                                                        e.DataClass, e.Identifier);
                publisherArg.DispatcherItemTypes = DispatcherItemTypes.MonitoredObject;
                AddToDispatcherList(publisherArg);
            }
        }
        catch (Exception ex)
        {
            MonitoringLog(string.Format(Resources.StringResources.StateMachine_Supervision_Removed_Error_Format, e.Identifier), MonitoringLevel.Error);
            MonitoringLog(ex.ToString(), MonitoringLevel.Error);
        }
    }

    /// <summary>
    /// Add and Remove items go straight to the publisher queue, while Update items are only merged
    /// into ah by identifier; errors in any branch are logged, not rethrown.
    /// </summary>
    public void AddToDispatcherList(DispatcherPublisherArg item)
    {
        string id = item.Identifier;
        DisptacherAction action = item.Action;
        switch (action)
        {
            case DisptacherAction.Remove:

                try
                {
                    // The result of AddToQueue is not used. After queuing, any pending merged
                    // update stored under the same identifier is dropped from ah.
                    bool bQueue = _DispatcherPublisher.AddToQueue(item);
                    lock (ah)
                        if (ah.ContainsKey(id))
                            ah.Remove(id);
                }
                catch (Exception ex)
                {
                    MonitoringLog(string.Format(Resources.StringResources.StateMachine_Supervision_DispatchPublisher_Error_Format, ex.ToString()), MonitoringLevel.Error);
                }
                break;

            case DisptacherAction.Add:
                try
                {
                    bool b = _DispatcherPublisher.AddToQueue(item);
                    lock (ah)
                        if (ah.ContainsKey(id))
                            ah.Remove(id);
                }
                catch (Exception ex)
                {
                    MonitoringLog(string.Format(Resources.StringResources.StateMachine_Supervision_DispatchPublisher_Error_Format, ex.ToString()), MonitoringLevel.Error);
                }
                break;

            // Merges an update into the entry already held in ah for this identifier, or stores
            // the incoming item itself if there is none. Later merges then modify that stored
            // object.
            case DisptacherAction.Update:
                try
                {
                    // The lock keeps merges from interleaving with the removals done in the Add
                    // and Remove branches.
                    lock (ah)
                    {
                        if (ah.ContainsKey(id))
                        {
                            // Example: stored keys [A, B] and incoming keys [B, C] replace B's
                            // value in place and append C, giving [A, B, C] with values aligned.
                            for (int i = 0; i < item.Keys.Length; i++)
                            {
                                bool bFound = true;
                                for (int j = 0; j < ah[id].Keys.Length; j++)
                                {
                                    if (ah[id].Keys[j] == item.Keys[i])
                                    {
                                        ah[id].Keys[j] = item.Keys[i];
                                        ah[id].Values[j] = item.Values[i];
                                        bFound = false;

                                        break;
                                    }
                                }

                                // bFound stays true only when no stored key matched, so the pair
                                // is appended to both arrays at the same index.
                                if (bFound)
                                {
                                    ah[id].Keys =
                                        Common.Tools.ArrayTools.AddArrayToArray(
                                            ah[id].Keys,
                                            new[] { item.Keys[i] });

                                    ah[id].Values =
                                        Common.Tools.ArrayTools.AddArrayToArray(
                                            ah[id].Values,
                                            new object[] { item.Values[i] });
                                }
                            }
                        }
                        else
                            ah.Add(id, item);
                    }
                }
                catch (Exception ex)
                {
                    MonitoringLog(string.Format(Resources.StringResources.StateMachine_Supervision_DispatchPublisher_Error_Format, ex.ToString()), MonitoringLevel.Error);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Only writes a tracking log entry; the received values are not applied.
    /// </summary>
    internal void OnRealTimeStatisticsReceived(DispatcherItemTypes dispatcherItemTypes, string sParam, string sName, object Value)
    { MonitoringLog("Received fron Dispatcher - OnRealTimeStatisticsReceived", MonitoringLevel.Tracking); }

    /// <summary>
    /// Both flags can be set at once, in which case both branches run. Value must be a boxed int,
    /// or the cast throws, and no exception is caught here.
    /// </summary>
    internal void OnDispatcherOperationReceived(DispatcherItemTypes dispatcherItemTypes, string sParam, string sName, object Value)
    {
        if ((dispatcherItemTypes & DispatcherItemTypes.MonitoredObject) == DispatcherItemTypes.MonitoredObject)
        {
            int value = (int)Value;
            // The campaign id is the second comma-separated field of sParam, e.g. "x,42" gives
            // "42"; a missing field or an unknown campaign id throws.
            var campaignId = sParam.Split(',')[1];
            Outbound[campaignId].RealTime.ActiveTargetedCallbacks = value;
            OnSupervisionItemChanged(new SupervisionChangeEventArgs(campaignId, SupervisionDataClass.Outbound, SupervisionRefreshType.Realtime));
        }

        if ((dispatcherItemTypes & DispatcherItemTypes.OutboundCmpPhone) == DispatcherItemTypes.OutboundCmpPhone)
        {
            int value = (int)Value;
            // For this item type sParam is used directly as the m_AgentList key.
            m_AgentList[sParam].ActiveTargetedCallbacks = value;
            OnSupervisionItemChanged(new SupervisionChangeEventArgs(sParam, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
        }
    }
}
