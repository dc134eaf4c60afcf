/*
 * Folds one finished contact into the running production counters that the supervisor keeps.
 * UpdateProductionStatistics first looks up the contact's campaign in m_CampaignList. For voice
 * contacts it also looks up the inbound or outbound activity, and adds qualification and
 * connected-agent counts to each item it finds. It then walks the contact's agent history,
 * updating each known agent and every known team of that agent, and spreads each recorded action
 * duration across agent, teams, campaign and activity. Unknown ids and unexpected enum values go
 * to MonitoringLog at Error level rather than being thrown, and changes are announced through
 * OnSupervisionItemChanged.
 */
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Packets;
using ZalriRex.Packets.Supervision;
using ZalriRex.State;
using ZalriRex.Supervision;
using System;

namespace ZalriRex.Statistics
{
	public partial class StateMachineSupervisor : StateMachine
	{
		/// <summary>
		/// Applies one contact's outcome to every statistics holder it touches. It only calls
		/// add-style methods and increments, so processing the same contact twice counts its
		/// figures twice.
		/// </summary>
		private void UpdateProductionStatistics(ContactDescription contact)
		{
			// Declared outside the lookup so the per-action loop further down can also add
			// durations to the campaign. TryGetValue leaves it null when the campaign id is
			// unknown, and every later campaign step checks for null. A hit that stores a null
			// entry is guarded the same way.
			CampaignDescription campaignDescription = null;
			if (m_CampaignList.TryGetValue(contact.Parameters.CampaignId, out campaignDescription))
			{
				// Qualified contacts feed the qualification counters, while unqualified ones only
				// add one to NotQualifiedCount. The same block shape is repeated below for
				// inbound, outbound, agent and team.
				if (contact.IsQualified)
				{
					if (campaignDescription != null)
					{
						// A contact counts as completed only when its qualification has neither an
						// action nor a system mapping, and only then is its total contact time
						// added to CompletedContactsTime. QualifiedCount below grows for every
						// qualified contact regardless.
						if (contact.ContactQualification.Action == ContactQualificationAction.None && contact.ContactQualification.SystemMapping == ContactQualificationSystemMapping.None)
						{
							campaignDescription.Production.AddOneToValue(SupProduction.CompletedContacts);
							campaignDescription.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
						}
						campaignDescription.Production.AddOneToValue(SupProduction.QualifiedCount);
						if (contact.ContactQualification.Argued)
						{
							campaignDescription.Production.AddOneToValue(SupProduction.ArguedCount);
						}
						// Positive is a signed score. Above zero it adds to PositiveCount and
						// passes the score to PositiveSum; below zero it adds to NegativeCount and
						// passes the negative score to NegativeSum; zero touches neither. With a
						// score of -2, NegativeCount gains one and -2 is handed to NegativeSum.
						if (contact.ContactQualification.Positive > 0)
						{
							campaignDescription.Production.AddOneToValue(SupProduction.PositiveCount);
							campaignDescription.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
						}
						else if (contact.ContactQualification.Positive < 0)
						{
							campaignDescription.Production.AddOneToValue(SupProduction.NegativeCount);
							campaignDescription.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
						}
					}
				}
				else if (campaignDescription != null)
				{
					// A contact that is not qualified counts once here and adds nothing to
					// CompletedContactsTime or the score sums.
					campaignDescription.Production.AddOneToValue(SupProduction.NotQualifiedCount);
				}
				if (campaignDescription != null)
				{
					// Counts every connected entry of the agent history, including agents missing
					// from m_AgentList. Two connected agents on one contact add two to the
					// campaign's AgentHandledCount.
					foreach (ContactAgentActionList agentActionList in contact.HistoryAgentList)
					{
						if (agentActionList.Connected)
						{
							campaignDescription.Production.AddOneToValue(SupProduction.AgentHandledCount);
						}
					}
				}
			}
			else
			{
				// An unknown campaign id is logged with the campaign and contact ids. Processing
				// still goes on to the activity and the agents, and campaign action times are
				// skipped because campaignDescription stays null.
				MonitoringLog(string.Format(A.CO.A(26437), contact.Parameters.CampaignId, contact.Parameters.ContactId), MonitoringLevel.Error);
			}
			// Both stay null unless a voice contact finds its activity. Email, chat and other
			// media types therefore never feed inbound or outbound figures, and the per-action
			// branches later skip them. At most one of the two is set for any contact.
			Inbound inbound = null;
			Outbound outbound = null;
			// Only voice contacts are routed to an activity. Other media types leave the switch
			// without a log entry.
			switch (contact.Parameters.ContactType)
			{
			case MediaType.Voice:
				// Direction picks the dictionary. Inbound looks in m_InboundList; every other
				// direction, None included, looks in m_OutboundList under the same ActivityId.
				if (contact.Parameters.ContactDirection == ContactDirection.Inbound)
				{
					if (m_InboundList.TryGetValue(contact.Parameters.ActivityId, out inbound))
					{
						// Inbound figures follow the same rules as the campaign block above,
						// counting the same contact again at activity level.
						if (contact.IsQualified)
						{
							if (inbound != null)
							{
								if (contact.ContactQualification.Action == ContactQualificationAction.None && contact.ContactQualification.SystemMapping == ContactQualificationSystemMapping.None)
								{
									inbound.Production.AddOneToValue(SupProduction.CompletedContacts);
									inbound.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
								}
								inbound.Production.AddOneToValue(SupProduction.QualifiedCount);
								if (contact.ContactQualification.Argued)
								{
									inbound.Production.AddOneToValue(SupProduction.ArguedCount);
								}
								if (contact.ContactQualification.Positive > 0)
								{
									inbound.Production.AddOneToValue(SupProduction.PositiveCount);
									inbound.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
								}
								else if (contact.ContactQualification.Positive < 0)
								{
									inbound.Production.AddOneToValue(SupProduction.NegativeCount);
									inbound.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
								}
							}
						}
						else if (inbound != null)
						{
							inbound.Production.AddOneToValue(SupProduction.NotQualifiedCount);
						}
						if (inbound != null)
						{
							foreach (ContactAgentActionList agentActionList in contact.HistoryAgentList)
							{
								if (agentActionList.Connected)
								{
									inbound.Production.AddOneToValue(SupProduction.AgentHandledCount);
								}
							}
						}
					}
					else
					{
						// A missing inbound activity is logged with the activity and contact ids,
						// and inbound remains null for the rest of the method.
						MonitoringLog(string.Format(A.CO.A(26605), contact.Parameters.ActivityId, contact.Parameters.ContactId), MonitoringLevel.Error);
					}
				}
				else if (m_OutboundList.TryGetValue(contact.Parameters.ActivityId, out outbound))
				{
					// Outbound figures follow the same rules as the campaign and inbound blocks.
					if (contact.IsQualified)
					{
						if (outbound != null)
						{
							if (contact.ContactQualification.Action == ContactQualificationAction.None && contact.ContactQualification.SystemMapping == ContactQualificationSystemMapping.None)
							{
								outbound.Production.AddOneToValue(SupProduction.CompletedContacts);
								outbound.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
							}
							outbound.Production.AddOneToValue(SupProduction.QualifiedCount);
							if (contact.ContactQualification.Argued)
							{
								outbound.Production.AddOneToValue(SupProduction.ArguedCount);
							}
							if (contact.ContactQualification.Positive > 0)
							{
								outbound.Production.AddOneToValue(SupProduction.PositiveCount);
								outbound.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
							}
							else if (contact.ContactQualification.Positive < 0)
							{
								outbound.Production.AddOneToValue(SupProduction.NegativeCount);
								outbound.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
							}
						}
					}
					else if (outbound != null)
					{
						outbound.Production.AddOneToValue(SupProduction.NotQualifiedCount);
					}
					if (outbound != null)
					{
						foreach (ContactAgentActionList agentActionList in contact.HistoryAgentList)
						{
							if (agentActionList.Connected)
							{
								outbound.Production.AddOneToValue(SupProduction.AgentHandledCount);
							}
						}
					}
				}
				else
				{
					// Reached for a voice contact that is not inbound and whose activity id is not
					// in m_OutboundList.
					MonitoringLog(string.Format(A.CO.A(26787), contact.Parameters.ActivityId, contact.Parameters.ContactId), MonitoringLevel.Error);
				}
				break;
			}
			// Walks the agent history by index, treating each entry on its own. An agent listed
			// twice is therefore counted twice, and so are all of its teams.
			int agentIndex = 0;
			while (agentIndex < contact.HistoryAgentList.Count)
			{
				AgentDescription agent;
				// Entries whose AgentId has no AgentDescription are logged at the bottom of the
				// loop. They contribute nothing beyond the campaign and activity counts already
				// made.
				if (m_AgentList.TryGetValue(contact.HistoryAgentList[agentIndex].AgentId, out agent))
				{
					if (contact.IsQualified)
					{
						if (contact.ContactQualification.Action == ContactQualificationAction.None && contact.ContactQualification.SystemMapping == ContactQualificationSystemMapping.None)
						{
							agent.Production.AddOneToValue(SupProduction.CompletedContacts);
							agent.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
						}
						agent.Production.AddOneToValue(SupProduction.QualifiedCount);
						if (contact.ContactQualification.Argued)
						{
							agent.Production.AddOneToValue(SupProduction.ArguedCount);
						}
						if (contact.ContactQualification.Positive > 0)
						{
							agent.Production.AddOneToValue(SupProduction.PositiveCount);
							agent.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
						}
						else if (contact.ContactQualification.Positive < 0)
						{
							agent.Production.AddOneToValue(SupProduction.NegativeCount);
							agent.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
						}
						// Each team id on the agent is resolved through m_TeamList, and ids that
						// are not found are skipped without a log. A team receives the same
						// qualification counts as its agent and raises its own change event, so an
						// agent in three known teams raises three team events here.
						for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
						{
							TeamDescription team;
							if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
							{
								if (contact.ContactQualification.Action == ContactQualificationAction.None && contact.ContactQualification.SystemMapping == ContactQualificationSystemMapping.None)
								{
									team.Production.AddOneToValue(SupProduction.CompletedContacts);
									team.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
								}
								team.Production.AddOneToValue(SupProduction.QualifiedCount);
								if (contact.ContactQualification.Argued)
								{
									team.Production.AddOneToValue(SupProduction.ArguedCount);
								}
								if (contact.ContactQualification.Positive > 0)
								{
									team.Production.AddOneToValue(SupProduction.PositiveCount);
									team.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
								}
								else if (contact.ContactQualification.Positive < 0)
								{
									team.Production.AddOneToValue(SupProduction.NegativeCount);
									team.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
								}
								OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
							}
						}
					}
					else
					{
						// Unqualified contacts add NotQualifiedCount to the agent and to each of
						// its known teams, each of which raises a change event.
						agent.Production.AddOneToValue(SupProduction.NotQualifiedCount);
						for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
						{
							TeamDescription team;
							if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
							{
								team.Production.AddOneToValue(SupProduction.NotQualifiedCount);
								OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
							}
						}
					}
					// Only connected agents count as having handled the contact. They add to
					// AgentHandledCount and to the SupervisionHistory totals, which are also kept
					// per media type and, for voice, per direction. Team production never receives
					// AgentHandledCount.
					if (contact.HistoryAgentList[agentIndex].Connected)
					{
						agent.Production.AddOneToValue(SupProduction.AgentHandledCount);
						// The overall handled count and time grow for every connected entry
						// whatever the media type, and use the contact's total time rather than
						// the agent's own action durations.
						agent.SupervisionHistory.ContactHandled++;
						agent.SupervisionHistory.ContactHandledTime += contact.TimeTotalContact;
						// Undefined media and a None or unknown voice direction are logged instead
						// of counted. Because ContactHandled and ContactHandledTime were already
						// raised, the per-type totals can add up to less than the overall ones.
						switch (contact.Parameters.ContactType)
						{
						case MediaType.Undefined:
							MonitoringLog(string.Format(A.CO.A(26973), contact.Parameters.ContactId), MonitoringLevel.Error);
							break;
						case MediaType.Voice:
							switch (contact.Parameters.ContactDirection)
							{
							case ContactDirection.None:
								MonitoringLog(string.Format(A.CO.A(27103), contact.Parameters.ContactId), MonitoringLevel.Error);
								break;
							case ContactDirection.Inbound:
								agent.SupervisionHistory.ContactInboundHandled++;
								agent.SupervisionHistory.ContactInboundHandledTime += contact.TimeTotalContact;
								break;
							case ContactDirection.Outbound:
								agent.SupervisionHistory.ContactOutboundHandled++;
								agent.SupervisionHistory.ContactOutboundHandledTime += contact.TimeTotalContact;
								break;
							default:
								// Direction values other than None, Inbound and Outbound are
								// logged together with their name.
								MonitoringLog(string.Format(A.CO.A(27243), contact.Parameters.ContactId, contact.Parameters.ContactDirection.ToString()), MonitoringLevel.Error);
								break;
							}
							break;
						case MediaType.Email:
							agent.SupervisionHistory.ContactEMailHandled++;
							agent.SupervisionHistory.ContactEMailHandledTime += contact.TimeTotalContact;
							break;
						case MediaType.Chat:
							agent.SupervisionHistory.ContactChatHandled++;
							agent.SupervisionHistory.ContactChatHandledTime += contact.TimeTotalContact;
							break;
						default:
							// Media types other than Undefined, Voice, Email and Chat are logged
							// with their name, after the overall totals were already increased.
							MonitoringLog(string.Format(A.CO.A(27385), contact.Parameters.ContactId, contact.Parameters.ContactType.ToString()), MonitoringLevel.Error);
							break;
						}
					}
					// Each recorded action adds its Duration to the time counter for that action
					// kind. This runs for every known agent in the history, connected or not.
					for (int actionIndex = 0; actionIndex < contact.HistoryAgentList[agentIndex].History.Count; actionIndex++)
					{
						// Items are read in list order. Order does not change the totals, since
						// each item only adds its own Duration.
						ContactAgentActionItem contactAgentActionItem = contact.HistoryAgentList[agentIndex].History[actionIndex];
						switch (contactAgentActionItem.Value)
						{
						case AgentContactAction.AgentUndefined:
							MonitoringLog(string.Format(A.CO.A(27517), contactAgentActionItem.Value.ToString(), agent.Parameters.AgentId, contact.Parameters.ContactId), MonitoringLevel.Error);
							break;
						// Dialing time goes to the agent, to each known team, and to whichever of
						// campaign, outbound and inbound were found earlier. At most one of
						// outbound and inbound is non-null here.
						case AgentContactAction.Dialing:
						{
							agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionTime);
							for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
							{
								TeamDescription team;
								if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
								{
									team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionTime);
									OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
								}
							}
							// Campaign time is added once per dialing item of every known agent.
							// Two agents each dialing for 10 add 20 to the campaign's
							// DialingActionTime.
							if (campaignDescription != null)
							{
								campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionTime);
							}
							if (outbound != null)
							{
								outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionTime);
							}
							if (inbound != null)
							{
								inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionTime);
							}
							// For qualified contacts the same duration is also split into argued,
							// positive and negative buckets. An argued contact with a positive
							// score adds to both the Arg and the Pos time, while a score of zero
							// adds to neither Pos nor Neg.
							if (contact.IsQualified)
							{
								if (contact.ContactQualification.Argued)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionArgTime);
								}
								if (contact.ContactQualification.Positive > 0)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionPosTime);
								}
								else if (contact.ContactQualification.Positive < 0)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionNegTime);
								}
								// Each known team raises a second change event here, after the one
								// already raised for the plain dialing time.
								for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
								{
									TeamDescription team;
									if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
									{
										if (contact.ContactQualification.Argued)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionArgTime);
										}
										if (contact.ContactQualification.Positive > 0)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionPosTime);
										}
										else if (contact.ContactQualification.Positive < 0)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionNegTime);
										}
										OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
									}
								}
								if (campaignDescription != null)
								{
									if (contact.ContactQualification.Argued)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionNegTime);
									}
								}
								if (outbound != null)
								{
									if (contact.ContactQualification.Argued)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionNegTime);
									}
								}
								if (inbound != null)
								{
									if (contact.ContactQualification.Argued)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.DialingActionNegTime);
									}
								}
							}
							break;
						}
						// OnLine follows the Dialing pattern exactly, filling the OnlineAction
						// keys instead of the DialingAction ones.
						case AgentContactAction.OnLine:
						{
							agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionTime);
							for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
							{
								TeamDescription team;
								if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
								{
									team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionTime);
									OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
								}
							}
							if (campaignDescription != null)
							{
								campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionTime);
							}
							if (outbound != null)
							{
								outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionTime);
							}
							if (inbound != null)
							{
								inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionTime);
							}
							if (contact.IsQualified)
							{
								if (contact.ContactQualification.Argued)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionArgTime);
								}
								if (contact.ContactQualification.Positive > 0)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionPosTime);
								}
								else if (contact.ContactQualification.Positive < 0)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionNegTime);
								}
								for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
								{
									TeamDescription team;
									if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
									{
										if (contact.ContactQualification.Argued)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionArgTime);
										}
										if (contact.ContactQualification.Positive > 0)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionPosTime);
										}
										else if (contact.ContactQualification.Positive < 0)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionNegTime);
										}
										OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
									}
								}
								if (campaignDescription != null)
								{
									if (contact.ContactQualification.Argued)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionNegTime);
									}
								}
								if (outbound != null)
								{
									if (contact.ContactQualification.Argued)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionNegTime);
									}
								}
								if (inbound != null)
								{
									if (contact.ContactQualification.Argued)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnlineActionNegTime);
									}
								}
							}
							break;
						}
						// OnHold follows the same pattern with the OnHoldAction keys. An OnHold
						// item of Duration 30, for an agent in two known teams on a voice inbound
						// contact with a known campaign, adds 30 to OnHoldActionTime five times:
						// once on the agent, once on each team, once on the campaign and once on
						// the inbound activity.
						case AgentContactAction.OnHold:
						{
							agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionTime);
							for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
							{
								TeamDescription team;
								if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
								{
									team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionTime);
									OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
								}
							}
							if (campaignDescription != null)
							{
								campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionTime);
							}
							if (outbound != null)
							{
								outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionTime);
							}
							if (inbound != null)
							{
								inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionTime);
							}
							if (contact.IsQualified)
							{
								if (contact.ContactQualification.Argued)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionArgTime);
								}
								if (contact.ContactQualification.Positive > 0)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionPosTime);
								}
								else if (contact.ContactQualification.Positive < 0)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionNegTime);
								}
								for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
								{
									TeamDescription team;
									if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
									{
										if (contact.ContactQualification.Argued)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionArgTime);
										}
										if (contact.ContactQualification.Positive > 0)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionPosTime);
										}
										else if (contact.ContactQualification.Positive < 0)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionNegTime);
										}
										OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
									}
								}
								if (campaignDescription != null)
								{
									if (contact.ContactQualification.Argued)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionNegTime);
									}
								}
								if (outbound != null)
								{
									if (contact.ContactQualification.Argued)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionNegTime);
									}
								}
								if (inbound != null)
								{
									if (contact.ContactQualification.Argued)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.OnHoldActionNegTime);
									}
								}
							}
							break;
						}
						// WrapUp follows the same pattern with the WrapUpAction keys, including
						// the qualified split into Arg, Pos and Neg times.
						case AgentContactAction.WrapUp:
						{
							agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionTime);
							for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
							{
								TeamDescription team;
								if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
								{
									team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionTime);
									OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
								}
							}
							if (campaignDescription != null)
							{
								campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionTime);
							}
							if (outbound != null)
							{
								outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionTime);
							}
							if (inbound != null)
							{
								inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionTime);
							}
							if (contact.IsQualified)
							{
								if (contact.ContactQualification.Argued)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionArgTime);
								}
								if (contact.ContactQualification.Positive > 0)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionPosTime);
								}
								else if (contact.ContactQualification.Positive < 0)
								{
									agent.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionNegTime);
								}
								for (int teamIndex = 0; teamIndex < agent.Parameters.Teams.Count; teamIndex++)
								{
									TeamDescription team;
									if (m_TeamList.TryGetValue(agent.Parameters.Teams[teamIndex], out team))
									{
										if (contact.ContactQualification.Argued)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionArgTime);
										}
										if (contact.ContactQualification.Positive > 0)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionPosTime);
										}
										else if (contact.ContactQualification.Positive < 0)
										{
											team.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionNegTime);
										}
										OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
									}
								}
								if (campaignDescription != null)
								{
									if (contact.ContactQualification.Argued)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										campaignDescription.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionNegTime);
									}
								}
								if (outbound != null)
								{
									if (contact.ContactQualification.Argued)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										outbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionNegTime);
									}
								}
								if (inbound != null)
								{
									if (contact.ContactQualification.Argued)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionArgTime);
									}
									if (contact.ContactQualification.Positive > 0)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionPosTime);
									}
									else if (contact.ContactQualification.Positive < 0)
									{
										inbound.Production.AddToValue(contactAgentActionItem.Duration, SupProduction.WrapUpActionNegTime);
									}
								}
							}
							break;
						}
						// Released and Disconnect items have no time counter. Both are logged with
						// the same message format, giving the action, the agent id and the contact
						// id.
						case AgentContactAction.Released:
							MonitoringLog(string.Format(A.CO.A(27673), contactAgentActionItem.Value.ToString(), agent.Parameters.AgentId, contact.Parameters.ContactId), MonitoringLevel.Error);
							break;
						case AgentContactAction.Disconnect:
							MonitoringLog(string.Format(A.CO.A(27673), contactAgentActionItem.Value.ToString(), agent.Parameters.AgentId, contact.Parameters.ContactId), MonitoringLevel.Error);
							break;
						// Any other action value is logged the same way under its own message, and
						// the loop moves on to the next item.
						default:
							MonitoringLog(string.Format(A.CO.A(27861), contactAgentActionItem.Value.ToString(), agent.Parameters.AgentId, contact.Parameters.ContactId), MonitoringLevel.Error);
							break;
						}
					}
					// One agent event is raised per known history entry, flagging both history and
					// production as changed. It comes after all of that entry's actions have been
					// applied.
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(agent.Parameters.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.History | SupervisionRefreshType.Production));
				}
				else
				{
					// The unknown agent id is logged with the contact id, and the loop still
					// advances to the next entry.
					MonitoringLog(string.Format(A.CO.A(28013), contact.HistoryAgentList[agentIndex].AgentId, contact.Parameters.ContactId), MonitoringLevel.Error);
				}
				agentIndex++;
			}
			// Campaign and activity events are raised once, at the end, so listeners see every
			// action time already added. Items that were not found raise nothing.
			if (campaignDescription != null)
			{
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(campaignDescription.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Production));
			}
			if (inbound != null)
			{
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Production));
			}
			if (outbound != null)
			{
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(outbound.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.Production));
			}
		}
	}
}
