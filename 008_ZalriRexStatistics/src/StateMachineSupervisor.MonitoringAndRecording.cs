/*
 * Publishes peak values to the dispatcher one entity group per call, and turns supervision actions
 * into realtime change notifications. SendPeakValuesToDispatcher works through a five-step
 * rotation held in an. Each call queues Update items of type HistoricalStatus for a single group,
 * logs how many it queued, advances an, and stores the count in am. The next call divides 25000 by
 * that count to get its item delay. Every other override calls the matching base handler first and
 * raises OnSupervisionItemChanged (Agent, Realtime) for each identifier that handler returns, so a
 * notification only follows a base result.
 */
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer.Diagnostics;
using System;
using System.Collections.Generic;
using ZalriRex.Supervision;
using A;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Handles one group per call, chosen by an: 0 queues, 1 inbounds, 2 outbounds, 3 agents, 4
        /// campaigns. A full pass over all groups therefore takes five calls, and each call's log
        /// line records which step ran.
        /// </summary>
        protected override void SendPeakValuesToDispatcher()
        {
            // When the setting is off, the method returns before the base call and before the
            // rotation, so an does not advance and am keeps its previous count.
            if (!m_Config.SendPeakValues)
                return;

            // Counts the items handed to AddToQueue in this call. It is logged at the end and then
            // stored in am, where it sets the next call's delay.
            Int32 num = 0;

            // Divides 25000 by the previous call's item count, with 0 guarding the division when
            // nothing was queued last time. For example, am = 20 gives 1250 and am = 100 gives
            // 250.
            Int32 upsertmillisec = am == 0 ? 0 : 25000 / am;
            // Keeps the unclamped value so the log line can show it beside the delay actually
            // used.
            Int32 upstr = upsertmillisec;
            // Taken with the next check, both bounds are 500, so every item gets ItemDelay 500.
            // For example, 250 is raised to 500, 1250 is lowered to 500, and 0 becomes 500.
            if (upsertmillisec < 500)
                upsertmillisec = 500;
            if (upsertmillisec > 500)
                upsertmillisec = 500;

            // The base class runs its own peak-value step before this group is queued. It runs
            // inside the config check but outside the try, so an exception from it skips the
            // rotation update below.
            base.SendPeakValuesToDispatcher();

            // Any exception, including one from Substring(2) on a key shorter than two characters,
            // ends the rest of this group's loop. Items queued before the failure stay queued and
            // are still counted in num.
            try
            {
                // A value of an outside 0 to 4 matches no case, so nothing is queued and num stays
                // 0.
                switch (an)
                {
                    case 0:
                        // queue
                        foreach (Queue q in ad.Values)
                        {
                            if (q.Type == QueueType.Inbound)
                            {
                                // Both items for one entity share the same Identifier, built from
                                // the data class and the id. They differ only in Keys and Values.
                                DispatcherPublisherArg i9 = new DispatcherPublisherArg();
                                i9.Action = DisptacherAction.Update;
                                i9.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Queue, q.Id);
                                i9.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                                // The key is the entity's dispatcher key with its first two
                                // characters dropped, formatted together with a fixed prefix. The
                                // matching peak-value array goes in Values at the same index.
                                i9.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), q.RealTime.DispatcherKey.Substring(2)) };
                                i9.Values = new Object[] { q.RealTime.ToDispatcherPeakValueArray() };
                                // Gives every item from this call the same delay computed at the
                                // top of the method.
                                i9.ItemDelay = upsertmillisec;
                                Boolean ja = _DispatcherPublisher.AddToQueue(i9);
                                num++;

                                // The history item uses the same identifier as the realtime one
                                // and takes its key from History instead of RealTime.
                                DispatcherPublisherArg ia = new DispatcherPublisherArg();
                                ia.Action = DisptacherAction.Update;
                                ia.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Queue, q.Id);
                                ia.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                                ia.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), q.History.DispatcherKey.Substring(2)) };
                                ia.Values = new Object[] { q.History.ToDispatcherPeakValueArray() };
                                ia.ItemDelay = upsertmillisec;
                                Boolean jb = _DispatcherPublisher.AddToQueue(ia);
                                num++;
                            }
                        }
                        break;
                    case 1:
                        // Each entry in ac.Values adds three items: realtime, history and
                        // production. This group has no id check, unlike outbounds and campaigns.
                        foreach (Inbound i in ac.Values)
                        {
                            DispatcherPublisherArg j = new DispatcherPublisherArg();
                            j.Action = DisptacherAction.Update;
                            j.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Inbound, i.Id);
                            j.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                            j.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), i.RealTime.DispatcherKey.Substring(2)) };
                            j.Values = new Object[] { i.RealTime.ToDispatcherPeakValueArray() };
                            j.ItemDelay = upsertmillisec;
                            Boolean jc = _DispatcherPublisher.AddToQueue(j);
                            num++;

                            DispatcherPublisherArg j2 = new DispatcherPublisherArg();
                            j2.Action = DisptacherAction.Update;
                            j2.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Inbound, i.Id);
                            j2.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                            j2.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), i.History.DispatcherKey.Substring(2)) };
                            j2.Values = new Object[] { i.History.ToDispatcherPeakValueArray() };
                            j2.ItemDelay = upsertmillisec;
                            _DispatcherPublisher.AddToQueue(j2);
                            num++;

                            // The production item takes its key from Production.KeyName and its
                            // values from GetPeakValues, rather than a DispatcherKey and
                            // ToDispatcherPeakValueArray.
                            DispatcherPublisherArg j3 = new DispatcherPublisherArg();
                            j3.Action = DisptacherAction.Update;
                            j3.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Inbound, i.Id);
                            j3.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                            j3.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), i.Production.KeyName.Substring(2)) };
                            j3.Values = new Object[] { i.Production.GetPeakValues() };
                            j3.ItemDelay = upsertmillisec;
                            Boolean j9 = _DispatcherPublisher.AddToQueue(j3);
                            num++;
                        }
                        break;
                    case 2:
                        // Iterates ae.Values, adding three items per entry with the same layout as
                        // the inbound case.
                        foreach (Outbound b in ae.Values)
                        {
                            // Entries with a null or empty Id are skipped and add nothing to num.
                            if (!String.IsNullOrEmpty(b.Id))
                            {
                                DispatcherPublisherArg ka = new DispatcherPublisherArg();
                                ka.Action = DisptacherAction.Update;
                                ka.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Outbound, b.Id);
                                ka.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                                ka.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), b.RealTime.DispatcherKey.Substring(2)) };
                                ka.Values = new Object[] { b.RealTime.ToDispatcherPeakValueArray() };
                                ka.ItemDelay = upsertmillisec;
                                Boolean jd = _DispatcherPublisher.AddToQueue(ka);
                                num++;

                                DispatcherPublisherArg kb = new DispatcherPublisherArg();
                                kb.Action = DisptacherAction.Update;
                                kb.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Outbound, b.Id);
                                kb.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                                kb.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), b.History.DispatcherKey.Substring(2)) };
                                kb.Values = new Object[] { b.History.ToDispatcherPeakValueArray() };
                                kb.ItemDelay = upsertmillisec;
                                Boolean ke = _DispatcherPublisher.AddToQueue(kb);
                                num++;

                                DispatcherPublisherArg kc = new DispatcherPublisherArg();
                                kc.Action = DisptacherAction.Update;
                                kc.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Outbound, b.Id);
                                kc.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                                kc.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), b.Production.KeyName.Substring(2)) };
                                kc.Values = new Object[] { b.Production.GetPeakValues() };
                                kc.ItemDelay = upsertmillisec;
                                Boolean kf = _DispatcherPublisher.AddToQueue(kc);
                                num++;
                            }
                        }
                        break;
                    case 3:
                        // Each agent adds two items, supervision history then production. The
                        // identifier uses Parameters.AgentId rather than an Id property.
                        foreach (AgentDescription k in m_AgentList.Values)
                        {
                            DispatcherPublisherArg l = new DispatcherPublisherArg();
                            l.Action = DisptacherAction.Update;
                            l.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Agent, k.Parameters.AgentId);
                            l.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                            l.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), k.SupervisionHistory.DispatcherKey.Substring(2)) };
                            l.Values = new Object[] {k.SupervisionHistory.ToDispatcherPeakValueArray() };
                            l.ItemDelay = upsertmillisec;
                            Boolean kg = _DispatcherPublisher.AddToQueue(l);
                            num++;

                            DispatcherPublisherArg l2 = new DispatcherPublisherArg();
                            l2.Action = DisptacherAction.Update;
                            l2.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Agent, k.Parameters.AgentId);
                            l2.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                            l2.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), k.Production.KeyName.Substring(2)) };
                            l2.Values = new Object[] {k.Production.GetPeakValues() };
                            l2.ItemDelay = upsertmillisec;
                            Boolean kh = _DispatcherPublisher.AddToQueue(l2);
                            num++;
                        }
                        break;
                    case 4:
                        // Iterates ag.Values. Each campaign with a non-empty Id adds a single
                        // production item, so this step usually queues the fewest items.
                        foreach (CampaignDescription c in ag.Values)
                        {
                            if (!String.IsNullOrEmpty(c.Id))
                            {
                                DispatcherPublisherArg l3 = new DispatcherPublisherArg();
                                l3.Action = DisptacherAction.Update;
                                l3.Identifier = String.Format(CO.A(18127), SupervisionDataClass.Campaign, c.Id);
                                l3.DispatcherItemTypes = DispatcherItemTypes.HistoricalStatus;
                                l3.Keys = new String[] { String.Format(CO.A(29975), CO.A(29988), c.Production.KeyName.Substring(2)) };
                                l3.Values = new Object[] { c.Production.GetPeakValues() };
                                l3.ItemDelay = upsertmillisec;
                                Boolean ki = _DispatcherPublisher.AddToQueue(l3);
                                num++;
                            }
                        }
                        break;
                }
            }

            catch (Exception ex)
            {
                // Logs the failing step number and the full exception text at Error level. The
                // method then carries on, so the summary is still logged and the rotation still
                // advances.
                MonitoringLog(String.Format(CO.A(30001), an, ex.ToString()), MonitoringLevel.Error);
            }

            // The summary carries the queued count, the clamped delay, the unclamped value, the
            // publisher's current queue length and the step that ran.
            MonitoringLog(String.Format(CO.A(30139), new Object[] { num.ToString(), upsertmillisec, upstr, _DispatcherPublisher.GetQueueCount(), an }), MonitoringLevel.Info);

            // Wraps from 4 back to 0, so the steps repeat in the order 0, 1, 2, 3, 4, 0.
            an = an == 4 ? 0 : an + 1;

            // The count from this step becomes the divisor for the next call's delay, even though
            // the next call handles a different group.
            am = num;


        }

        /// <summary>
        /// A null identifier from the base handler means there is nothing to report, so no event is
        /// raised; the same pattern holds in the overrides below.
        /// </summary>
        protected override string MonitorStart(MonitorStart info)
        {
            // The base handler runs first, so listeners are only told after it has processed the
            // request and returned the affected identifier.
            string ident = base.MonitorStart(info);
            if (ident != null)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return ident;
        }
        /// <summary>
        /// Mirrors MonitorStart for the end of monitoring and raises the same Agent realtime
        /// change.
        /// </summary>
        protected override string MonitorEnd(MonitorEnd info)
        {
            string ident = base.MonitorEnd(info);
            if (ident != null)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return ident;
        }
        /// <summary>
        /// Raises an Agent realtime change when voice listening starts, if the base handler returns
        /// an identifier.
        /// </summary>
        protected override string VoiceListeningStart(VoiceListeningStart info)
        {
            string ident = base.VoiceListeningStart(info);
            if (ident != null)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return ident;
        }
        /// <summary>
        /// Same pattern as VoiceListeningStart, for the stop.
        /// </summary>
        protected override string VoiceListeningStop(VoiceListeningStop info)
        {
            string ident = base.VoiceListeningStop(info);
            if (ident != null)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return ident;
        }
        /// <summary>
        /// Screen viewing start and stop follow the same null check and notification as the voice
        /// listening overrides.
        /// </summary>
        protected override string ViewScreenStart(ViewScreenStart info)
        {
            string ident = base.ViewScreenStart(info);
            if (ident != null)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return ident;
        }
        protected override string ViewScreenStop(ViewScreenStop info)
        {
            string ident = base.ViewScreenStop(info);
            if (ident != null)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return ident;
        }
        /// <summary>
        /// The base handler can return several identifiers, and one event is raised for each.
        /// </summary>
        protected override String[] RecordingStart(RecordingStart info)
        {
            String[] idents = base.RecordingStart(info);

            // The array is iterated without a null check. An empty array raises no events, while a
            // null one would throw at the foreach.
            foreach (String ident in idents)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent,
                    SupervisionRefreshType.Realtime));

            return idents;
        }
        /// <summary>
        /// Same per-identifier notification as RecordingStart, with the same reliance on a non-null
        /// array from the base handler.
        /// </summary>
        protected override String[] RecordingStop(RecordingStop info)
        {
            String[] idents = base.RecordingStop(info);

            foreach (String ident in idents)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return idents;
        }
        /// <summary>
        /// Adding or removing a recording request is reported the same way as the single-identifier
        /// handlers above.
        /// </summary>
        protected override string AddRecordingRequest(AddRecordingRequest info)
        {
            String ident = base.AddRecordingRequest(info);
            if (ident != null)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return ident;
        }
        /// <summary>
        /// Returns the base identifier unchanged, so callers see exactly what the base handler
        /// produced.
        /// </summary>
        protected override string RemoveRecordingRequest(RemoveRecordingRequest info)
        {
            String ident = base.RemoveRecordingRequest(info);
            if (ident != null)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(ident, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));

            return ident;
        }
    }
}
