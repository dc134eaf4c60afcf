/*
 * Extends the supervisor's handling of contact events and keeps per-activity history counters.
 * Each offered-contact handler first notes whether the contact was already in m_ContactList. For
 * an unseen, non-empty activity id it then creates an Inbound entry in ac and announces it. It
 * then calls CheckCampaign and the base handler, and only afterwards announces a contact that was
 * new. The other overrides run the base handler first, then raise change notifications or clean
 * agents' contacts. UpdateInboundHistory and UpdateOutboundHistory fold one ended contact into an
 * activity's history by its end state, and both finish with UpdateProductionStatistics.
 */
using System;
using System.Collections.Concurrent;
using ZalriRex.Data;
using ZalriRex.Supervision;
using ZalriRex.ApplicationServer.Diagnostics;
using Microsoft.JScript;

namespace ZalriRex.Statistics
{
public partial class StateMachineSupervisor : StateMachine
{
  protected override void PhoneContactOffered(PhoneContactOffered info)
  {
    // contactKnown is read before any other work, so the notification at the end still reflects
    // whether the contact existed before this event was processed, even after the base handler has
    // run.
    bool contactKnown = m_ContactList.ContainsKey(info.ContactId);
    Inbound existing;

    // An activity id with no entry in ac gets a placeholder Inbound. It has the text of message
    // 20400 as description, the offered campaign id, an empty campaign name and phone media.
    if (!ac.TryGetValue(info.ActivityId, out existing))
    {
      MonitoringLog(String.Format(m_MessageList.Message(175006), info.ActivityId, info.ContactId), MonitoringLevel.Info);

      // An empty activity id is logged above but gets no entry; the campaign check and base
      // handler below still run for it.
      if (!string.IsNullOrEmpty(info.ActivityId))
      {
        // If a step throws, the failure and the exception are logged and processing goes on. An
        // entry already added stays in ac with only the fields set so far, and the added event is
        // raised only if every step before it succeeded.
        try
        {
          ac.Add(info.ActivityId, new Inbound());
          ac[info.ActivityId].Id = info.ActivityId;
          ac[info.ActivityId].Description = m_MessageList.Message(20400);
          ac[info.ActivityId].CampaignId = info.CampaignId;
          ac[info.ActivityId].CampaignName = "";
          ac[info.ActivityId].MediaType = MediaType.Phone;

          MonitoringLog(m_MessageList.Message(21401), MonitoringLevel.Error);
          OnSupervisionItemAdded(new SupervisionEventArgs(info.ActivityId, SupervisionDataClass.Inbound));
          MonitoringLog(String.Format(m_MessageList.Message(176006), info.ActivityId, info.ContactId), MonitoringLevel.Info);
        }

        catch (Exception exc)
        {
          MonitoringLog(String.Format(m_MessageList.Message(177006), info.ActivityId, info.ContactId), MonitoringLevel.Info);
          MonitoringLog(exc.ToString(), MonitoringLevel.Error);
        }
      }
    }

    // Runs whether or not an entry was created, and after creation, so the entry already exists
    // when CheckCampaign and the base handler run.
    CheckCampaign(info.CampaignId, info.ActivityId);
    base.PhoneContactOffered(info);

    // Raised after the base handler, so subscribers hear of a new contact only once the offer has
    // been handled; a contact seen before raises nothing here.
    if (!contactKnown)
    {
      OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
    }
  }

  protected override void ChatContactOffered(ChatContactOffered info)
  {
    bool contactKnown = m_ContactList.ContainsKey(info.ContactId);
    Inbound existing;

    // Chat offers without an activity id are logged at debug level and dropped entirely: no
    // campaign check, no base handling and no contact notification.
    if (info.ActivityId == null)
    {
      MonitoringLog(String.Format(m_MessageList.Message(178006), info.ContactId), MonitoringLevel.Debug);

      return;
    }

    // Same placeholder creation as for phone, but with chat media and its own log messages.
    if (!ac.TryGetValue(info.ActivityId, out existing))
    {
      MonitoringLog(String.Format(m_MessageList.Message(179006), info.ActivityId, info.ContactId), MonitoringLevel.Info);

      if (!string.IsNullOrEmpty(info.ActivityId))
      {
        try
        {
          ac.Add(info.ActivityId, new Inbound());
          ac[info.ActivityId].Id = info.ActivityId;
          ac[info.ActivityId].Description = m_MessageList.Message(20400);
          ac[info.ActivityId].CampaignId = info.CampaignId;
          ac[info.ActivityId].CampaignName = "";
          ac[info.ActivityId].MediaType = MediaType.Chat;

          MonitoringLog(m_MessageList.Message(21401), MonitoringLevel.Error);
          OnSupervisionItemAdded(new SupervisionEventArgs(info.ActivityId, SupervisionDataClass.Inbound));
          MonitoringLog(String.Format(m_MessageList.Message(180006), info.ActivityId, info.ContactId), MonitoringLevel.Info);
        }

        catch (Exception exc)
        {
          MonitoringLog(String.Format(m_MessageList.Message(181006), info.ActivityId, info.ContactId), MonitoringLevel.Info);
          MonitoringLog(exc.ToString(), MonitoringLevel.Error);
        }
      }
    }

    CheckCampaign(info.CampaignId, info.ActivityId);
    base.ChatContactOffered(info);

    if (!contactKnown)
    {
      OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
    }
  }

