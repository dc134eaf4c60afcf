/*
 * Reads and writes a contact's data in the dispatcher, converting between its stored string
 * properties and the API models. Each getter asks the dispatcher for property names built from
 * naming enums, then reads each value from the returned array by that name's index. Each updater
 * collects only the properties the caller changed into name/value pairs, writes them in one
 * dispatcher call, then rereads the contact with the matching getter so the result shows the
 * stored state. Skill and language lists are stored as one space-separated string of triples,
 * which the updaters build and the getters split again.
 */
using ZalriRex.Dispatcher;
using Belnolia.Api.Admin;
using Belnolia.Api.Realtime.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnolia.Api.Realtime
{
    public class RealtimeContactApi : IRealtimeContactApi
    {
        /// <summary>
        /// Shared by every method here. All dispatcher reads and writes go through its Dispatcher,
        /// so it must be set before any call, which the constructor does.
        /// </summary>
        protected Api.ApiApplication m_ApiApp;

        public RealtimeContactApi(ApiApplication apiApplication)
        {
            this.m_ApiApp = apiApplication;
        }

        public Contact GetContact(string contactId)
        {
            // Requests every LegacyAtAtNaming property in enum order. The info array below is then
            // read by ToIndex positions, so the order of the names requested here matters.
            List<string> properties = new List<string>();
            foreach (LegacyAtAtNaming s in Enum.GetValues(typeof(LegacyAtAtNaming)))
                properties.Add(s.ToName());
            object[] info = this.m_ApiApp.Dispatcher.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, contactId, properties.ToArray());
            // A null result means the dispatcher returned nothing for this contact. The caller
            // gets null, not an empty Contact.
            if (info == null)
                return null;

            // Skills are stored as "Id Initial Final" triples, and Final may carry a decrease
            // duration in brackets. For example, "S1 10 5(30) S2 20 20" splits into six tokens. At
            // i=0 it gives S1 with 10, 5 and 30; at i=3 it gives S2 with 20, 20 and 0.
            string rawskill = info[LegacyAtAtNaming.Skills.ToIndex()] as string;
            List <SkillOrLanguage> skills = new List<SkillOrLanguage>();
            if (rawskill != null)
            {
                string[] formattedInfo = rawskill.Split(' ');
                // A single token, for example an empty string split into one empty entry, cannot
                // hold a triple. It is skipped, leaving the list empty.
                if (formattedInfo.Length > 1)
                {
                    // Steps three tokens at a time. If a trailing triple is incomplete, reading
                    // i+1 or i+2 throws IndexOutOfRangeException. The catch below swallows this,
                    // so that triple is dropped and the entries before it are kept.
                    for (int i = 0; i < formattedInfo.Length; i = i + 3)
                    {
                        try
                        {
                            // An empty token at an Id position, as produced by doubled spaces,
                            // adds nothing for that step. The loop still advances by three.
                            if (string.IsNullOrEmpty(formattedInfo[i]) == false)
                            {
                                if (formattedInfo[i + 2].Contains("("))
                                {
                                    // Splitting "5(30)" on both brackets with empty entries
                                    // removed gives ["5", "30"]. Index 0 becomes the final level
                                    // and index 1 the decrease duration.
                                    string[] levelAndDecreaseDuration = formattedInfo[i + 2].Split(new[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                                    skills.Add(new SkillOrLanguage
                                    {
                                        Id = formattedInfo[i],
                                        InitialLevel = float.Parse(formattedInfo[i + 1]),
                                        FinalLevel = float.Parse(levelAndDecreaseDuration[0]),
                                        DecreaseDuration = float.Parse(levelAndDecreaseDuration[1])
                                    });
                                }
                                else
                                {
                                    // Without brackets the third token is the final level alone.
                                    // DecreaseDuration is then 0, not null.
                                    skills.Add(new SkillOrLanguage
                                    {
                                        Id = formattedInfo[i],
                                        InitialLevel = float.Parse(formattedInfo[i + 1]),
                                        FinalLevel = float.Parse(formattedInfo[i + 2]),
                                        DecreaseDuration = 0
                                    });
                                }
                            }
                        }
                        catch
                        {
                            //no 3rd parameter means no reqexpolation
                        }
                    }
                }
            }

            // Languages use the same triple format and parsing as skills. The raw string is also
            // kept as Contact.Language below.
            string rawlan = info[LegacyAtAtNaming.Language.ToIndex()] as string;
            List<SkillOrLanguage> languages = new List<SkillOrLanguage>();
            if (rawlan != null)
            {
                string[] formattedInfo = rawlan.Split(' ');
                if (formattedInfo.Length > 1)
                {
                    for (int i = 0; i < formattedInfo.Length; i = i + 3)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(formattedInfo[i]) == false)
                            {
                                if (formattedInfo[i + 2].Contains("("))
                                {
                                    string[] levelAndDecreaseDuration = formattedInfo[i + 2].Split(new[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                                    languages.Add(new SkillOrLanguage
                                    {
                                        Id = formattedInfo[i],
                                        InitialLevel = float.Parse(formattedInfo[i + 1]),
                                        FinalLevel = float.Parse(levelAndDecreaseDuration[0]),
                                        DecreaseDuration = float.Parse(levelAndDecreaseDuration[1])
                                    });
                                }
                                else
                                {
                                    languages.Add(new SkillOrLanguage
                                    {
                                        Id = formattedInfo[i],
                                        InitialLevel = float.Parse(formattedInfo[i + 1]),
                                        FinalLevel = float.Parse(formattedInfo[i + 2]),
                                        DecreaseDuration = 0
                                    });

                                }
                            }
                        }
                        catch
                        {
                            //no 3rd parameter means no reqexpolation
                        }
                    }
                }
            }

            Contact contact = new Contact
            {
                ContactId = contactId,
                Language = rawlan,
                Skills = skills.ToArray(),
                Languages = languages.ToArray()
            };

            return contact;
        }

        public Contact UpdateContact(string contactId, ContactData data)
        {
            // Only properties reported as modified on data are written. Untouched fields keep
            // their stored values.
            IEnumerable<string> properties = ApiHelper.GetModifiedProperties(data);

            // Keys are dispatcher property names and values are the strings to store. Each name is
            // added at most once, so Dictionary.Add cannot see a duplicate key here.
            Dictionary<string, string> changes = new Dictionary<string, string>();
            if (properties.Contains("Skills"))
            {
                List<string> rawstring = new List<string>();
                foreach (SkillOrLanguageData skill in data.Skills)
                {
                    // Builds the same triple format that GetContact parses. For example, Id "S1",
                    // 10, 5 and duration 30 gives "S1 10 5(30)". With a null duration it gives "S1
                    // 10 5", which reads back with duration 0.
                    rawstring.Add(string.Format("{0} {1} {2}{3}", skill.Id, skill.InitialLevel, skill.FinalLevel, skill.DecreaseDuration == null ? string.Empty : "(" + skill.DecreaseDuration.ToString() + ")"));
                }

                // Triples are joined by single spaces, so the getter can split on ' ' and step by
                // three.
                changes.Add(LegacyAtAtNaming.Skills.ToName(), string.Join(" ", rawstring));
            }
            if (properties.Contains("Languages"))
            {
                List<string> rawstring = new List<string>();
                foreach (SkillOrLanguageData lan in data.Languages)
                {
                    rawstring.Add(string.Format("{0} {1} {2}{3}", lan.Id, lan.InitialLevel, lan.FinalLevel, lan.DecreaseDuration == null ? string.Empty : "(" + lan.DecreaseDuration.ToString() + ")"));
                }

                changes.Add(LegacyAtAtNaming.Language.ToName(), string.Join(" ", rawstring));
            }

            // The key and value arrays come from the same dictionary, so their orders line up pair
            // by pair. On a failed write the method returns null without rereading.
            if (m_ApiApp.Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, contactId, changes.Keys.ToArray(), changes.Values.ToArray()) == false)
                return null;

            // Rereads the contact so the caller sees the values as stored and parsed, not the
            // request data.
            return this.GetContact(contactId);
        }

        public ContactIvr GetContactIvr(string contactId)
        {
            // Requests every LegacyCRIVIRNaming property first and every LegacyXCRNaming property
            // after them. The info lookups below rely on ToIndex matching this combined order.
            List<string> properties = new List<string>();
            foreach (LegacyCRIVIRNaming s in Enum.GetValues(typeof(LegacyCRIVIRNaming)))
                properties.Add(s.ToName());
            foreach (LegacyXCRNaming s in Enum.GetValues(typeof(LegacyXCRNaming)))
                properties.Add(s.ToName());
            object[] info = this.m_ApiApp.Dispatcher.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, contactId, properties.ToArray());
            if (info == null)
                return null;

            // Each TryParse leaves its output at 0 when the value is missing or not numeric.
            // Value, Profit and WaitDuration therefore read 0 rather than failing.
            int value;
            int.TryParse(info[LegacyCRIVIRNaming.CRIVRpositive.ToIndex()] as string, out value);
            float profit;
            // The local named profit holds the CRIVRwait value and the one named wait holds
            // CRIVRprof. The assignments further down reverse them, so Profit gets CRIVRprof and
            // WaitDuration gets CRIVRwait.
            float.TryParse(info[LegacyCRIVIRNaming.CRIVRwait.ToIndex()] as string, out profit);
            float wait;
            float.TryParse(info[LegacyCRIVIRNaming.CRIVRprof.ToIndex()] as string, out wait);
            IvrState state = IvrState.Unknown;
            int rawstate;
            // A stored integer is cast directly to IvrState, even if it matches no named member. A
            // missing or non-numeric value leaves the state as Unknown.
            if (int.TryParse(info[LegacyCRIVIRNaming.CRIVRstate.ToIndex()] as string, out rawstate))
                state = (IvrState)rawstate;

            // Parsed with the same triple rules as in GetContact.
            string rawskill = info[LegacyCRIVIRNaming.CRIVRskills.ToIndex()] as string;
            List<SkillOrLanguage> skills = new List<SkillOrLanguage>();
            if (rawskill != null)
            {
                string[] formattedInfo = rawskill.Split(' ');
                if (formattedInfo.Length > 1)
                {
                    for (int i = 0; i < formattedInfo.Length; i = i + 3)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(formattedInfo[i]) == false)
                            {
                                if (formattedInfo[i + 2].Contains("("))
                                {
                                    string[] levelAndDecreaseDuration = formattedInfo[i + 2].Split(new[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                                    skills.Add(new SkillOrLanguage
                                    {
                                        Id = formattedInfo[i],
                                        InitialLevel = float.Parse(formattedInfo[i + 1]),
                                        FinalLevel = float.Parse(levelAndDecreaseDuration[0]),
                                        DecreaseDuration = float.Parse(levelAndDecreaseDuration[1])
                                    });
                                }
                                else
                                {
                                    skills.Add(new SkillOrLanguage
                                    {
                                        Id = formattedInfo[i],
                                        InitialLevel = float.Parse(formattedInfo[i + 1]),
                                        FinalLevel = float.Parse(formattedInfo[i + 2]),
                                        DecreaseDuration = 0
                                    });
                                }
                            }
                        }
                        catch
                        {
                            //no 3rd parameter means no reqexpolation
                        }
                    }
                }
            }

            // Same triple format as the skills above.
            string rawlan = info[LegacyCRIVIRNaming.CRIVRlan.ToIndex()] as string;
            List<SkillOrLanguage> languages = new List<SkillOrLanguage>();
            if (rawlan != null)
            {
                string[] formattedInfo = rawlan.Split(' ');
                if (formattedInfo.Length > 1)
                {
                    for (int i = 0; i < formattedInfo.Length; i = i + 3)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(formattedInfo[i]) == false)
                            {
                                if (formattedInfo[i + 2].Contains("("))
                                {
                                    string[] levelAndDecreaseDuration = formattedInfo[i + 2].Split(new[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                                    languages.Add(new SkillOrLanguage
                                    {
                                        Id = formattedInfo[i],
                                        InitialLevel = float.Parse(formattedInfo[i + 1]),
                                        FinalLevel = float.Parse(levelAndDecreaseDuration[0]),
                                        DecreaseDuration = float.Parse(levelAndDecreaseDuration[1])
                                    });
                                }
                                else
                                {
                                    languages.Add(new SkillOrLanguage
                                    {
                                        Id = formattedInfo[i],
                                        InitialLevel = float.Parse(formattedInfo[i + 1]),
                                        FinalLevel = float.Parse(formattedInfo[i + 2]),
                                        DecreaseDuration = 0
                                    });

                                }
                            }
                        }
                        catch
                        {
                            //no 3rd parameter means no reqexpolation
                        }
                    }
                }
            }

            IVRCallbackSettings callback = null;
            // Callback settings are built only when at least one callback property exists. The
            // three text fields count only when stored as strings, while the enqueue flag counts
            // when it is non-null. Otherwise Callback stays null.
            if (info[LegacyCRIVIRNaming.CRIVRcallbackNr.ToIndex()] is string || info[LegacyCRIVIRNaming.CRIVRcallbackDate.ToIndex()] is string || info[LegacyCRIVIRNaming.CRIVRcallbackTime.ToIndex()] is string || info[LegacyCRIVIRNaming.CRIVRenqueue.ToIndex()] != null)
            {
                // UseEnqueuedCallback is true whenever the enqueue property has any value and null
                // otherwise. It is never false.
                bool? useEnqueue = null;
                if (info[LegacyCRIVIRNaming.CRIVRenqueue.ToIndex()] != null)
                    useEnqueue = true;

                callback = new IVRCallbackSettings
                {
                    DestinationNumber = info[LegacyCRIVIRNaming.CRIVRcallbackNr.ToIndex()] as string,
                    Date = info[LegacyCRIVIRNaming.CRIVRcallbackDate.ToIndex()] as string,
                    Time = info[LegacyCRIVIRNaming.CRIVRcallbackTime.ToIndex()] as string,
                    UseEnqueuedCallback = useEnqueue
                };
            }

            PlanningSettings planning = null;
            // Planning settings exist only when a planning value is stored. Without it, the
            // closed-action properties are not read at all.
            if (info[LegacyCRIVIRNaming.CRIVRplanning.ToIndex()] != null)
            {
                planning = new PlanningSettings
                {
                    Planning = info[LegacyCRIVIRNaming.CRIVRplanning.ToIndex()] as string,
                    ClosedAction = info[LegacyCRIVIRNaming.CRIVRclosedActionType.ToIndex()] != null ? (PlanningOverflowAction?)Enum.Parse(typeof(PlanningOverflowAction), info[LegacyCRIVIRNaming.CRIVRclosedActionType.ToIndex()] as string) : null,
                    ActionParameter = info[LegacyCRIVIRNaming.CRIVRclosedActionParam.ToIndex()] as string,
                    RerouteMessage = info[LegacyCRIVIRNaming.CRIVRclosedActionRerouteParam.ToIndex()] as string,
                };
            }

            IvrOverflowSettings overflow = null;
            // Overflow settings exist only when the force-overflow property is stored. That value
            // must parse as a boolean, such as the "True" or "False" that bool.ToString writes.
            if (info[LegacyCRIVIRNaming.CRIVRoverflow.ToIndex()] != null)
            {
                overflow = new IvrOverflowSettings
                {
                    ForceOverflow = bool.Parse(info[LegacyCRIVIRNaming.CRIVRoverflow.ToIndex()].ToString()),
                    OverflowAction = info[LegacyCRIVIRNaming.CRIVRoverflowActionType.ToIndex()] != null ? (PlanningOverflowAction?)Enum.Parse(typeof(PlanningOverflowAction), info[LegacyCRIVIRNaming.CRIVRoverflowActionType.ToIndex()] as string) : null,
                    ActionParameter = info[LegacyCRIVIRNaming.CRIVRoverflowActionParam.ToIndex()] as string,
                    RerouteMessage = info[LegacyCRIVIRNaming.CRIVRoverflowActionRerouteParam.ToIndex()] as string,
                };
            }

            ContactIvr contact = new ContactIvr
            {
                ContactId = contactId,
                Value = value,
                Queue = info[LegacyCRIVIRNaming.CRIVRqueue.ToIndex()] as string,
                Voicemail = info[LegacyCRIVIRNaming.CRIVRVoicemail.ToIndex()] as string,
                Callback = callback,
                CheckPlanning = planning,
                Overflow = overflow,
                DtmfActivatedOverflow = info[LegacyCRIVIRNaming.CRIVRlqd.ToIndex()] as string,
                Profit = wait,
                WaitDuration = profit,
                Activity = info[LegacyCRIVIRNaming.CRIVRactivity.ToIndex()] as string,
                WaitMusic = info[LegacyCRIVIRNaming.CRIVRmusic.ToIndex()] as string,
                State = state,
                Skills = skills.ToArray(),
                Languages = languages.ToArray(),
                Parameters = new IvrParameters
                {
                    ActivityLanguage = info[LegacyXCRNaming.actlan.ToIndex()] as string,
                    CallId = info[LegacyXCRNaming.cid.ToIndex()] as string,
                    CarrierCode = info[LegacyXCRNaming.prov.ToIndex()] as string,
                    Channel = info[LegacyXCRNaming.mon.ToIndex()] as string,
                    Activity = info[LegacyXCRNaming.act.ToIndex()] as string,
                    Ani = info[LegacyXCRNaming.ani.ToIndex()] as string,
                    Dnis = info[LegacyXCRNaming.dnis.ToIndex()] as string,
                    AccountCode = info[LegacyXCRNaming.acc.ToIndex()] as string,
                    IvrConfig = info[LegacyXCRNaming.ivrcfg.ToIndex()] as string,
                    Language = info[LegacyXCRNaming.lan.ToIndex()] as string,
                    Ivr = info[LegacyXCRNaming.ivr.ToIndex()] as string,
                    PreviousActivity = info[LegacyXCRNaming.prevact.ToIndex()] as string,
                    RelatedContactId = info[LegacyXCRNaming.prevcon.ToIndex()] as string,
                }
            };

            // Any non-null stored value, whatever it is, reads as true. When the property is
            // absent the result is null.
            if (info[LegacyCRIVIRNaming.CRIVRdrop.ToIndex()] == null)
                contact.HangupCall = null;
            else
                contact.HangupCall = true;

            // Uses the same presence rule as HangupCall: any stored value means true.
            if (info[LegacyCRIVIRNaming.CRIVRletdrop.ToIndex()] == null)
                contact.HangupAllowed = null;
            else
                contact.HangupAllowed = true;

            return contact;
        }

        public ContactIvr UpdateContactIvr(string contactId, ContactIvrData data)
        {
            IEnumerable<string> properties = ApiHelper.GetModifiedProperties(data);

            Dictionary<string, string> changes = new Dictionary<string, string>();
            if (properties.Contains("Queue"))
                changes.Add(LegacyCRIVIRNaming.CRIVRqueue.ToName(), data.Queue);
            if (properties.Contains("Voicemail"))
                changes.Add(LegacyCRIVIRNaming.CRIVRVoicemail.ToName(), data.Voicemail);
            if (properties.Contains("Value"))
            {
                // A null Value is written as "0", which GetContactIvr reads back as 0.
                if (data.Value.HasValue)
                    changes.Add(LegacyCRIVIRNaming.CRIVRpositive.ToName(), data.Value.Value.ToString());
                else
                    changes.Add(LegacyCRIVIRNaming.CRIVRpositive.ToName(), "0");
            }
            if (properties.Contains("LogEntry"))
                changes.Add(LegacyCRIVIRNaming.CRIVRmenu.ToName(), data.LogEntry);
            if (properties.Contains("DtmfActivatedOverflow"))
                changes.Add(LegacyCRIVIRNaming.CRIVRlqd.ToName(), data.DtmfActivatedOverflow);
            if (properties.Contains("Activity"))
                changes.Add(LegacyCRIVIRNaming.CRIVRactivity.ToName(), data.Activity);
            if (properties.Contains("WaitMusic"))
                changes.Add(LegacyCRIVIRNaming.CRIVRmusic.ToName(), data.WaitMusic);

            if (properties.Contains("HangupCall"))
            {
                // Only an explicit true writes "1". False or null writes a null value, and the
                // getter then reports null rather than false.
                if (data.HangupCall.HasValue && data.HangupCall.Value)
                    changes.Add(LegacyCRIVIRNaming.CRIVRdrop.ToName(), "1");
                else
                    changes.Add(LegacyCRIVIRNaming.CRIVRdrop.ToName(), null);
            }
            if (properties.Contains("HangupAllowed"))
            {
                if (data.HangupAllowed.HasValue && data.HangupAllowed.Value)
                    changes.Add(LegacyCRIVIRNaming.CRIVRletdrop.ToName(), "1");
                else
                    changes.Add(LegacyCRIVIRNaming.CRIVRletdrop.ToName(), null);
            }

            // Callback sub-properties are matched by dotted paths, so each one can be changed
            // without touching the others.
            if (properties.Contains("Callback.DestinationNumber"))
                changes.Add(LegacyCRIVIRNaming.CRIVRcallbackNr.ToName(), data.Callback.DestinationNumber);
            if (properties.Contains("Callback.Date"))
                changes.Add(LegacyCRIVIRNaming.CRIVRcallbackDate.ToName(), data.Callback.Date);
            if (properties.Contains("Callback.Time"))
                changes.Add(LegacyCRIVIRNaming.CRIVRcallbackTime.ToName(), data.Callback.Time);
            if (properties.Contains("Callback.UseEnqueuedCallback"))
            {
                // Follows the same "1"-or-null rule as the hangup flags.
                if (data.Callback.UseEnqueuedCallback.HasValue && data.Callback.UseEnqueuedCallback.Value)
                    changes.Add(LegacyCRIVIRNaming.CRIVRenqueue.ToName(), "1");
                else
                    changes.Add(LegacyCRIVIRNaming.CRIVRenqueue.ToName(), null);
            }

            if (properties.Contains("Profit"))
                changes.Add(LegacyCRIVIRNaming.CRIVRprof.ToName(), data.Profit.ToString());
            if (properties.Contains("WaitDuration"))
                changes.Add(LegacyCRIVIRNaming.CRIVRwait.ToName(), data.WaitDuration.ToString());

            if (properties.Contains("State"))
            {
                // Only NotAllowed produces a write: it sets CRIVRend to "1" and CRIVRstate to that
                // state's integer value. Any other state adds nothing to the changes.
                switch (data.State)
                {
                    case IvrState.NotAllowed:
                        changes.Add(LegacyCRIVIRNaming.CRIVRend.ToName(), "1");
                        changes.Add(LegacyCRIVIRNaming.CRIVRstate.ToName(), ((int)IvrState.NotAllowed).ToString());
                        break;
                }
            }

            if (properties.Contains("Skills"))
            {
                List<string> rawstring = new List<string>();
                foreach (SkillOrLanguageData skill in data.Skills)
                {
                    // Writes the triple format that GetContactIvr parses, with the same example as
                    // in UpdateContact.
                    rawstring.Add(string.Format("{0} {1} {2}{3}", skill.Id, skill.InitialLevel, skill.FinalLevel, skill.DecreaseDuration == null ? string.Empty : "(" + skill.DecreaseDuration.ToString() + ")"));
                }

                changes.Add(LegacyCRIVIRNaming.CRIVRskills.ToName(), string.Join(" ", rawstring));
            }
            if (properties.Contains("Languages"))
            {
                List<string> rawstring = new List<string>();
                foreach (SkillOrLanguageData lan in data.Languages)
                {
                    rawstring.Add(string.Format("{0} {1} {2}{3}", lan.Id, lan.InitialLevel, lan.FinalLevel, lan.DecreaseDuration == null ? string.Empty : "(" + lan.DecreaseDuration.ToString() + ")"));
                }

                changes.Add(LegacyCRIVIRNaming.CRIVRlan.ToName(), string.Join(" ", rawstring));
            }

            if (properties.Contains("CheckPlanning.Planning"))
                changes.Add(LegacyCRIVIRNaming.CRIVRplanning.ToName(), data.CheckPlanning.Planning);
            // The action is written as its integer value. The getter turns it back into the enum
            // through Enum.Parse, which accepts numeric strings.
            if (properties.Contains("CheckPlanning.ClosedAction"))
                changes.Add(LegacyCRIVIRNaming.CRIVRclosedActionType.ToName(), ((int)data.CheckPlanning.ClosedAction.Value).ToString());
            if (properties.Contains("CheckPlanning.ActionParameter"))
                changes.Add(LegacyCRIVIRNaming.CRIVRclosedActionParam.ToName(), data.CheckPlanning.ActionParameter.ToString());
            if (properties.Contains("CheckPlanning.RerouteMessage"))
                changes.Add(LegacyCRIVIRNaming.CRIVRclosedActionRerouteParam.ToName(), data.CheckPlanning.RerouteMessage.ToString());

            if (properties.Contains("Overflow.ForceOverflow"))
                changes.Add(LegacyCRIVIRNaming.CRIVRoverflow.ToName(), data.Overflow.ForceOverflow.ToString());
            if (properties.Contains("Overflow.OverflowAction"))
                changes.Add(LegacyCRIVIRNaming.CRIVRoverflowActionType.ToName(), ((int)data.Overflow.OverflowAction.Value).ToString());
            if (properties.Contains("Overflow.ActionParameter"))
                changes.Add(LegacyCRIVIRNaming.CRIVRoverflowActionParam.ToName(), data.Overflow.ActionParameter.ToString());
            if (properties.Contains("Overflow.RerouteMessage"))
                changes.Add(LegacyCRIVIRNaming.CRIVRoverflowActionRerouteParam.ToName(), data.Overflow.RerouteMessage.ToString());

            // Unlike UpdateContact, the whole dictionary goes to a single dispatcher call. A false
            // result returns null and skips the reread.
            if (m_ApiApp.Dispatcher.UpdateContactProperties(contactId, changes) == false)
                return null;

            // Returns the stored state as GetContactIvr parses it, so values read back through the
            // getter's rules.
            return this.GetContactIvr(contactId);
        }

        public IEnumerable<ContactMetadata> GetContactMetadataList(string contactId)
        {
            try
            {
                // Lists every stored property of the contact. A null list is returned to the
                // caller as null.
                var list = m_ApiApp.Dispatcher.ListItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, contactId);
                if (list == null)
                    return null;

                Dictionary<string, object> dict = new Dictionary<string, object>();
                foreach (var item in list)
                {
                    // Keys with these prefixes are left out, so only free-form metadata remains.
                    if (item.Key.StartsWith("@@")
                        || item.Key.StartsWith("CRIVR")
                        || item.Key.StartsWith("x-cr-")
                        )
                        continue;

                    // The indexer overwrites rather than throws. A key that appears more than once
                    // keeps its last value.
                    dict[item.Key] = item.Value;
                }

                // Select is lazy, so each ContactMetadata is created when the caller enumerates,
                // from the dictionary built here.
                return dict.Select(z => { return new ContactMetadata { Key = z.Key, Value = z.Value }; });
            }
            catch
            {
                // Any exception gives null, the same result as a missing list. Callers cannot tell
                // the two apart.
                return null;
            }
        }

        public ContactMetadata GetContactMetadataItem(string contactId, string key)
        {
            try
            {
                // This overload takes a single key and yields one value. A null value means no
                // item, and the method then returns null.
                var item = m_ApiApp.Dispatcher.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, contactId, key);
                if (item == null)
                    return null;

                return new ContactMetadata { Key = key, Value = item };
            }
            catch
            {
                return null;
            }
        }

        public ContactMetadata UpdateContactMetadataItem(string contactId, string key, object value)
        {
            try
            {
                // A failed write returns null, and so does any exception thrown inside the try.
                if (m_ApiApp.Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, contactId, key, value) == false)
                    return null;

                // Echoes the value passed in without reading it back from the dispatcher.
                return new ContactMetadata { Key = key, Value = value };
            }
            catch
            {
                return null;
            }
        }
    }
}
