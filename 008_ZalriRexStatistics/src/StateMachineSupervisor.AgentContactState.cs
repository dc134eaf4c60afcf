/*
 * Keeps the real-time and history supervision counters for activities, agents and teams in step
 * with contact and agent events, through overrides in the StateMachineSupervisor partial class.
 * Several overrides run the base handler first. They then adjust counters on entries looked up in
 * ac, ae, af or m_AgentList, and raise OnSupervisionItemChanged with a data class and refresh
 * flags that tell listeners what to reload. A state change is counted by adding one to the counter
 * of the new state and taking one from the counter of the state being left, so the counters
 * balance only when each transition is reported once and in order. Agent states are also queued on
 * the dispatcher publisher, and finished contacts are reported to the dispatcher client when one
 * of the expected type is set.
 */
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Compression;
using ZalriRex.Configuration;
using ZalriRex.Data;
using ZalriRex.Database;
using ZalriRex.Dispatcher;
using ZalriRex.EventsLink;
using ZalriRex.EventsLink.DispatcherModel;
using ZalriRex.Helpers;
using ZalriRex.Locking;
using ZalriRex.Preconditions;
using ZalriRex.Security;
using ZalriRex.Supervision;
using ZalriRex.Threading;
using NCS.Provider;
using NCS.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Moves one contact between the real-time state counters of its activity: the counter for
        /// the current state goes up, the counter for the previous state goes down, and then a
        /// Realtime refresh is raised for the activity. Example: a change from IvrFlow to
        /// SystemPending adds 1 to Waiting and takes 1 from Ivr, so the sum across those counters
        /// stays the same.
        /// </summary>
        protected override void ContactStateChanged(ContactDescription contact)
        {
            base.ContactStateChanged(contact);

            // Current and Previous are read here and in the switches below without a null check,
            // so the caller must supply a state list that holds both.
            MonitoringLog(string.Format("La llamada cambia de estado [{0}] => [{1}] en  [{2}]",
                contact.ContactStateList.Current.Value.ToString(),
                contact.ContactStateList.Previous.Value.ToString(),
                contact.Parameters.ContactId), MonitoringLevel.DeepInformation);

            // Only one of these is filled, by the TryGetValue for the contact's direction.
            Inbound indDSMInb;
            Outbound indDSMOutb;

            // Direction picks the lookup: ac for inbound contacts and ae for outbound ones.
            switch (contact.Parameters.ContactDirection)
            {
                // An undefined direction changes no counter and raises no refresh; it is only
                // logged as an error.
                case ContactDirection.NoDefine:
                    {
                        MonitoringLog(m_MessageList.Message(21003), MonitoringLevel.Error);
                        break;
                    }
                case ContactDirection.Inbound:
                    {
                        // When ac has no entry for the activity id, no counter moves and no
                        // refresh is raised; the else branch only logs an error.
                        if (ac.TryGetValue(contact.Parameters.ActivityId, out indDSMInb))
                        {
                            // Entering a state: each case increments the counter for that state.
                            // AgentTransfer and SystemPendingTransfer share the Transfer counter,
                            // so a move from AgentTransfer to SystemPendingTransfer adds 1 here
                            // and takes 1 below, leaving Transfer unchanged.
                            switch (contact.ContactStateList.Current.Value)
                            {
                                // None changes no counter and is only logged; the previous-state
                                // switch still runs afterwards.
                                case ContactState.None:
                                    {
                                        MonitoringLog(string.Format("La llamada {0} está en estado no definido.", contact.Parameters.ContactId), MonitoringLevel.Error);
                                        break;
                                    }
                                case ContactState.SystemPreProcessing:
                                    {
                                        ++indDSMInb.RealTime.SystemPreprocessing;
                                        break;

                                    }
                                case ContactState.IvrFlow:
                                    {
                                        ++indDSMInb.RealTime.Ivr;
                                        break;
                                    }
                                case ContactState.SystemPending:
                                    {
                                        ++indDSMInb.RealTime.Waiting;
                                        break;
                                    }
                                case ContactState.AgentConnected:
                                    {
                                        ++indDSMInb.RealTime.Online;
                                        break;
                                    }
                                case ContactState.AgentWrapUp:
                                    {
                                        ++indDSMInb.RealTime.WrapUp;
                                        break;
                                    }
                                case ContactState.AgentTransfer:
                                    {
                                        ++indDSMInb.RealTime.Transfer;
                                        break;
                                    }
                                case ContactState.SystemPendingTransfer:
                                    {
                                        ++indDSMInb.RealTime.Transfer;
                                        break;
                                    }
                                case ContactState.AgentClosing:
                                    {
                                        ++indDSMInb.RealTime.Closing;
                                        break;
                                    }
                                // Entering AgentHoldOn changes no counter in this switch.
                                case ContactState.AgentHoldOn:
                                    {
                                        break;
                                    }
                                // Entering ClientTerminated lowers ActiveContacts instead of
                                // raising a state counter; the counter of the state being left is
                                // still lowered by the second switch.
                                case ContactState.ClientTerminated:
                                    {
                                        --indDSMInb.RealTime.ActiveContacts;
                                        break;
                                    }
                                case ContactState.AgentOverflowing:
                                    {
                                        ++indDSMInb.RealTime.Overflowing;
                                        break;
                                    }
                                default:
                                    {
                                        MonitoringLog(string.Format("[{0}] [Estado Actual] No hay estado de la llamada definido.", contact.Parameters.ContactId), MonitoringLevel.Error);
                                        break;
                                    }
                            }

                            // Leaving a state: each case undoes the increment that its state got
                            // on entry. Example: SystemPending to AgentConnected first adds 1 to
                            // Online above, then takes 1 from Waiting here.
                            switch (contact.ContactStateList.Previous.Value)
                            {
                                case ContactState.None:
                                    {
                                        MonitoringLog(string.Format("La llamada {0} esta en estado no definido.", contact.Parameters.ContactId), MonitoringLevel.Error);
                                        break;
                                    }
                                case ContactState.SystemPreProcessing:
                                    {
                                        --indDSMInb.RealTime.SystemPreprocessing;
                                        break;
                                    }
                                case ContactState.IvrFlow:
                                    {
                                        --indDSMInb.RealTime.Ivr;
                                        break;
                                    }
                                case ContactState.SystemPending:
                                    {
                                        --indDSMInb.RealTime.Waiting;
                                        break;
                                    }
                                case ContactState.AgentConnected:
                                    {
                                        --indDSMInb.RealTime.Online;
                                        break;
                                    }
                                case ContactState.AgentWrapUp:
                                    {
                                        --indDSMInb.RealTime.WrapUp;
                                        break;
                                    }
                                case ContactState.AgentTransfer:
                                    {
                                        --indDSMInb.RealTime.Transfer;
                                        break;
                                    }
                                case ContactState.SystemPendingTransfer:
                                    {
                                        --indDSMInb.RealTime.Transfer;
                                        break;
                                    }
                                case ContactState.AgentClosing:
                                    {
                                        --indDSMInb.RealTime.Closing;
                                        break;
                                    }
                                // Leaving AgentHoldOn raises ActiveContacts, the opposite step to
                                // entering ClientTerminated above; no hold counter is kept on
                                // either side.
                                case ContactState.AgentHoldOn:
                                    {
                                        ++indDSMInb.RealTime.ActiveContacts;
                                        break;
                                    }
                                // Leaving ClientTerminated moves no counter.
                                case ContactState.ClientTerminated:
                                    {
                                        break;
                                    }
                                case ContactState.AgentOverflowing:
                                    {
                                        --indDSMInb.RealTime.Overflowing;
                                        break;
                                    }
                                default:
                                    {
                                        MonitoringLog(string.Format("[{0}] [Estado Anterior] No hay estado de la llamada definido", contact.Parameters.ContactId), MonitoringLevel.Error);
                                        break;
                                    }
                            }

                            // Raised after both switches, so listeners read counters that already
                            // reflect the whole transition. It is raised even when a case above
                            // only logged an error.
                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(
                                contact.Parameters.ActivityId,
                                SupervisionDataClass.Inbound,
                                SupervisionRefreshType.Realtime));

                            break;
                        }
                        else
                        {
                            // The activity is missing from ac: the error is logged and no refresh
                            // is raised.
                            MonitoringLog(m_MessageList.Message(21400), MonitoringLevel.Error);
                            break;
                        }
                    }
                // Mirrors the inbound branch on ae. AgentPreview is counted in Preview, and
                // SystemPendingTransfer has no case, so here that state falls to default and is
                // logged.
                case ContactDirection.Outbound:
                    {
                        if (ae.TryGetValue(contact.Parameters.ActivityId, out indDSMOutb))
                        {
                            switch (contact.ContactStateList.Current.Value)
                            {
                                case ContactState.None:
                                    {
                                        MonitoringLog(string.Format("La llamada {0} está en estado no definido.", contact.Parameters.ContactId), MonitoringLevel.Error);
                                        break;
                                    }
                                case ContactState.SystemPreProcessing:
                                    {
                                        ++indDSMOutb.RealTime.SystemPreprocessing;
                                        break;

                                    }
                                case ContactState.IvrFlow:
                                    {
                                        ++indDSMOutb.RealTime.Ivr;
                                        break;
                                    }
                                case ContactState.SystemPending:
                                    {
                                        ++indDSMOutb.RealTime.Waiting;
                                        break;
                                    }
                                // AgentPreview has a case only in the outbound branch; for inbound
                                // contacts it reaches default and is logged.
                                case ContactState.AgentPreview:
                                    {
                                        ++indDSMOutb.RealTime.Preview;
                                        break;
                                    }
                                case ContactState.AgentConnected:
                                    {
                                        ++indDSMOutb.RealTime.Online;
                                        break;
                                    }
                                case ContactState.AgentWrapUp:
                                    {
                                        ++indDSMOutb.RealTime.WrapUp;
                                        break;
                                    }
                                case ContactState.AgentTransfer:
                                    {
                                        ++indDSMOutb.RealTime.Transfer;
                                        break;
                                    }
                                case ContactState.AgentClosing:
                                    {
                                        ++indDSMOutb.RealTime.Closing;
                                        break;
                                    }
                                case ContactState.AgentHoldOn:
                                    {
                                        break;
                                    }
                                // Unlike the inbound branch, entering ClientTerminated leaves
                                // ActiveContacts untouched here.
                                case ContactState.ClientTerminated:
                                    {
                                        break;
                                    }
                                case ContactState.AgentOverflowing:
                                    {
                                        ++indDSMOutb.RealTime.Overflowing;
                                        break;
                                    }
                                default:
                                    {
                                        MonitoringLog(string.Format("[{0}] [Estado Actual] No hay estado de la llamada definido.", contact.Parameters.ContactId), MonitoringLevel.Error);
                                        break;
                                    }
                            }

                            switch (contact.ContactStateList.Previous.Value)
                            {
                                case ContactState.None:
                                    {
                                        MonitoringLog(string.Format("La llamada {0} esta en estado no definido.", contact.Parameters.ContactId), MonitoringLevel.Error);
                                        break;
                                    }
                                case ContactState.SystemPreProcessing:
                                    {
                                        --indDSMOutb.RealTime.SystemPreprocessing;
                                        break;
                                    }
                                case ContactState.IvrFlow:
                                    {
                                        --indDSMOutb.RealTime.Ivr;
                                        break;
                                    }
                                case ContactState.SystemPending:
                                    {
                                        --indDSMOutb.RealTime.Waiting;
                                        break;
                                    }
                                case ContactState.AgentPreview:
                                    {
                                        --indDSMOutb.RealTime.Preview;
                                        break;
                                    }
                                case ContactState.AgentConnected:
                                    {
                                        --indDSMOutb.RealTime.Online;
                                        break;
                                    }
                                case ContactState.AgentWrapUp:
                                    {
                                        --indDSMOutb.RealTime.WrapUp;
                                        break;
                                    }
                                case ContactState.AgentTransfer:
                                    {
                                        --indDSMOutb.RealTime.Transfer;
                                        break;
                                    }
                                case ContactState.AgentClosing:
                                    {
                                        --indDSMOutb.RealTime.Closing;
                                        break;
                                    }
                                // Leaving AgentHoldOn also leaves ActiveContacts untouched for
                                // outbound activities, so this branch never changes that counter.
                                case ContactState.AgentHoldOn:
                                    {
                                        break;
                                    }
                                case ContactState.ClientTerminated:
                                    {
                                        break;
                                    }
                                case ContactState.AgentOverflowing:
                                    {
                                        --indDSMOutb.RealTime.Overflowing;
                                        break;
                                    }
                                default:
                                    {
                                        MonitoringLog(string.Format("[{0}] [Estado Anterior] No hay estado de la llamada definido", contact.Parameters.ContactId), MonitoringLevel.Error);
                                        break;
                                    }
                            }

                            // Same Realtime refresh as the inbound branch, raised with
                            // SupervisionDataClass.Outbound.
                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(
                                contact.Parameters.ActivityId,
                                SupervisionDataClass.Outbound,
                                SupervisionRefreshType.Realtime));
                            break;

                        }
                        else
                        {
                            MonitoringLog(m_MessageList.Message(21400), MonitoringLevel.Error);
                            break;
                        }
                    }
                // Any direction value not listed above is logged as an error and changes no
                // counter.
                default:
                    {
                        MonitoringLog(m_MessageList.Message(21004), MonitoringLevel.Error);
                        break;
                    }
            }
        }

        /// <summary>
        /// Two settings decide what logout does to the agent. With OnLogOutDeleteAgent the entry is
        /// removed from m_AgentList. Otherwise, with OnLogOutDeleteAgentHistory, the state and
        /// waiting lists are replaced by empty ones while the entry and its other data stay. With
        /// neither set nothing changes. No base call and no supervision event happen here.
        /// </summary>
        protected override void DeleteAgent(string agentId)
        {
            if (m_Config.OnLogOutDeleteAgent)
            {
                m_AgentList.Remove(agentId);
            }
            else
            {
                // This flag is read only when OnLogOutDeleteAgent is false, so the first setting
                // takes precedence.
                if (m_Config.OnLogOutDeleteAgentHistory)
                {
                    m_AgentList[agentId].AgentStateList = new ListAgentState();
                    m_AgentList[agentId].AgentWaitingList = new ListAgentWaiting();
                }
            }
        }

        /// <summary>
        /// Folds a finished contact into the history of its activity, then reports the contact's
        /// times to the dispatcher client. The breaks only leave the switch, so the dispatcher
        /// report also runs for NoDefine contacts and for activities missing from ac or ae.
        /// </summary>
        protected override void ContactFinished(ContactDescription contact, DateTime date, TimeSpan timeZone)
        {
            base.ContactFinished(contact, date, timeZone);
            switch (contact.Parameters.ContactDirection)
            {
                case ContactDirection.Inbound:
                    {
                        // An activity not in ac (or ae below) has no history to update.
                        if (!ac.TryGetValue(contact.Parameters.ActivityId, out Inbound inbound))
                            break;
                        UpdateInboundHistory(inbound, contact);
                        // Inbound raises one event that carries Realtime, History and Production
                        // together.
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(contact.Parameters.ActivityId, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime | SupervisionRefreshType.History | SupervisionRefreshType.Production));
                        break;
                    }

                case ContactDirection.Outbound:
                    {
                        if (!ae.TryGetValue(contact.Parameters.ActivityId, out Outbound outbound))
                            break;
                        UpdateOutboundHistory(outbound, contact);
                        // Outbound raises History and Production here; Realtime arrives only
                        // through the separate event below.
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(contact.Parameters.ActivityId, SupervisionDataClass.Outbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));

                        // The Realtime refresh is raised only when OverflowList holds at least one
                        // entry; with an empty list, outbound real-time listeners get no event for
                        // the finish.
                        if (contact.OverflowList.Count>0)
                        {
                            OnSupervisionItemChanged(
                                new SupervisionChangeEventArgs(
                                    contact.Parameters.ActivityId,
                                    SupervisionDataClass.Outbound,
                                    SupervisionRefreshType.Realtime));
                        }
                        break;
                    }
                // NoDefine and any other direction update no history and raise no event, but they
                // still reach the dispatcher report.
                case ContactDirection.NoDefine:
                    {
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            // The as cast yields null when _DispatcherClient is not a DispatcherClient, and the
            // report is then skipped without any log.
            DispatcherClient client = _DispatcherClient as DispatcherClient;
            if (client != null)
            {
                // Sends the contact id, communication duration, qualification id and enqueue time,
                // plus the wrap-up, preview, on-hold, queue, online and hold times taken from the
                // contact's getters.
                DispatcherExtensions.SetContactFinished(client, contact.Parameters.ContactId, contact.ComDuration, contact.ContactQualification.ContactQualificationId, contact.EnQueueTime, contact.GetTimeWrapup(false), contact.GetTimePreview(false), contact.GetTimeOnHold(false), contact.GetTimeQueue(false), contact.GetTimeOnline(false), contact.GetTimeHold());
            }
        }

        /// <summary>
        /// Adds the action the agent just left to the agent's history when that action was
        /// Connected or Wrapup: the count rises by one and the time grows by Previous.Duration.
        /// Other previous actions add nothing, but a History refresh is still raised whenever the
        /// agent is in m_AgentList.
        /// </summary>
        protected override void AgentContactActionChanged(ContactDescription contact, string agtId)
        {
            // A null Previous means the agent has no finished action to add, so the method returns
            // without any event.
            if (contact.CurrentAgentList[agtId].Previous == null)
                return;

            AgentDescription agt;

            // An agent missing from m_AgentList is skipped with no counter change, no log and no
            // event.
            if (m_AgentList.TryGetValue(agtId, out agt))
            {
                switch (contact.CurrentAgentList[agtId].Previous.Value)
                {
                    case AgentContactAction.Connected:
                        {
                            // Media type picks the counter pair. None is split further by
                            // direction, Email and Chat have their own pairs, and NoDefine or any
                            // unlisted type adds nothing.
                            switch (contact.Parameters.ContactType)
                            {
                                case MediaType.NoDefine:
                                    {
                                        break;
                                    }
                                case MediaType.None:
                                    {
                                        // Direction NoDefine, or any value not listed, adds
                                        // nothing to the history.
                                        switch (contact.Parameters.ContactDirection)
                                        {
                                            case ContactDirection.NoDefine:
                                                {
                                                    break;
                                                }
                                            case ContactDirection.Inbound:
                                                {
                                                    ++agt.SupervisionHistory.OnlineActionInbound;
                                                    // Example: two Connected actions with durations d1
                                                    // and d2 on inbound contacts of type None leave
                                                    // OnlineActionInbound at 2 and
                                                    // OnlineActionInboundTime at d1 + d2.
                                                    agt.SupervisionHistory.OnlineActionInboundTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                                    break;
                                                }
                                            case ContactDirection.Outbound:
                                                {
                                                    ++agt.SupervisionHistory.OnlineActionOutbound;
                                                    agt.SupervisionHistory.OnlineActionOutboundTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                                    break;
                                                }
                                        }
                                        break;
                                    }
                                case MediaType.Email:
                                    {
                                        ++agt.SupervisionHistory.OnlineActionEMail;
                                        agt.SupervisionHistory.OnlineActionEMailTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                        break;
                                    }
                                case MediaType.Chat:
                                    {
                                        ++agt.SupervisionHistory.OnlineActionChat;
                                        agt.SupervisionHistory.OnlineActionChatTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                        break;
                                    }
                            }
                            break;
                        }
                    case AgentContactAction.Wrapup:
                        {
                            // Same media and direction split as the Connected case, filling the
                            // Wrapup counter pairs instead.
                            switch (contact.Parameters.ContactType)
                            {
                                case MediaType.NoDefine:
                                    {
                                        break;
                                    }
                                case MediaType.None:
                                    {
                                        switch (contact.Parameters.ContactDirection)
                                        {
                                            case ContactDirection.NoDefine:
                                                {
                                                    break;
                                                }
                                            case ContactDirection.Inbound:
                                                {
                                                    ++agt.SupervisionHistory.WrapupActionInbound;
                                                    agt.SupervisionHistory.WrapupActionInboundTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                                    break;
                                                }
                                            case ContactDirection.Outbound:
                                                {
                                                    ++agt.SupervisionHistory.WrapupActionOutbound;
                                                    agt.SupervisionHistory.WrapupActionOutboundTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                                    break;
                                                }
                                        }
                                        break;
                                    }
                                case MediaType.Email:
                                    {
                                        ++agt.SupervisionHistory.WrapupActionEMail;
                                        agt.SupervisionHistory.WrapupActionEMailTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                        break;
                                    }
                                case MediaType.Chat:
                                    {
                                        ++agt.SupervisionHistory.WrapupActionChat;
                                        agt.SupervisionHistory.WrapupActionChatTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                        break;
                                    }
                            }
                            break;
                        }
                    // The previous actions from here to the end of the switch are not counted in
                    // the agent history.
                    case AgentContactAction.Ready:
                        {
                            break;
                        }
                    case AgentContactAction.NotReady:
                        {
                            break;
                        }
                    case AgentContactAction.Offering:
                        {
                            break;
                        }
                    case AgentContactAction.Overflowing:
                        {
                            break;
                        }
                    case AgentContactAction.Preview:
                        {
                            break;
                        }
                    case AgentContactAction.NoAnswer:
                        {
                            break;
                        }
                    case AgentContactAction.Declined:
                        {
                            break;
                        }
                }

                // Raised for each agent found in m_AgentList, including when the previous action
                // changed no counter.
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(agtId, SupervisionDataClass.Agent, SupervisionRefreshType.History));
            }
        }

        /// <summary>
        /// Publishes the new agent state to the dispatcher, adds the time spent in the previous
        /// state to the agent's history, raises an agent refresh and updates the team real-time
        /// counters. The result of the base call only decides whether the refresh also carries the
        /// Parameter flag; this override returns false on both of its exit paths.
        /// </summary>
        protected override bool AgentStateChanged(AgentDescription agt)
        {
            bool realtimeCalculationRequired = false;

            if (base.AgentStateChanged(agt))
            {
                realtimeCalculationRequired = true;
            }

            // The dispatcher publish runs before the Previous check, so it also happens for an
            // agent's first state, when no history is added.
            DispatcherAgentSynchronized(agt);

            // Without a previous state there is nothing to add: no history, no agent event and no
            // team update take place.
            if (agt.AgentStateList.Previous == null)
                return false;

            switch (agt.AgentStateList.Previous.Value)
            {
                // Each case counts one finished stay in the previous state and adds its Duration.
                // Idle and Reserved both feed Waiting, Wrapup time goes to WrapupActionTime, and
                // NoDefine or any state not listed adds nothing.
                case AgentStates.Pause:
                    {
                        ++agt.SupervisionHistory.Pause;
                        agt.SupervisionHistory.PauseTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.LogOff:
                    {
                        ++agt.SupervisionHistory.Off;
                        agt.SupervisionHistory.OffTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Idle:
                case AgentStates.Reserved:
                    {
                        ++agt.SupervisionHistory.Waiting;
                        agt.SupervisionHistory.WaitingTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Wrapup:
                    {
                        ++agt.SupervisionHistory.Wrapup;
                        agt.SupervisionHistory.WrapupActionTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Talking:
                    {
                        ++agt.SupervisionHistory.Online;
                        agt.SupervisionHistory.OnlineTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Preview:
                    {
                        ++agt.SupervisionHistory.Preview;
                        agt.SupervisionHistory.PreviewTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Alerting:
                    {
                        ++agt.SupervisionHistory.Alerting;
                        agt.SupervisionHistory.AlertingTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.NoDefine:
                    {
                        break;
                    }
            }

            // A true result from the base call adds Parameter to the refresh flags; otherwise only
            // History is refreshed.
            if (realtimeCalculationRequired)
            {
                OnSupervisionItemChanged(
                    new SupervisionChangeEventArgs(
                        agt.Parameters.AgentId,
                        SupervisionDataClass.Agent,
                        SupervisionRefreshType.Parameter | SupervisionRefreshType.History));
            }
            else
            {
                OnSupervisionItemChanged(
                    new SupervisionChangeEventArgs(
                        agt.Parameters.AgentId,
                        SupervisionDataClass.Agent,
                        SupervisionRefreshType.History));
            }

            // Runs after the agent refresh and uses both Current and Previous to move the agent
            // between team counters.
            CalculateRealTimeTeamAgentInfo(agt);

            return false;
        }

        /// <summary>
        /// Only republishes the agent's current state; no history or team counter changes here.
        /// </summary>
        protected override void AgentEventChanged(AgentDescription agt, AgentStates agtState)
        {
            DispatcherAgentSynchronized(agt);
        }

        /// <summary>
        /// Builds a single-value Update for the agent's state under the shared AGENT_STATE key and
        /// queues it on _DispatcherPublisher with CheckResult off. Current must be set, because its
        /// Value is read without a check.
        /// </summary>
        private void DispatcherAgentSynchronized(AgentDescription A)
        {
            DispatcherPublisherArg z = new DispatcherPublisherArg();
            z.Action = DisptacherAction.Update;
            z.Identifier = A.Parameters.AgentId;
            z.DispatcherItemTypes = DispatcherItemTypes.AgentState;
            z.Keys = new string[] { EventsLinkSharedKeyNames.AGENT_STATE };
            // The state value is read from Current at call time, so a later state change needs a
            // new publish.
            z.Values = new object[] { A.AgentStateList.Current.Value };
            z.Type = DispatcherType.SingleValue;
            z.CheckResult = false;

            bool ret = _DispatcherPublisher.AddToQueue(z);
        }

        /// <summary>
        /// Returns each team with a cross point for the queue, in the order of
        /// aa.Teams. The break stops a team from being added twice. The list is
        /// empty when no team matches.
        /// </summary>
        private List<Team> GetTeamsByCrossPoint(string queueId)
        {
            List<Team> resultados = new List<Team>();
            foreach (Team t in aa.Teams)
            {
                foreach (TeamCrossPoint tq in t.CrossPoints)
                {
                    if (tq.QueueId == queueId)
                    {
                        resultados.Add(t);
                        break;
                    }
                }
            }

            return resultados;
        }

        /// <summary>
        /// Works like GetTeamsByCrossPoint over aa.InboundActivities. An activity is added at its
        /// first queue whose QueueId matches, so it appears at most once, in the order of
        /// aa.InboundActivities, and no match gives an empty list.
        /// </summary>
        private List<InboundActivity> GetActivitiesByCrossPoint(string queueId)
        {
            List<InboundActivity> resultados = new List<InboundActivity>();
            foreach (InboundActivity t in aa.InboundActivities)
            {
                foreach (ActivityQueue tq in t.ActivityQueues)
                {
                    if (tq.QueueId == queueId)
                    {
                        resultados.Add(t);
                        break;
                    }
                }
            }

            return resultados;
        }

        /// <summary>
        /// For each team id in the agent's parameters, moves the agent from the team counter of its
        /// previous state to the counter of its current state and raises a Realtime refresh for
        /// that team. Example: Pause to Talking adds 1 to AgentsOnline and takes 1 from
        /// AgentsInPause on each of the agent's teams found in af.
        /// </summary>
        protected override void CalculateRealTimeTeamAgentInfo(AgentDescription agent)
        {
            for (int count0 = 0; count0 < agent.Parameters.Teams.Count; ++count0)
            {
                TeamDescription tm;
                // A team id missing from af changes no counter, but the refresh below is still
                // raised for that id.
                if (af.TryGetValue(agent.Parameters.Teams[count0], out tm))
                {
                    // A null Current ends the whole method, so teams later in the list are skipped
                    // and this team gets no refresh.
                    if (agent.AgentStateList.Current == null)
                        return;

                    // Only Idle, Reserved, Pause, Wrapup and Talking have team counters; entering
                    // Alerting, Preview, LogOff or NoDefine changes none.
                    switch (agent.AgentStateList.Current.Value)
                    {
                        case AgentStates.Idle:
                        case AgentStates.Reserved:
                            {
                                ++tm.RealTime.AgentsInWaiting;
                                break;
                            }
                        case AgentStates.Pause:
                            {
                                ++tm.RealTime.AgentsInPause;
                                break;
                            }
                        case AgentStates.Wrapup:
                            {
                                ++tm.RealTime.AgentsInWrapup;
                                break;
                            }
                        case AgentStates.Talking:
                            {
                                ++tm.RealTime.AgentsOnline;
                                break;
                            }
                    }

                    // A null Previous also ends the method after the current state was counted, so
                    // an agent's first state is added with no matching decrement, and this team
                    // and later ones get no refresh.
                    if (agent.AgentStateList.Previous == null)
                        return;

                    // Leaving Alerting, LogOff or NoDefine takes nothing away; Preview has no
                    // case, so leaving it takes nothing away either.
                    switch (agent.AgentStateList.Previous.Value)
                    {
                        case AgentStates.Alerting:
                            break;
                        case AgentStates.LogOff:
                            break;
                        case AgentStates.NoDefine:
                            break;
                        case AgentStates.Pause:
                            {
                                --tm.RealTime.AgentsInPause;
                                break;
                            }
                        case AgentStates.Idle:
                        case AgentStates.Reserved:
                            {
                                --tm.RealTime.AgentsInWaiting;
                                break;
                            }
                        case AgentStates.Wrapup:
                            {
                                --tm.RealTime.AgentsInWrapup;
                                break;
                            }
                        case AgentStates.Talking:
                            {
                                --tm.RealTime.AgentsOnline;
                                break;
                            }
                    }
                }

                // Raised once for each team id in the agent's list that is reached, whether or not
                // af held it.
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(
                    agent.Parameters.Teams[count0],
                    SupervisionDataClass.Team,
                    SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Adds one waiting contact to each team in af that lists the queue id, with one refresh
        /// per match. The inner loop has no break, so a team that lists the same queue id twice is
        /// counted and refreshed twice.
        /// </summary>
        protected void AddRealTimeTeamQueueInfo(Queue queue)
        {
            foreach (TeamDescription team in af.Values)
            {
                for (int i = 0; i < team.Queues.Count; ++i)
                {
                    if (queue.Id == team.Queues[i])
                    {
                        ++team.RealTime.WaitingInQueue;
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Realtime));
                    }
                }
            }
        }

        /// <summary>
        /// Adds the agent id to each of its teams that is already in af and does not yet list it,
        /// raising a Parameter refresh for that team. A team id missing from af gets a new
        /// TeamDescription with only a Description set; in that pass the agent is not added to its
        /// Agents and no refresh is raised.
        /// </summary>
        protected override void UpdateTeam_AgentInfo(AgentDescription item, string[] oldTeams)
        {
            foreach (string newTeam in item.Parameters.Teams)
            {
                TeamDescription tmNew;
                if (af.TryGetValue(newTeam, out tmNew))
                {
                    // The Contains check keeps an agent id from being listed twice, so a repeated
                    // call for the same agent adds nothing and raises no refresh.
                    if (tmNew.Agents.Contains(item.Parameters.AgentId) == false)
                    {
                        tmNew.Agents.Add(item.Parameters.AgentId);
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(newTeam, SupervisionDataClass.Team, SupervisionRefreshType.Parameter));
                    }
                }
                else
                {
                    // The new entry is stored under newTeam first and then fetched back through
                    // the af indexer, so the Description set below lands on the stored object.
                    af.Add(newTeam, new TeamDescription());
                    tmNew = af[newTeam];
                    tmNew.Description = "Team [" + newTeam;
                }
            }
        }

        /// <summary>
        /// Lowers AgentsLogon by one on each team in af whose Id appears in the agent's team list,
        /// with a Realtime refresh per match. A team id listed twice in the agent's parameters is
        /// decremented twice, and ids not in af are skipped.
        /// </summary>
        protected override void RemoveRealTimeTeamAgentInfo(AgentDescription item)
        {
            foreach (TeamDescription team in af.Values)
            {
                for (int i = 0; i < item.Parameters.Teams.Count; ++i)
                {
                    if (team.Id == item.Parameters.Teams[i])
                    {
                        --team.RealTime.AgentsLogon;
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Realtime));
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure campaignId exists in ag and that activityId is in its Inbound list,
        /// refreshing the campaign name through UpdateCampaignName whenever the list grows. An
        /// activity that is already listed causes no call.
        /// </summary>
        protected void CheckCampaign(string campaignId, string activityId)
        {
            CampaignDescription campaign;
            if (ag.TryGetValue(campaignId, out campaign) == false)
            {
                MonitoringLog("add campaign " + campaignId, MonitoringLevel.DeepInformation);
                try
                {
                    // A new campaign uses its id as its description, an empty group, and starts
                    // with just this activity in Inbound.
                    CampaignDescription newCampaign = new CampaignDescription();
                    newCampaign.Description = campaignId;
                    newCampaign.Group = "";
                    newCampaign.Id = campaignId;
                    newCampaign.Inbound.Add(activityId);

                    // The campaign is stored before UpdateCampaignName runs. If the refresh
                    // throws, the campaign stays in ag and the exception is only logged, never
                    // passed to the caller.
                    ag.Add(campaignId, newCampaign);

                    UpdateCampaignName(campaignId, newCampaign.Description);

                    MonitoringLog("added campaign " + campaignId + " ok.", MonitoringLevel.DeepInformation);
                }
                catch (Exception ex)
                {
                    // The failure note is logged at DeepInformation and the exception text at
                    // Error.
                    MonitoringLog("Error when add campaign=> " + campaignId, MonitoringLevel.DeepInformation);
                    MonitoringLog(ex.ToString(), MonitoringLevel.Error);
                }
            }
            else
            {
                // The existing-campaign path has no try block, so an exception from
                // UpdateCampaignName here reaches the caller, unlike the new-campaign path.
                MonitoringLog("campaign " + campaignId + " already exists. " + activityId, MonitoringLevel.DeepInformation);
                bool existe = false;
                // A linear search by exact string equality; an activity that is already listed
                // leaves the campaign and its name untouched.
                for (int i = 0; i < campaign.Inbound.Count; ++i)
                {
                    if (campaign.Inbound[i] == activityId)
                    {
                        existe = true;
                        break;
                    }
                }

                if (existe == false)
                {
                    campaign.Inbound.Add(activityId);
                    UpdateCampaignName(campaignId, campaign.Description);
                }
            }
        }
    }
}