  protected override void EMailContactOffered(EMailContactOffered info)
  {
    bool contactKnown = m_ContactList.ContainsKey(info.ContactId);
    Inbound existing;

    // Follows the same steps as PhoneContactOffered, with e-mail media and its own log messages.
    if (!ac.TryGetValue(info.ActivityId, out existing))
    {
      MonitoringLog(String.Format(m_MessageList.Message(181106), info.ActivityId, info.ContactId), MonitoringLevel.Info);

      if (!string.IsNullOrEmpty(info.ActivityId))
      {
        try
        {
          ac.Add(info.ActivityId, new Inbound());
          ac[info.ActivityId].Id = info.ActivityId;
          ac[info.ActivityId].Description = m_MessageList.Message(20400);
          ac[info.ActivityId].CampaignId = info.CampaignId;
          ac[info.ActivityId].CampaignName = "";
          ac[info.ActivityId].MediaType = MediaType.EMail;

          MonitoringLog(m_MessageList.Message(21401), MonitoringLevel.Error);
          OnSupervisionItemAdded(new SupervisionEventArgs(info.ActivityId, SupervisionDataClass.Inbound));
          MonitoringLog(String.Format(m_MessageList.Message(182106), info.ActivityId, info.ContactId), MonitoringLevel.Info);
        }

        catch (Exception exc)
        {
          MonitoringLog(String.Format(m_MessageList.Message(183106), info.ActivityId, info.ContactId), MonitoringLevel.Info);
          MonitoringLog(exc.ToString(), MonitoringLevel.Error);
        }
      }
    }

    CheckCampaign(info.CampaignId, info.ActivityId);
    base.EMailContactOffered(info);

    if (!contactKnown)
    {
      OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
    }
  }

  protected override void StartIVR(StartIVR info)
  {
    // Only a contact already in m_ContactList before the base handler runs gets a realtime change
    // notification; a contact unknown at that point gets none.
    bool contactKnown = m_ContactList.ContainsKey(info.ContactId);

    base.StartIVR(info);

    if (contactKnown)
    {
      OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
    }
  }

  protected override void EventserverStateChange(EventserverStateChange info)
  {
    base.EventserverStateChange(info);

    // After the base handler has processed the state change, each agent still holding contacts is
    // passed to CleanAgentContacts with the event's server, site, timezone offset and UTC time.
    // Agents with no current contacts are skipped.
    foreach (AgentDescription ad in m_AgentList.Values)
    {
      if (ad.CurrentContacts.Count > 0)
      {
        CleanAgentContacts(ad, info.ServerId, info.SiteId, info.TimezoneOffset, info.UTCDateTime);
      }
    }
  }

  protected override void AgentSoftphoneNetworkInfo(AgentSoftphoneNetworkInfo info)
  {
    base.AgentSoftphoneNetworkInfo(info);
    // The agent is announced as changed, with realtime refresh, after the base handler has
    // processed the network info.
    OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
  }

  /// <summary>
  /// Adds one ended contact to the inbound activity's cumulative history: a received count and
  /// time, one end-state bucket, message totals, overflows and the SLA in-time count. It then
  /// recomputes both SLA ratios from the cumulative totals.
  /// </summary>
  void UpdateInboundHistory(Inbound inbound, ContactDescription contact)
  {
    // Set only for contacts that reached an agent or were transferred; it decides whether the
    // contact can count toward Sla_HandledInTime.
    bool handled = false;

    InboundHistory history = inbound.History;

    history.Receieved++;
    inbound.History.ReceievedTime += contact.TimeTotalContact;

    var state = ContactEndState(contact);

    // Most buckets add the contact's TimeTotalContact to a matching time total next to the count;
    // OverflowedContact only increments a count. None, ConsultationCall and unlisted states are
    // logged with message 184006 and change no bucket, though Receieved was already counted.
    switch (state)
    {
      case ContactState.None:
        MonitoringLog(String.Format(m_MessageList.Message(184006), contact.Parameters.ContactId, state.ToString()), MonitoringLevel.Error);
        break;
      case ContactState.EndInQueue:
      case ContactState.AfterSystemProcessing:
        inbound.History.EndInSystemProcessing++;
        inbound.History.EndInSystemProcessingTime += contact.TimeTotalContact;
        break;
      case ContactState.EndInIVR:
        inbound.History.EndInIvr++;
        inbound.History.EndInIvrTime += contact.TimeTotalContact;
        // An IVR end with DisconnectReasons equal to 909 counts as an IVR finish, and any other
        // value as an IVR abandon; both also count in EndInIvr.
        if (contact.Parameters.DisconnectReasons == 909)
        {
          inbound.History.IvrFinish++;
          inbound.History.IvrFinishTime += contact.TimeTotalContact;
        }

        else
        {
          inbound.History.IvrAbandon++;
          inbound.History.IvrAbandonTime += contact.TimeTotalContact;
        }
        break;
      case ContactState.IVRFinish:
        inbound.History.EndInIvr++;
        inbound.History.EndInIvrTime += contact.TimeTotalContact;
        inbound.History.IvrFinish++;
        inbound.History.IvrFinishTime += contact.TimeTotalContact;
        break;
      // This state counts in Abandoned rather than IvrAbandon, and Abandoned is part of totalCount
      // for the ratios below.
      case ContactState.IVRAbandon:
        inbound.History.Abandoned++;
        inbound.History.AbandonedTime += contact.TimeTotalContact;
        break;
      case ContactState.HandledByAgent:
      case ContactState.SplittedToAgent:
        inbound.History.HandledByAgent++;
        handled = true;
        inbound.History.HandledByAgentTime += contact.TimeTotalContact;

        // sWaitInQueue puts each handled contact into exactly one of Waiting or Direct, next to
        // the HandledByAgent count added above.
        if (contact.sWaitInQueue)
        {
          inbound.History.Waiting++;
          inbound.History.WaitingTime += contact.TimeTotalContact;
        }

        else
        {
          inbound.History.Direct++;
          inbound.History.DirectTime += contact.TimeTotalContact;
        }
        break;
      case ContactState.Transfer:
      case ContactState.TransferExternal:
        handled = true;
        inbound.History.Transfer++;
        inbound.History.TransferTime += contact.TimeTotalContact;
        break;
      case ContactState.Closed:
        inbound.History.Closed++;
        inbound.History.ClosedTime += contact.TimeTotalContact;
        break;
      case ContactState.OverflowedContact:
        inbound.History.OverflowedContact++;
        break;
      case ContactState.ConsultationCall:
        MonitoringLog(String.Format(m_MessageList.Message(184006), contact.Parameters.ContactId, state.ToString()), MonitoringLevel.Error);
        break;
      default:
        MonitoringLog(String.Format(m_MessageList.Message(184006), contact.Parameters.ContactId, state.ToString()), MonitoringLevel.Error);
        break;
    }

    // The contact's message counts are subtracted from the realtime totals and added to history,
    // so they move from one to the other instead of being counted twice.
    inbound.RealTime.ContactMsgSend -= contact.ContactMsgSend;
    inbound.RealTime.ContactMsgReceived -= contact.ContactMsgReceived;

    inbound.History.ContactMsgSend += contact.ContactMsgSend;
    inbound.History.ContactMsgReceived += contact.ContactMsgReceived;

    // OverflowedCount adds every entry of the contact's overflow list, so one contact overflowed
    // three times adds 3, apart from the OverflowedContact bucket above.
    if (contact.OverflowList.Count > 0)
    {
      inbound.History.OverflowedCount += contact.OverflowList.Count;
    }

    // With Sla_Mode above zero, a handled contact counts as in time only if its queue time is at
    // most Sla_Time: 18 against 20 adds 1, 25 adds 0. Otherwise every handled contact counts as in
    // time.
    if (inbound.Sla_Mode > 0)
    {
      if (handled)
      {
        inbound.History.Sla_HandledInTime += contact.GetTimeQueue(m_Config.CalculateQueueTimeUseContact) <= inbound.Sla_Time ? 1 : 0;
      }
    }

    else if (handled)
      inbound.History.Sla_HandledInTime++;

    // Both ratios use the cumulative history, not just this contact, and are scaled so that
    // 10000000 means all; the int cast truncates, so 1 of 3 gives 3333333.
    int handledCount = inbound.History.HandledByAgent + inbound.History.Transfer;
    int totalCount = inbound.History.HandledByAgent + inbound.History.Abandoned + inbound.History.Transfer + (inbound.Sla_IncludeOverflow ? inbound.History.OverflowedCount : 0);

    // With nothing counted yet, both ratios are set to the full-scale value instead of dividing by
    // zero.
    if (totalCount == 0)
    {
      inbound.History.Sla_RatioToHandle = 10000000;
      inbound.History.Sla_RatioHandledInTime = 10000000;
    }

    else
    {
      // Example: HandledByAgent 6, Transfer 2, Abandoned 2 and overflow excluded give 8 of 10, so
      // 8 * 1e7 / 10 = 8000000. With Sla_HandledInTime 6 the in-time ratio is 6 * 1e7 / 8 =
      // 7500000.
      inbound.History.Sla_RatioToHandle = (int)(handledCount * 1e7 / totalCount);

      // When contacts were counted but none handled, the in-time ratio is 0 instead of a division
      // by zero.
      if (handledCount > 0)
      {
        inbound.History.Sla_RatioHandledInTime = (int)(inbound.History.Sla_HandledInTime * 1e7 / handledCount);
      }

      else
        inbound.History.Sla_RatioHandledInTime = 0;
    }

    // Runs for every contact, including those whose end state was only logged.
    UpdateProductionStatistics(contact);
  }

  /// <summary>
  /// Outbound counterpart of UpdateInboundHistory. It counts the dial and its time, one end-state
  /// bucket and overflows, but keeps no message totals and no SLA figures.
  /// </summary>
  void UpdateOutboundHistory(Outbound outbound, ContactDescription contact)
  {
    ContactState state;
    OutboundHistory history = outbound.History;

    history.Dialed++;
    outbound.History.DialedTime += contact.TimeTotalContact;

    state = ContactEndState(contact);

    switch (state)
    {
      case ContactState.None:
        MonitoringLog(String.Format(m_MessageList.Message(186006), contact.Parameters.ContactId, state.ToString()), MonitoringLevel.Error);
        break;
      case ContactState.EndInQueue:
      case ContactState.AfterSystemProcessing:
        outbound.History.EndInSystemProcessing++;
        outbound.History.EndInSystemProcessingTime += contact.TimeTotalContact;
        break;
      // Unlike the inbound path, every IVR end here also counts as an IVR abandon, with no check
      // of the disconnect reason.
      case ContactState.EndInIVR:
        outbound.History.EndInIvr++;
        outbound.History.EndInIvrTime += contact.TimeTotalContact;
        outbound.History.IvrAbandon++;
        outbound.History.IvrAbandonTime += contact.TimeTotalContact;
        break;
      case ContactState.IVRFinish:
        outbound.History.EndInIvr++;
        outbound.History.EndInIvrTime += contact.TimeTotalContact;
        outbound.History.IvrFinish++;
        outbound.History.IvrFinishTime += contact.TimeTotalContact;
        break;
      case ContactState.IVRAbandon:
        outbound.History.Abandoned++;
        outbound.History.AbandonedTime += contact.TimeTotalContact;
        break;
      // Contacts that reached an agent count in ToAgent and in exactly one of Waiting or Direct,
      // chosen by sWaitInQueue.
      case ContactState.HandledByAgent:
      case ContactState.SplittedToAgent:
        outbound.History.ToAgent++;
        outbound.History.ToAgentTime += contact.TimeTotalContact;
        if (contact.sWaitInQueue)
        {
          outbound.History.Waiting++;
          outbound.History.WaitingTime += contact.TimeTotalContact;
        }

        else
        {
          outbound.History.Direct++;
          outbound.History.DirectTime += contact.TimeTotalContact;
        }
        break;
      case ContactState.Transfer:
      case ContactState.TransferExternal:
        outbound.History.Transfer++;
        outbound.History.TransferTime += contact.TimeTotalContact;
        break;
      case ContactState.OverflowedContact:
        outbound.History.OverflowedContact++;
        break;
      // InvalidState is logged with message 187006; Closed, ConsultationCall, None and unlisted
      // states use 186006. None of them changes a bucket.
      case ContactState.InvalidState:
        MonitoringLog(String.Format(m_MessageList.Message(187006), contact.Parameters.ContactId, state.ToString()), MonitoringLevel.Error);
        break;
      case ContactState.Closed:
        MonitoringLog(String.Format(m_MessageList.Message(186006), contact.Parameters.ContactId, state.ToString()), MonitoringLevel.Error);
        break;
      case ContactState.ConsultationCall:
        MonitoringLog(String.Format(m_MessageList.Message(186006), contact.Parameters.ContactId, state.ToString()), MonitoringLevel.Error);
        break;
      default:
        MonitoringLog(String.Format(m_MessageList.Message(186006), contact.Parameters.ContactId, state.ToString()), MonitoringLevel.Error);
        break;
    }

    if (contact.OverflowList.Count > 0)
    {
      outbound.History.OverflowedCount += contact.OverflowList.Count;
    }

    // Called whatever the end state, as in the inbound path.
    UpdateProductionStatistics(contact);
  }
}
}
