/*
 * Groups the SIP calls of one CTI conversation and implements the ICtiConversation operations on
 * them: role lookups, hold and retrieve, make call, clear, transfer, conference, redirect and
 * recording. It keeps a list of SipCall objects and a SipParties collection that maps each call to
 * its SipParty, and most operations work by finding the right calls or parties and delegating to
 * them. Call and party state changes come in through EvtSipCallStateChanged and
 * EvtPartyStateChanged. The static HandleEvt* methods pass these to the controller as packed
 * object arrays. Reads and writes of the call list go through one ReaderWriterLock taken via
 * UACore helpers, and some operations copy the list under the read lock and then work on the copy.
 * Recording shares a process-wide cache of recorder manager objects between all conversations and
 * keeps a per-conversation start/stop count, so nested requests only reach the recorder when the
 * count allows it.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.SipServer
{
    using Server = ZalriRex.ApplicationServer;

    /// <summary>
    /// A conversation registers itself with UACore when it is constructed and asks UACore to drop
    /// it in RemoveCall once its last call is gone. Between those points calls join through AddCall
    /// and leave through RemoveCall. Each joining call gets a party number from m_Sequence, and
    /// after every change the public sequence numbers and the single-party timer are recomputed.
    /// </summary>
    public class SipConversation : ICtiConversation
    {
        /// <summary>
        /// Guards m_SipCalls. Each use is paired: UACore.LockRead/LockWrite with a tag string, then
        /// UnlockRead/UnlockWrite in a finally block with the same tag. A changed or mismatched tag
        /// in one half of a pair would break that pairing, so edit both together.
        /// </summary>
        private ReaderWriterLock m_SipCallsSyncObject = new ReaderWriterLock();
        /// <summary>
        /// Taken from the initial call in the constructor and never replaced afterwards. It
        /// supplies settings, device and resource lookups, the controller lookup, dispatcher
        /// publishing and the transfer bookkeeping used by EvtSipCallStateChanged and Transfer.
        /// </summary>
        private UACore m_Core;
        private Server.ICtiController m_Controller;
        /// <summary>
        /// Local time when the instance was created; exposed read-only through CreationTime.
        /// </summary>
        private DateTime m_CreationTime = DateTime.Now;
        /// <summary>
        /// DateTime.MaxValue means the conversation is not in the single-party state.
        /// CheckPublicSequenceNumbers sets it to the current time when exactly one party remains
        /// and back to MaxValue otherwise, and VerifyMonoParty measures the elapsed time from it.
        /// The constructor does not touch it, so a new one-call conversation is not timed until a
        /// call is added or removed.
        /// </summary>
        private DateTime m_TimeMonoParty = DateTime.MaxValue;
        /// <summary>
        /// Kept in insertion order. GetRelatedSipCall(ICtiParty) scans it from the end and most
        /// other lookups scan from the start, so the order decides which call wins when several
        /// match.
        /// </summary>
        private List<SipCall> m_SipCalls = new List<SipCall>();
        /// <summary>
        /// The conversation's key/value properties, such as "x-cr-rec" and "x-cr-con" read by the
        /// recording code. Every merge or reload republishes the full set to the dispatcher.
        /// </summary>
        private Server.ConversationProperties m_Properties = new Server.ConversationProperties();
        /// <summary>
        /// Maps each SipCall in m_SipCalls to its SipParty. Most lookups in this class go from a
        /// call in m_SipCalls to its party through this collection's indexer.
        /// </summary>
        private SipParties m_CtiParties = new SipParties();

        /// <summary>
        /// Per-conversation extra data such as the dispatcher id, the recording manager key and
        /// monitoring target. It uses its own concurrent dictionary, so it is not covered by
        /// m_SipCallsSyncObject. It is internal so other classes in the assembly can reach it
        /// directly.
        /// </summary>
        internal ConcurrentDictionary<Server.ConversationExtraData, object> m_UserData;
        private ICtiConversation m_ParentConversation = null;
        private string m_Id;
        /// <summary>
        /// Incremented with Interlocked for each added call and never decremented. The first party
        /// gets 1, and numbers are not reused within one conversation even after parties leave.
        /// </summary>
        private int m_Sequence;
        /// <summary>
        /// Set only by Clear(int) in this class and not reset here. Once it is set, AddCall logs
        /// and refuses new calls.
        /// </summary>
        private bool m_Clearing;
        /// <summary>
        /// Shared logger for every conversation, read once from AppDomain data by the static
        /// constructor.
        /// </summary>
        private static IMonitoring Monitoring;
        /// <summary>
        /// Static, so recorder manager objects are shared by all conversations. Keys are the
        /// recording URI from the device configuration concatenated with settings.ToString(), so
        /// the same URI with different settings yields separate managers. All access is inside
        /// lock(m_ManagerRecorders).
        /// </summary>
        private static SortedList<string, Server.IApplicationServerCustomObject> m_ManagerRecorders = new SortedList<string, Server.IApplicationServerCustomObject>();
        /// <summary>
        /// Nesting count of recording requests, adjusted with Interlocked by StartRecording and
        /// StopRecording. Starting only happens on the transition to 1, and stopping on the
        /// transition to 0, unless a forced mode overrides it.
        /// </summary>
        private int m_RecordingCount = 0;
        /// <summary>
        /// Next recording file index. It is 0 until the first start, when it is seeded with the
        /// caller's fileCounter. It goes up by one after each file that is actually started.
        /// </summary>
        private int m_RecordingSequence = 0;
        /// <summary>
        /// Set by a forcedstop in StopRecording and cleared when StartRecording actually starts a
        /// file. While it is true, a noforce start records again even if the count is above 1.
        /// </summary>
        private bool m_Suspended;

        /// <summary>
        /// The AppDomain slot "Monitoring" is shared with the hosting server. Any exception here is
        /// swallowed so that type initialization itself does not fail. Monitoring stays null if the
        /// slot is missing or holds an object that is not an IMonitoring.
        /// </summary>
        static SipConversation()
        {
            try
            {
                //We use shared objects thanks to the AppDomain data
                Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            }
            catch { }
        }

        /// <summary>
        /// Builds the conversation around its first call under the write lock. The call is added to
        /// the list, the core is taken from it, and the controller is either the given one or one
        /// obtained from the core for this instance. The conversation is then registered with the
        /// core, and the call gets party number 1 in m_CtiParties. The Id is a fresh GUID in "N"
        /// format, 32 hex digits without hyphens.
        /// </summary>
        public SipConversation(SipCall initialSipCall, Server.ICtiController controller)
        {
            m_Id = Guid.NewGuid().ToString("N");
            
            m_UserData = new ConcurrentDictionary<Server.ConversationExtraData, object>();
            UACore.LockWrite(m_SipCallsSyncObject, "F849D4A8-DE84-462E-ACC1-7E43E1E8849F", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                m_SipCalls.Add(initialSipCall);
                m_Core = initialSipCall.Core;
                // A null controller makes the core choose one. The core receives this conversation
                // already holding its first call but not yet registered or given a party.
                if (controller != null)
                    m_Controller = controller;
                else
                    m_Controller = m_Core.GetController(this);
                m_Core.AddConversation(this);
                int id = Interlocked.Increment(ref m_Sequence);
                // SipParties.Add returns false when it does not add the party, in which case no
                // party-added event is raised. EvtPartyAdded has an empty body in this class.
                if (m_CtiParties.Add(initialSipCall, id))
                    EvtPartyAdded(m_CtiParties[initialSipCall]);
            }
            finally
            {
                UACore.UnlockWrite(m_SipCallsSyncObject, "F849D4A8-DE84-462E-ACC1-7E43E1E8849F");
            }
        }

        public DateTime CreationTime
        {
            get { return m_CreationTime; }
        }

        public bool Clearing
        {
            get { return m_Clearing; }
        }

        public SipParties SipParties
        {
            get { return m_CtiParties; }
        }

        public string Id
        {
            get { return m_Id; }
        }

        public ICtiConversation ParentConversation
        {
            get { return m_ParentConversation; }
            set { m_ParentConversation = value; }
        }

        /// <summary>
        /// Counts calls that are Connected and are neither a hold server nor a conference bridge.
        /// It reports a real conference only above two such calls. Example: agent, customer and a
        /// consulted agent all connected through a bridge gives 3, which is true; after one leaves
        /// it is 2, which is false.
        /// </summary>
        public bool IsRealConference
        {
            get 
            {
                int pcount = 0;
                UACore.LockRead(m_SipCallsSyncObject, "DAE37EE5-7A4F-4052-B8AA-746B6761D923", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if ((m_SipCalls[i].State == Server.PartyState.Connected) && !m_SipCalls[i].IsRoleHoldServer && !m_SipCalls[i].IsRoleConferenceBridge)
                            pcount++;
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "DAE37EE5-7A4F-4052-B8AA-746B6761D923");
                }

                return pcount > 2;
            }
        }

        /// <summary>
        /// Time at which the conversation last dropped to a single party, or DateTime.MaxValue when
        /// it has more or fewer; see VerifyMonoParty.
        /// </summary>
        public DateTime TimeOneParty
        {
            get { return m_TimeMonoParty; }
        }

        /// <summary>
        /// Merges the given values into the stored properties and then publishes the whole
        /// resulting set, not only the merged values. It is published to the dispatcher whose id is
        /// stored under the dispatcher_guid user data, which is null when that entry is absent or
        /// not a string.
        /// </summary>
        public void MergeProperties(NameValueCollection properties)
        {
            m_Properties.Merge(properties);
            m_Core.PublishContactPropertiesOnDispatcher(this.GetUserData(Server.ConversationExtraData.dispatcher_guid) as string, m_Properties.ToNameValueCollection());
        }

        public void MergeProperties(Server.ConversationProperties properties)
        {
            m_Properties.Merge(properties);
            m_Core.PublishContactPropertiesOnDispatcher(this.GetUserData(Server.ConversationExtraData.dispatcher_guid) as string, m_Properties.ToNameValueCollection());
        }

        /// <summary>
        /// Linear search of the calls under the read lock, using string equality on each call's ID.
        /// </summary>
        public bool IsLinkedToCallId(string callId)
        {
            UACore.LockRead(m_SipCallsSyncObject, "6301CD9Z-1FF2-4DDB-A789-F1D760C85ED2", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                for (int i = 0; i < m_SipCalls.Count; i++)
                {
                    if (m_SipCalls[i].ID.Equals(callId))
                        return true;
                }
            }
            finally
            {
                UACore.UnlockRead(m_SipCallsSyncObject, "6301CD9Z-1FF2-4DDB-A789-F1D760C85ED2");
            }

            return false;
        }

        /// <summary>
        /// Returns the role of the party linked to the call with that ID. If no call matches, it
        /// returns PartyRole.Null rather than null.
        /// </summary>
        public Server.PartyRole GetRoleByCallId(string callId)
        {
            UACore.LockRead(m_SipCallsSyncObject, "4DC96F70-4A7F-4910-B5D1-D59A8BA5E36B", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                for (int i = 0; i < m_SipCalls.Count; i++)
                {
                    if (m_SipCalls[i].ID.Equals(callId))
                        return m_CtiParties[m_SipCalls[i]].Role;
                }
            }
            finally
            {
                UACore.UnlockRead(m_SipCallsSyncObject, "4DC96F70-4A7F-4910-B5D1-D59A8BA5E36B");
            }

            return Server.PartyRole.Null;
        }

        /// <summary>
        /// Subset test: every key of the given set must exist in this conversation with an equal
        /// value, using case-sensitive string equality. Extra keys here do not matter, and an empty
        /// argument always matches. Example: stored {a=1,b=2} matches {a=1} but not {a=2} or {c=1}.
        /// </summary>
        public bool MatchProperties(Server.ConversationProperties properties)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                string val = m_Properties[properties.Keys[i]];
                if (val == null || !val.Equals(properties[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Passes the device change straight to the party collection, without taking
        /// m_SipCallsSyncObject.
        /// </summary>
        public void ChangeDevice(SipCall call, Device device)
        {
            m_CtiParties.ChangeDevice(call, device);
        }

        /// <summary>
        /// Runs after every add or remove while the write lock is held. It first updates the
        /// single-party timestamp. It then renumbers PublicSequenceNumber from 0 over customer,
        /// unknown and consulted-agent parties in the collection's enumeration order; other roles
        /// keep whatever number they had. Example: customer, agent, consulted agent gives 0, no
        /// change, 1.
        /// </summary>
        private void CheckPublicSequenceNumbers()
        {
            int id = 0;

            if (m_CtiParties.Count == 1)
                m_TimeMonoParty = DateTime.Now;
            else
                m_TimeMonoParty = DateTime.MaxValue;

            foreach (SipParty p in m_CtiParties)
            {
                if (p.IsRoleCustomer || p.IsRoleUnknown || p.IsRoleConsultedAgent)
                {
                    p.PublicSequenceNumber = id;
                    id++;
                }
            }
        }

        /// <summary>
        /// Adds a call to a live conversation under the write lock. The party number is taken
        /// before the party is created, and the public numbers and single-party timer are
        /// recomputed afterwards. A conversation being cleared by Clear(int) only logs the refusal
        /// and leaves the call outside.
        /// </summary>
        public void AddCall(SipCall newCall)
        {
            UACore.LockWrite(m_SipCallsSyncObject, "506738B6-892D-45B8-9CB9-AA87534BCEB3", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                if (!m_Clearing)
                {
                    int id = Interlocked.Increment(ref m_Sequence);
                    m_SipCalls.Add(newCall);
                    if (m_CtiParties.Add(newCall, id))
                        EvtPartyAdded(m_CtiParties[newCall]);
                    CheckPublicSequenceNumbers();
                }
                else
                    Monitoring.Log(String.Format("Refusing add call due to clearing flag on conversation {0}", m_Id), "SipConversation");
            }
            finally
            {
                UACore.UnlockWrite(m_SipCallsSyncObject, "506738B6-892D-45B8-9CB9-AA87534BCEB3");
            }
        }

        /// <summary>
        /// Removes a call and its party under the write lock. The party is fetched before removal
        /// because the collection can no longer map the call afterwards. Exceptions from the party
        /// removal or its event are logged so that the empty-conversation check and the renumbering
        /// still run. When the last call leaves, the conversation asks the core to forget it.
        /// </summary>
        public void RemoveCall(SipCall oldCall)
        {
            UACore.LockWrite(m_SipCallsSyncObject, "1E50C22E-7FC5-4ADA-945B-A45009A504EE", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                SipParty party = m_CtiParties[oldCall];
                m_SipCalls.Remove(oldCall);
                try
                {
                    if (party != null && m_CtiParties.Remove(oldCall))
                        EvtPartyRemoved(party);
                }
                catch (Exception e)
                {
                    Monitoring.Log(e);
                }
                if (m_SipCalls.Count == 0)
                    m_Core.RemoveConversation(this);
                CheckPublicSequenceNumbers();
            }
            finally
            {
                UACore.UnlockWrite(m_SipCallsSyncObject, "1E50C22E-7FC5-4ADA-945B-A45009A504EE");
            }
        }

        /// <summary>
        /// Sends the given call's remote SDP to the first other call that is Connected, and to no
        /// more than one. The warning log entry is written each time this runs.
        /// </summary>
        public void PartyChanged(SipCall call)
        {
            Monitoring.Log("Problematic PartyChanged detected");
            UACore.LockWrite(m_SipCallsSyncObject, "744865C9-5C73-4F56-A7A6-AC608E71E6D9", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                for (int i = 0; i < m_SipCalls.Count; i++)
                {
                    if (!Object.ReferenceEquals(m_SipCalls[i], call) && (m_SipCalls[i].State == Server.PartyState.Connected))
                    {
                        m_SipCalls[i].Change(call.RemoteSdp);
                        break;
                    }
                }
            }
            finally
            {
                UACore.UnlockWrite(m_SipCallsSyncObject, "744865C9-5C73-4F56-A7A6-AC608E71E6D9");
            }
        }
        /// <summary>
        /// Hands the recording state to the conversation that continues the contact. Count, file
        /// sequence and suspended flag are copied, and only this side's count is zeroed; its
        /// sequence and suspended flag keep their values. Call it before the destination starts or
        /// stops recording, or the destination's counter will not reflect recordings already
        /// running.
        /// </summary>
        public void TransferRecordingProperties(SipConversation destination)
        {
            destination.m_RecordingCount = this.m_RecordingCount;
            destination.m_RecordingSequence = this.m_RecordingSequence;
            destination.m_Suspended = this.m_Suspended;
            this.m_RecordingCount = 0;

        }
        /// <summary>
        /// Starts a recording file for the conversation and returns the file sequence after the
        /// start, or -1 on failure or forcedstart. The recording id comes from the "x-cr-rec"
        /// property, the monitored channel from the party found by MonitorId, and the recorder
        /// address from the device configuration. The recorder object is fetched from or added to
        /// the shared cache, then asked to start only when the nesting count allows it. All errors
        /// are logged and end in -1.
        /// </summary>
        public int StartRecording(int fileCounter, Server.RecordingAuthorizationMode recordingAuthorization,Server.RecordingSettings settings, bool ignoreSingleFileMode)
        {
            try
            {
                string recordingId = Properties["x-cr-rec"];
                try
                {
                    // Keeps the part before the first dot: "abc.2" becomes "abc". A missing
                    // property makes Split throw, the empty catch keeps recordingId null, and the
                    // later check then logs "RecId is null".
                    recordingId = recordingId.Split('.')[0];
                }
                catch { }
                Server.ICtiParty monitoringParty = MonitorId;
                string monitoringId = null;
                string managerData = null;
                string channel = null;
                if (monitoringParty != null)
                {
                    monitoringId = monitoringParty.MonitorId;
                    channel = MonitorId.ResourceId;
                    // The recorder address is looked up by the monitored party's resource id. An
                    // empty result also stops the start at the next check, although the log
                    // message only names the id fields.
                    managerData = m_Core.Devices.GetRecordingUri(MonitorId.ResourceId);
                }

                if (!String.IsNullOrEmpty(recordingId) && !String.IsNullOrEmpty(monitoringId) && !String.IsNullOrEmpty(managerData))
                {
                    Monitoring.Log(string.Format("Start recording {0} {1} {2}", recordingId, fileCounter, monitoringId), "SipConversation");
                    Server.IApplicationServerCustomObject manager = null;

                    // Stores the cache key, the channel and the recording id as user data. This
                    // lets StopRecording find the same recorder object and id later, even if the
                    // properties have changed by then.
                    SetUserData(Server.ConversationExtraData.RecordingManager, managerData + settings.ToString());
                    if (!String.IsNullOrEmpty(channel))
                        SetUserData(Server.ConversationExtraData.RecordingChannel, channel);
                    SetUserData(Server.ConversationExtraData.RecordingId, recordingId);

                    bool exists = false;
                    // Lookup and creation of a recorder object happen under one lock. Two
                    // conversations using the same key therefore cannot both create one at the
                    // same time.
                    lock (m_ManagerRecorders)
                    {
                        if(managerData != null)
                            exists = m_ManagerRecorders.TryGetValue(managerData + settings.ToString(), out manager);
                        // A missing key and a key stored with a null value both lead to creation.
                        // The exists flag then decides between overwriting the entry and adding a
                        // new one, because SortedList.Add throws on a duplicate key.
                        if (manager == null)
                        {

                            try
                            {
                                // The configured string is semicolon-separated. Its first field
                                // names the type factory, and that slot in the argument list is
                                // replaced by the core's domain. Example: "Fac;h;p;u;pw" builds
                                // [Domain,"h","p","u","pw"] for factory "Fac".
                                string[] managerFields = managerData.Split(';');
                                List<object> arguments = new List<object>(managerFields);
                                arguments.RemoveAt(0);
                                arguments.Insert(0, m_Core.Settings.Domain);

                                Server.IApplicationServer appServer = AppDomain.CurrentDomain.GetData("ApplicationServer") as Server.IApplicationServer;
                                if(managerFields.Length>1)
                                    Monitoring.Log(string.Format("Manager recorder connection settings: {0}", managerFields[1]), "SipConversation");
                                // With fewer than five arguments a single null is appended.
                                // "Fac;h;p" gives [Domain,"h","p",null], so the count is not
                                // padded to a fixed length.
                                if (arguments.Count < 5)//host,port,username,password
                                    arguments.Add(null);
                                // After the connection fields come the mode and then two string
                                // arrays: start command lines and stop command lines. Configured
                                // commands are split on carriage returns. The built-in templates
                                // contain numbered placeholders that this method never formats;
                                // they go to the created object as they are.
                                arguments.Add(settings.Mode);//recordingMode

                                if ((settings.Mode & 0x2) == 0x2)//unmixed mode actions
                                {
                                    if (!String.IsNullOrEmpty(settings.RecStartUnmixedCmd))
                                        arguments.Add(settings.RecStartUnmixedCmd.Split('\r'));
                                    else
                                        arguments.Add(new string[] { "Action: Monitor", "Channel: {0}", "File: {4}", "Format: {8}" });
                                    if (!String.IsNullOrEmpty(settings.RecStopUnmixedCmd))
                                        arguments.Add(settings.RecStopUnmixedCmd.Split('\r'));
                                    else
                                        arguments.Add(new string[] { "Action: StopMonitor", "Channel: {0}" });
                                }
                                else//mixed mode actions
                                {
                                    if (!String.IsNullOrEmpty(settings.RecStartMixedCmd))
                                        arguments.Add(settings.RecStartMixedCmd.Split('\r'));
                                    else
                                        arguments.Add(new string[] { "Action: COMMAND", "Command: MixMonitor start {0} {1}{2}" });
                                    if (!String.IsNullOrEmpty(settings.RecStopMixedCmd))
                                        arguments.Add(settings.RecStopMixedCmd.Split('\r'));
                                    else
                                        arguments.Add(new string[] { "Action: COMMAND", "Command: MixMonitor stop {0}" });
                                }

                                // The created object is cached even though it is cast with as; a
                                // factory result of another type is stored as null and will be
                                // recreated on the next start. Creation errors are logged and
                                // leave manager null.
                                manager = appServer.GetTypeFactory(managerFields[0]).CreateInstance(arguments.ToArray()) as Server.IApplicationServerCustomObject;
                                if (exists)
                                    m_ManagerRecorders[managerData + settings.ToString()] = manager;
                                else m_ManagerRecorders.Add(managerData + settings.ToString(), manager);
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(ex.ToString(), "SipConversation");
                            }
                        }
                    }

                    if (manager != null)
                    {
                        Monitoring.Log(String.Format("Manager recorder valid {0} {1}", recordingId, monitoringId), "SipConversation");
                        try
                        {
                            // With forcedstart the count is not incremented and nothing is
                            // started. A valid recorder only yields -1 here.
                            if (recordingAuthorization == Server.RecordingAuthorizationMode.forcedstart)
                            {
                                return -1;
                            }

                            // The count is incremented for every mode that reaches this point,
                            // including forcedstop. Only noforce can start a file.
                            int recCount = Interlocked.Increment(ref m_RecordingCount);

                            if (recordingAuthorization == Server.RecordingAuthorizationMode.noforce)
                            {
                                // Starts on the first nested request, or on any request after a
                                // forced stop. Example: two noforce starts without a stop give
                                // counts 1 and 2, so only the first records; after a forcedstop
                                // the next start records even though the count is above 1.
                                if (
                                    (!m_Suspended && recCount == 1) ||
                                    (m_Suspended && recCount >= 1)
                                    )
                                {
                                    string filename;
                                    string recordingFolder = m_Core.Settings.RecordingFolderName;

                                    // The first file seeds the sequence with the caller's counter.
                                    // fileCounter 3 gives sequence 3, while fileCounter 0 leaves
                                    // 0, so the first file then has no numeric suffix.
                                    if (m_RecordingSequence == 0)
                                        m_RecordingSequence += fileCounter;

                                    // When mode bit 0x4 is set, the caller does not pass
                                    // ignoreSingleFileMode, and the unmixed bit 0x2 is clear, the
                                    // file name is just the recording id (under the folder if one
                                    // is configured). Otherwise the sequence is appended as a
                                    // suffix.
                                    if ((settings.Mode & 0x4) == 0x4 && !ignoreSingleFileMode && (settings.Mode & 0x2) != 0x2)
                                    {

                                        if (!String.IsNullOrEmpty(recordingFolder))
                                            filename = recordingFolder + "/" + recordingId;
                                        else filename = recordingId;
                                    }
                                    else
                                    {

                                        // Example with folder "rec" and id "abc": sequence 0 gives
                                        // "rec/abc"; sequence 3 gives "rec/abc.3". The sequence is
                                        // then incremented, and ".wav" is added for the physical
                                        // file name.
                                        if (!String.IsNullOrEmpty(recordingFolder))
                                        {
                                            if (m_RecordingSequence == 0)
                                                filename = recordingFolder + "/" + recordingId;
                                            else
                                                filename = String.Format("{2}/{0}.{1}", recordingId, m_RecordingSequence, recordingFolder);
                                        }
                                        else
                                        {
                                            if (m_RecordingSequence == 0)
                                                filename = recordingId;
                                            else
                                                filename = String.Format("{0}.{1}", recordingId, m_RecordingSequence);
                                        }
                                    }
                                    m_RecordingSequence++;
                                    string physicalFilename = filename + ".wav";

                                    Monitoring.Log(String.Format("Manager recorder filename = {0}", physicalFilename), "SipConversation");


                                    // The statistics call gets file index "0" when bit 0x4 is set
                                    // and not ignored, otherwise the index of the file just named.
                                    // That index is the sequence minus one because the sequence
                                    // was already incremented; in the example above it is "3".
                                    if ((settings.Mode & 0x4) == 0x4 && !ignoreSingleFileMode)
                                    {
                                        Controller.StatPhoneContactRecordingStart(this.Properties["x-cr-con"], physicalFilename, "0");
                                    }
                                    else
                                    {
                                        Controller.StatPhoneContactRecordingStart(this.Properties["x-cr-con"], physicalFilename, (m_RecordingSequence - 1).ToString());
                                    }


                                    // The recorder gets the channel id, both file names, folder,
                                    // recording id, file index and the extension "wav".
                                    // m_Suspended is cleared only after this call returns, so a
                                    // throwing recorder leaves it as it was.
                                    manager.Invoke("StartRecording", new object[] { monitoringId, physicalFilename, filename, recordingFolder, recordingId, m_RecordingSequence - 1, "wav" });

                                    m_Suspended = false;
                                }
                            }

                            // Returns the next sequence value even when no file was started
                            // because the count was above 1 or the mode was forcedstop. Callers
                            // therefore cannot tell a real start from a nested one by this value
                            // alone.
                            return m_RecordingSequence;
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Log(ex.ToString(), "SipConversation");
                        }
                    }
                    else
                        Monitoring.Log(string.Format("Could not retrieve manager recorder for {0} {1}", recordingId, monitoringId), "SipConversation");
                }
                else
                    Monitoring.Log(string.Format("Could not start recording: {0} {1}", (String.IsNullOrEmpty(recordingId) ? "RecId is null" : ""), (String.IsNullOrEmpty(monitoringId) ? "MonId is null" : "")), "SipConversation");



            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "SipConversation");
            }

            return -1;
        }

        public bool StopRecording()
        {
            return StopRecording(Server.RecordingAuthorizationMode.noforce);
        }

        /// <summary>
        /// Undoes a StartRecording according to the mode and returns true once the count has been
        /// handled, whether or not the recorder was actually stopped. The recorder object is found
        /// through the cache key saved as user data by StartRecording. When that is missing, only
        /// forcedstart goes on, so it can still report the statistics stop. It returns false when
        /// the ids are missing, when the recorder cannot be found in other modes, or on exceptions.
        /// </summary>
        public bool StopRecording(Server.RecordingAuthorizationMode recordingAuthorization)
        {
            try
            {
                string recordingId = Properties["x-cr-rec"];
                // Falls back to the id saved at start time, so a stop still works after the
                // "x-cr-rec" property has been removed.
                if(recordingId == null)
                    recordingId = GetUserData(Server.ConversationExtraData.RecordingId) as string;
                Server.ICtiParty monitoringParty = MonitorId;
                string monitoringId = null;
                if (monitoringParty != null)
                {
                    monitoringId = monitoringParty.MonitorId;
                }

                if (!String.IsNullOrEmpty(recordingId) && !String.IsNullOrEmpty(monitoringId))
                {
                    string manDataString = GetUserData(Server.ConversationExtraData.RecordingManager) as string;
                    Server.IApplicationServerCustomObject manager = null;
                    if (manDataString != null)
                    {
                        lock (m_ManagerRecorders)
                            m_ManagerRecorders.TryGetValue(manDataString, out manager);
                    }
                    if (manager == null && recordingAuthorization!=Server.RecordingAuthorizationMode.forcedstart)
                        Monitoring.Log("Trying to stop recording on an inexisting recorder manager!", "SipConversation");
                    else
                    {

                        try
                        {
                            int recCount=-1;
                            switch (recordingAuthorization)
                            {
                                case Server.RecordingAuthorizationMode.noforce:
                                    // noforce only stops when the count drops to exactly 0.
                                    // Example: after two nested starts (count 2), the first stop
                                    // leaves 1 and does nothing, and the second reaches 0 and
                                    // stops.
                                    recCount = Interlocked.Decrement(ref m_RecordingCount);
                                    break;
                                case Server.RecordingAuthorizationMode.forcedstart:
                                    // forcedstart zeroes the count in one atomic step. It stops
                                    // only if something was counted; a count already at 0 maps to
                                    // -1 and nothing is sent. Clear() uses this mode before
                                    // hanging up.
                                    recCount = Interlocked.Exchange(ref m_RecordingCount,0);
                                    if (recCount != 0)
                                        recCount = 0;
                                    else recCount=-1;
                                    break;
                                case Server.RecordingAuthorizationMode.forcedstop:
                                    // forcedstop decrements, marks the recording suspended and
                                    // always stops. The next noforce start then records again
                                    // regardless of the count.
                                    recCount = Interlocked.Decrement(ref m_RecordingCount);
                                    m_Suspended = true;
                                    recCount = 0;
                                    break;
                            }
                            // The statistics stop is reported before the recorder is told to stop.
                            // With forcedstart and no cached recorder, only the statistics call is
                            // made.
                            if (recCount == 0)
                            {
                                Controller.StatPhoneContactRecordingStop(this.Properties["x-cr-con"]);
                                if (manager != null)
                                    manager.Invoke("StopRecording", new object[] { monitoringId });

                            }
                            return true;
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Log(ex, "SipConversation");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "SipConversation");
            }

            return false;
        }

        /// <summary>
        /// Reacts to a call state change before the party collection is updated. A non-bridge,
        /// non-hold call dropping out of a bridged conversation that no longer has more than two
        /// real parties makes the first two remaining connected parties talk directly and ends the
        /// conference. Otherwise, a drop or an answer is matched against pending connect attempts
        /// of the other calls. A drop from Delivered or Alerting counts as a failed transfer, an
        /// answer from those states as a succeeded one. The failure is reported only after the
        /// parties have seen the new state.
        /// </summary>
        internal void EvtSipCallStateChanged(SipCall call)
        {
            bool failedTransfer=false;
            // Only the conference branch runs for such a drop, so the failed-transfer and
            // pending-destination handling below is skipped in that case.
            if (!call.IsRoleHoldServer && !call.IsRoleConferenceBridge && call.State == Server.PartyState.Null && !IsRealConference && IsConference)
            {
                SipCall first=null;
                SipCall second=null;
                UACore.LockRead(m_SipCallsSyncObject, "53AE79CA-8396-4070-84C1-E742ACB8FAB1", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    // Picks the first two calls in list order that are Connected and are neither
                    // bridge nor hold server. Fewer than two leaves the media untouched, but the
                    // conference-ended event is still raised.
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if ((m_SipCalls[i].State == Server.PartyState.Connected) && !m_SipCalls[i].IsRoleConferenceBridge && !m_SipCalls[i].IsRoleHoldServer)
                        {
                            if (first == null)
                                first = m_SipCalls[i];
                            else
                            {
                                second = m_SipCalls[i];
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "53AE79CA-8396-4070-84C1-E742ACB8FAB1");
                }

                if (first != null && second != null)
                {
                    // The second call's current link is cleared first so that its link to the
                    // bridge is dropped before it is joined to the first call.
                    if (second.ConnectedTo != null)
                        second.ConnectedTo.Clear();
                    first.ConnectTo(second, true);
                }

                HandleEvtConferenceStatusChanged(new object[] { m_Controller, this, false });
            }
            else if (call.State == Server.PartyState.Null)
            {
                // A call that ends while it was still dialing or ringing is treated as an
                // unanswered transfer target; the failure is reported at the end of this method.
                if (call.OldState == Server.PartyState.Delivered || call.OldState == Server.PartyState.Alerting )
                 
                    failedTransfer = true;


                SipCall assoc = null;
                UACore.LockRead(m_SipCallsSyncObject, "1CF406D5-3F74-4B0B-862C-DDE30409682A", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    // Finds the call that had this call as a possible destination, the first match
                    // in list order. It removes the link after the read lock is released.
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_SipCalls[i].IsMatchingPotentialDestination(call))
                        {
                            assoc = m_SipCalls[i];
                            break;
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "1CF406D5-3F74-4B0B-862C-DDE30409682A");
                }

                if (assoc != null)
                    assoc.RemovePotentialDestination(call);
            }
            else if (call.State == Server.PartyState.Connected)
            {
                // Answering from Delivered or Alerting is reported to the core as a succeeded
                // transfer before the pending connect is completed.
                if (call.OldState == Server.PartyState.Delivered || call.OldState == Server.PartyState.Alerting)
                    m_Core.TransferSucceeded(call);


                SipCall assoc = null;
                UACore.LockRead(m_SipCallsSyncObject, "3E6425C5-B1F9-4232-9699-092DDDA2AE26", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_SipCalls[i].IsMatchingPotentialDestination(call))
                        {
                            assoc = m_SipCalls[i];
                            break;
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "3E6425C5-B1F9-4232-9699-092DDDA2AE26");
                }

                // The call that was waiting for this destination completes its connection now that
                // the destination answered.
                if (assoc != null)
                    assoc.FinishConnectTo(call);
            }

            // Updates party states for every branch above; party state events are raised from
            // there.
            m_CtiParties.SipCallStateChanged(call);

            if (failedTransfer)
                m_Core.TransferFailed(call);
        }

        public bool Send183SDP(Server.ICtiParty party1, Server.ICtiParty party2)
        {
            return (party1 as SipParty).Send183SDP(party2);
        }

        public void ProcessDtmf(SipCall call, byte[] dtmf)
        {
            m_CtiParties.ProcessDtmf(call, dtmf);
        }

        public void TriggerConversationDataChanged(NameValueCollection data)
        {
            Server.ConversationProperties oldproperties = new Server.ConversationProperties();
            oldproperties.Merge(m_Properties);
            m_Properties.Load(data);
            m_Core.PublishContactPropertiesOnDispatcher(this.GetUserData(Server.ConversationExtraData.dispatcher_guid) as string, m_Properties.ToNameValueCollection());
            HandleEvtConversationDataChanged(new object[] { Controller, this, m_Properties.Subtract(oldproperties) });
        }

        /// <summary>
        /// Maps a party state to the matching controller event. Hidden parties only produce hidden
        /// connected/disconnected events, and their other states produce none. For a visible party,
        /// Held, Delivered, Alerting, Offered, Null and Connected each have their own event, and
        /// any other state raises nothing.
        /// </summary>
        public void EvtPartyStateChanged(SipParty party, Server.PartyState oldstate, Server.PartyState newstate, int clearInfo)
        {
            if (party.Hidden)
            {
                if (newstate == Server.PartyState.Null)
                    HandleEvtHiddenPartyDisconnected(new object[] { Controller, this, party, clearInfo });
                else if (newstate == Server.PartyState.Connected)
                    HandleEvtHiddenPartyConnected(new object[] { Controller, this, party });
                return;
            }

            switch (newstate)
            {
                case Server.PartyState.Null:
                    HandleEvtPartyDisconnected(new object[] { Controller, this, party, clearInfo });
                    break;

                case Server.PartyState.Held:
                    HandleEvtPartyHeld(new object[] { Controller, this, party });
                    break;

                case Server.PartyState.Delivered:
                    HandleEvtPartyDialing(new object[] { Controller, this, party });
                    break;

                case Server.PartyState.Alerting:
                    HandleEvtPartyRinging(new object[] { Controller, this, party });
                    break;

                case Server.PartyState.Offered:
                    HandleEvtPartyOffered(new object[] { Controller, this, party });
                    break;

                case Server.PartyState.Connected:
                    // A party that is both agent and customer, goes straight from Null to
                    // Connected and is the only party also gets a dialing event first. Listeners
                    // then see dialing followed by connected, as they would for a normal outbound
                    // call.
                    if (party.IsRoleAgent && party.IsRoleCustomer && oldstate == Server.PartyState.Null && Parties.Length == 1)
                    {
                        HandleEvtPartyDialing(new object[] { Controller, this, party });
                    }

                    HandleEvtPartyConnected(new object[] { Controller, this, party });
                    break;
            }
        }

        /// <summary>
        /// The raw DTMF bytes are converted by DtmfRelay, and only its Signal string reaches the
        /// controller.
        /// </summary>
        public void EvtDtmfReceived(SipParty party, byte[] dtmf)
        {
            Server.DtmfRelay relay = new Server.DtmfRelay(dtmf);
            HandleEvtDtmfReceived(new object[] { Controller, this, party, relay.Signal });
        }

        public void EvtPartyAdded(SipParty party)
        {
        }

        public void EvtPartyRemoved(SipParty party)
        {
        }

        /// <summary>
        /// Clears a conversation that has stayed at a single party longer than the configured
        /// number of seconds by killing every call. While m_TimeMonoParty is MaxValue the
        /// difference is hugely negative, so nothing happens for any non-negative setting. Example:
        /// limit 60, single since 90 s ago gives 90 &gt; 60, so the calls are killed.
        /// </summary>
        public void VerifyMonoParty()
        {
            DateTime now = DateTime.Now;
            double monop=0;
            if((monop=now.Subtract(m_TimeMonoParty).TotalSeconds) > m_Core.Settings.MaxMonoPartyDuration)
            {
                Monitoring.Log(String.Format("Clearing conversation {0} because it contains only one party for at least {1} seconds", m_Id, monop), "SipConversation", MonitoringLevel.Warning);
                try
                {
                    UACore.LockWrite(m_SipCallsSyncObject, "73C2EB69-876F-4F64-8D57-AF570FFDEE0D", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                    try
                    {
                        for (int i = 0; i < m_SipCalls.Count; i++)
                        {
                            m_SipCalls[i].Kill();
                        }
                    }
                    finally
                    {
                        UACore.UnlockWrite(m_SipCallsSyncObject, "73C2EB69-876F-4F64-8D57-AF570FFDEE0D");
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex);
                }
            }
        }

        private void CheckRoles()
        {
            CheckRoles(null);
        }

        /// <summary>
        /// After a transfer or a departure, promotes the first consulted agent to agent. This only
        /// happens when there is no agent, or when the agent found is the party to ignore, such as
        /// the requestor leaving a conference. Only one party is promoted.
        /// </summary>
        private void CheckRoles(Server.ICtiParty toignore)
        {
            UACore.LockRead(m_SipCallsSyncObject, "C81BE62E-520F-46E6-A174-2EC3D1708E88", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                if (Agent == null || Agent == toignore)
                {
                    foreach (SipParty p in m_CtiParties)
                    {
                        if (p.IsRoleConsultedAgent)
                        {
                            p.Role = Server.PartyRole.Agent;
                            break;
                        }
                    }
                }
            }
            finally
            {
                UACore.UnlockRead(m_SipCallsSyncObject, "C81BE62E-520F-46E6-A174-2EC3D1708E88");
            }
        }

        /// <summary>
        /// True when any call in the conversation reports being held by the given call.
        /// </summary>
        public bool IsCallHolder(SipCall call)
        {
            UACore.LockRead(m_SipCallsSyncObject, "0FD50CCC-2E34-4229-847D-8717D6AA2C85", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                for (int i = 0; i < m_SipCalls.Count; i++)
                {
                    if (m_SipCalls[i].IsHeldBy(call))
                        return true;
                }
            }
            finally
            {
                UACore.UnlockRead(m_SipCallsSyncObject, "0FD50CCC-2E34-4229-847D-8717D6AA2C85");
            }

            return false;
        }


        //If toBeHeld is null, we search for the first connected party. If requestor is also null, no actions can be performed
        internal SipParty Hold(SipCall requestor, SipCall toBeHeld, bool SendOnlyRequestor)
        {

            if (requestor != null)
            {
                if (toBeHeld == null)
                {
                    UACore.LockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                    try
                    {
                        for (int i = 0; i < m_SipCalls.Count; i++)
                        {
                            if (!Object.ReferenceEquals(m_SipCalls[i], requestor) && (m_SipCalls[i].State == Server.PartyState.Connected) &&
                                m_SipCalls[i].ConnectedTo != null && !m_SipCalls[i].ConnectedTo.IsRoleHoldServer &&
                                !m_SipCalls[i].IsRoleHoldServer &&
                                !m_SipCalls[i].ConnectedTo.IsRoleQueueServer && !m_SipCalls[i].IsRoleQueueServer)
                            {
                                toBeHeld = m_SipCalls[i];
                                break;
                            }
                        }
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25");
                    }
                }

                if (toBeHeld != null)
                {
                    // The controller decides per conversation whether hold goes through an
                    // AbsorbHold resource. A null result means plain hold on the requestor's call.
                    Server.Destination abhd = Controller.GetResource(this, Server.PartyRole.AbsorbHold);
                    if (abhd == null)
                        requestor.Hold(toBeHeld);
                    else
                    {
                        m_CtiParties[toBeHeld].ConnectTo(abhd, false, true);
                        if (SendOnlyRequestor)
                            requestor.SendOnly(toBeHeld);
                        else toBeHeld.HeldByAssociationId = requestor.Address;
                    }
                    return m_CtiParties[toBeHeld];
                }
                else
                    Monitoring.Log(String.Format("Could not find a valid party to apply hold while processing hold request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.Warning);
            }

            return null;
        }


        //If toBeHeld is null, we search for the first connected party. If requestor is also null, no actions can be performed
        internal SipParty Hold(SipCall requestor, SipCall toBeHeld, bool SendOnlyRequestor,string destination)
        {


            if (requestor != null)
            {
                if (toBeHeld == null)
                {
                    UACore.LockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                    try
                    {
                        for (int i = 0; i < m_SipCalls.Count; i++)
                        {
                            if (!Object.ReferenceEquals(m_SipCalls[i], requestor) && (m_SipCalls[i].State == Server.PartyState.Connected) &&
                                m_SipCalls[i].ConnectedTo != null && !m_SipCalls[i].ConnectedTo.IsRoleHoldServer &&
                                !m_SipCalls[i].IsRoleHoldServer &&
                                !m_SipCalls[i].ConnectedTo.IsRoleQueueServer && !m_SipCalls[i].IsRoleQueueServer)
                            {
                                toBeHeld = m_SipCalls[i];
                                break;
                            }
                        }
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25");
                    }
                }

                if (toBeHeld != null)
                {
                    m_CtiParties[toBeHeld].ConnectTo(new Server.Destination(destination, Server.PartyRole.AbsorbHold, "external", false), false,false);

                    if (SendOnlyRequestor)
                        requestor.SendOnly(toBeHeld);
                    else toBeHeld.HeldByAssociationId = requestor.Address;

                    return m_CtiParties[toBeHeld];
                }
                else
                    Monitoring.Log(String.Format("Could not find a valid party to apply hold while processing hold request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.Warning);
            }

            return null;
        }

        //If toBeHeld is null, we search for the first connected party. If requestor is also null, no actions can be performed
        internal bool SystemBlackHole(SipCall requestor, SipCall toBeHeld)
        {
            if (requestor != null)
            {
                if (toBeHeld == null)
                {
                    UACore.LockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                    try
                    {
                        for (int i = 0; i < m_SipCalls.Count; i++)
                        {
                            if (!Object.ReferenceEquals(m_SipCalls[i], requestor) && (m_SipCalls[i].State == Server.PartyState.Connected) && 
                                m_SipCalls[i].ConnectedTo != null && !m_SipCalls[i].ConnectedTo.IsRoleHoldServer && 
                                !m_SipCalls[i].IsRoleHoldServer &&
                                !m_SipCalls[i].ConnectedTo.IsRoleQueueServer && !m_SipCalls[i].IsRoleQueueServer)
                            {
                                toBeHeld = m_SipCalls[i];
                                break;
                            }
                        }
                    }
                    finally
                    {
                       UACore.UnlockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25"); 
                    }
                }

                if (toBeHeld != null)
                {
                    requestor.SendOnly(toBeHeld);
                }
                else
                    Monitoring.Log(String.Format("Could not find a valid party to apply system black hole while processing hold request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.Warning);
            }

            return true;
        }

        /// <summary>
        /// Restores two-way media between the requestor and the given call. Unlike SystemBlackHole
        /// it does not search for a call when none is given; it only logs. It returns true in every
        /// case.
        /// </summary>
        internal bool UndoSystemBlackHole(SipCall requestor, SipCall toBeRetrieved)
        {
            if (requestor != null)
            {
                if (toBeRetrieved != null)
                {
                    requestor.SendRcv(toBeRetrieved);
                }
                else
                    Monitoring.Log(String.Format("Could not find a valid party to apply system black hole while processing hold request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.Warning);
            }

            return true;
        }

        /// <summary>
        /// Retrieves a held party for the requestor and returns it, or null when nothing fits.
        /// Without an explicit target, it takes the earliest-connected held call from a copy of the
        /// list sorted by LastConnected. It refuses with null if any later call in that order is
        /// neither held, the requestor nor a hold server. A party parked on a hold server is
        /// resumed by restoring the requestor's media. If that fails it is reconnected to the
        /// requestor, and other parties go through the requestor's own Retrieve.
        /// </summary>
        internal SipParty Retrieve(SipCall requestor, SipCall toBeRetrieved)
        {
            if (requestor != null)
            {
                if (toBeRetrieved == null)
                {
                    List<SipCall> m_SafeSipCalls;

                    UACore.LockRead(m_SipCallsSyncObject, "E354256C-A331-4595-A905-45C252D32DE2", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                    try
                    {
                        m_SafeSipCalls = new List<SipCall>(m_SipCalls);
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SipCallsSyncObject, "E354256C-A331-4595-A905-45C252D32DE2");
                    }

                    // Sorting a copy keeps the lock short. It also means calls added or removed
                    // meanwhile are not seen. Example: [A connected requestor, B held, C
                    // connected] picks B and then refuses because of C; [B held, A requestor]
                    // retrieves B.
                    m_SafeSipCalls.Sort(new SipCallComparer());
                    bool connected = false;
                    for (int i = 0; i < m_SafeSipCalls.Count; i++)
                    {
                        if (connected)
                        {
                            if (m_SafeSipCalls[i] != null && m_CtiParties[m_SafeSipCalls[i]].State != Server.PartyState.Held && !Object.ReferenceEquals(m_SafeSipCalls[i], requestor) && !m_SafeSipCalls[i].IsRoleHoldServer)
                            {
                                Monitoring.Log(String.Format("Trying to retrieve a call while being already connected!"), "SipConversation");
                                return null;
                            }
                        }
                        else if (m_SafeSipCalls[i] != null && m_CtiParties[m_SafeSipCalls[i]].State == Server.PartyState.Held)
                        {
                            connected = true;
                            toBeRetrieved = m_SafeSipCalls[i];
                        }
                    }
                }

                if (toBeRetrieved != null)
                {
                    SipParty party = m_CtiParties[toBeRetrieved];
                    if (party.State == Server.PartyState.Held && toBeRetrieved.HoldServer != null)
                    {
                        // When the media switch succeeds, the requestor remembers the target as a
                        // pending connection instead of connecting at once.
                        if (requestor.SendRcv(toBeRetrieved))
                            requestor.WaitingConnectTo = toBeRetrieved;
                        else party.ConnectTo(m_CtiParties[requestor], false);
                    }
                    else requestor.Retrieve(toBeRetrieved);

                    return m_CtiParties[toBeRetrieved];
                }
                else
                    Monitoring.Log(String.Format("Could not find a valid party to apply retrieve while processing retrieve request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.Warning);
            }

            return null;
        }

        /// <summary>
        /// Returns the party that a Retrieve with no explicit target would pick, or null when
        /// another active call makes the retrieve invalid. Unlike Retrieve, no requestor is
        /// excluded, so any non-held, non-hold-server call after the first held one causes null.
        /// </summary>
        public Server.ICtiParty GetToBeRetrieved()
        {
            SipCall toBeRetrieved = null;
            List<SipCall> m_SafeSipCalls;
            
            UACore.LockRead(m_SipCallsSyncObject, "CE8F54B7-03EB-4812-A73D-E03664DBDE88", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                //Creating a temporary list to bypass the lock
                m_SafeSipCalls = new List<SipCall>(m_SipCalls);
            }
            finally
            {
                UACore.UnlockRead(m_SipCallsSyncObject, "CE8F54B7-03EB-4812-A73D-E03664DBDE88");
            }

            m_SafeSipCalls.Sort(new SipCallComparer());

    bool connected = false;
            for (int i = 0; i < m_SafeSipCalls.Count; i++)
            {
                if (connected)
                {
                    if (m_SafeSipCalls[i] != null && m_CtiParties[m_SafeSipCalls[i]].State != Server.PartyState.Held && !m_SafeSipCalls[i].IsRoleHoldServer)
                    {
                        Monitoring.Log(String.Format("Trying to retrieve a call while being already connected!"), "SipConversation");
                        return null;
                    }
                }
                else if (m_SafeSipCalls[i] != null && m_CtiParties[m_SafeSipCalls[i]].State == Server.PartyState.Held)
                {
                    connected = true;
                    toBeRetrieved = m_SafeSipCalls[i];
                }
            }

            return m_CtiParties[toBeRetrieved];
        }

        /// <summary>
        /// Scans from the newest call backwards for another Connected party that is not a hold
        /// server, not the placeholder address "ringing" and not a conference bridge. This gives
        /// the most recently added talking peer, used by Clear(ICtiParty).
        /// </summary>
        private SipCall GetRelatedSipCall(Server.ICtiParty requestor)
        {
            if (requestor != null)
            {
                UACore.LockRead(m_SipCallsSyncObject, "BEC3853A-51C3-4C5B-B6F0-D24EB69BE965", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = m_SipCalls.Count - 1; i >= 0; i--)
                    {
                        Server.ICtiParty aParty = m_CtiParties[m_SipCalls[i]];
                        if (!Object.ReferenceEquals(aParty, requestor) && (aParty.State == Server.PartyState.Connected))
                        {
                            if (!aParty.IsRoleHoldServer && aParty.Address != "ringing" && !aParty.IsRoleConferenceBridge)
                                return m_SipCalls[i];
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "BEC3853A-51C3-4C5B-B6F0-D24EB69BE965");
                }
            }

            return null;
        }

        /// <summary>
        /// Like GetRelatedSipCall but scans oldest first, also accepts Alerting and Delivered
        /// calls, and does not exclude conference bridges. It is the fallback when no connected
        /// peer exists.
        /// </summary>
        private SipCall GetRelatedDialingSipCall(Server.ICtiParty requestor)
        {
            if (requestor != null)
            {
                UACore.LockRead(m_SipCallsSyncObject, "EB7C3873-67FE-4C2C-B841-9A66E762C253", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        Server.ICtiParty aParty = m_CtiParties[m_SipCalls[i]];
                        if (!Object.ReferenceEquals(aParty, requestor))
                        {
                            if (aParty.State == Server.PartyState.Connected || aParty.State == Server.PartyState.Alerting || aParty.State == Server.PartyState.Delivered)
                            {
                                if (!aParty.IsRoleHoldServer && aParty.Address != "ringing")
                                    return m_SipCalls[i];
                            }
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "EB7C3873-67FE-4C2C-B841-9A66E762C253");
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first other Connected call without any role filtering, hold servers and
        /// bridges included.
        /// </summary>
        public SipCall GetRelatedSipCall(SipCall call)
        {
            if (call != null)
            {
                UACore.LockRead(m_SipCallsSyncObject, "97EBA5A7-4AC6-4BFE-BB23-466C5793CE51", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (!Object.ReferenceEquals(m_SipCalls[i], call) && (m_SipCalls[i].State == Server.PartyState.Connected))
                            return m_SipCalls[i];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "97EBA5A7-4AC6-4BFE-BB23-466C5793CE51");
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts Connected or Held parties other than the given one, excluding only hold servers.
        /// It is the fallback when no connected peer is found, for example when the customer has
        /// just been put on hold.
        /// </summary>
        private Server.ICtiParty GetUnconstrainedRelatedParty(Server.ICtiParty party)
        {
            if (party != null)
            {
                UACore.LockRead(m_SipCallsSyncObject, "732243C2-B789-47A0-86BE-B579BF153B54", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        Server.ICtiParty aParty = m_CtiParties[m_SipCalls[i]];
                        if (!Object.ReferenceEquals(aParty, party))
                        {
                            if (aParty.State == Server.PartyState.Connected || aParty.State == Server.PartyState.Held)
                            {
                                if (!aParty.IsRoleHoldServer)
                                    return aParty;
                            }
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "732243C2-B789-47A0-86BE-B579BF153B54");
                }
            }

            return null;
        }

        /// <summary>
        /// Party-returning variant of GetRelatedDialingSipCall with the same filters, used by
        /// Transfer when the connected peer is a ringer.
        /// </summary>
        private Server.ICtiParty GetRelatedDialingParty(Server.ICtiParty requestor)
        {
            if (requestor != null)
            {
                UACore.LockRead(m_SipCallsSyncObject, "6CE4D868-AF1C-4F9A-BFE9-D3EB440B46D6", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        Server.ICtiParty aParty = m_CtiParties[m_SipCalls[i]];
                        if (!Object.ReferenceEquals(aParty, requestor))
                        {
                            if (aParty.State == Server.PartyState.Connected || aParty.State == Server.PartyState.Alerting || aParty.State == Server.PartyState.Delivered)
                            {
                                if (!aParty.IsRoleHoldServer && aParty.Address != "ringing")
                                    return aParty;
                            }
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "6CE4D868-AF1C-4F9A-BFE9-D3EB440B46D6");
                }
            }

            return null;
        }

        /// <summary>
        /// Matches by reference against the party of each call, so an equal but distinct party
        /// object is not found.
        /// </summary>
        public SipCall GetSipCall(Server.ICtiParty party)
        {
            if (party != null)
            {
                UACore.LockRead(m_SipCallsSyncObject, "5B4BB3D0-AD43-4929-9133-699F476076CC", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (Object.ReferenceEquals(m_CtiParties[m_SipCalls[i]], party))
                            return m_SipCalls[i];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "5B4BB3D0-AD43-4929-9133-699F476076CC");
                }
            }

            return null;
        }

        /// <summary>
        /// Forwards the request to the controller with the requestor's party, and returns the
        /// controller's answer.
        /// </summary>
        internal bool EvtPopupRequested(SipCall requestor, string destination)
        {
            return Controller.EvtPopupRequested(this, m_CtiParties[requestor], destination);
        }

        internal bool EvtTransferRequested(SipCall requestor, string destination)
        {
            return Controller.EvtTransferRequested(this, m_CtiParties[requestor], destination);
        }

        internal void EvtTransferSucceeded()
        {
            HandleEvtTransferSucceeded(new object[] { Controller, this });
        }

        internal void EvtTransferFailed()
        {
            HandleEvtTransferFailed(new object[] { Controller, this });
        }

        #region ICtiConversation Members

        /// <summary>
        /// Gets the number of active parties
        /// </summary>
        public int ActiveParties
        {
            // Starts from the party count and subtracts each party that is in Null state or has
            // none of the agent, consulted agent, customer or unknown roles. Example: connected
            // agent, connected customer and a connected hold server give 3 - 1 = 2.
            get 
            {
                Server.ICtiParty[] allParties = Parties;
                int activeParties = allParties.Length;
                for (int i = 0; i < allParties.Length; i++)
                {
                    if (allParties[i].State == Server.PartyState.Null || (!allParties[i].IsRoleAgent && !allParties[i].IsRoleConsultedAgent && !allParties[i].IsRoleCustomer && !allParties[i].IsRoleUnknown))
                        activeParties--;
                }

                return activeParties;
            }
        }

        /// <summary>
        /// Gets parties involved in this conversation
        /// </summary>
        public ICtiParty[] Parties
        {
            get
            {
                // false excludes parties in Null state, as opposed to AllParties.
                return m_CtiParties.ToArray(false);
            }
        }

        /// <summary>
        /// Gets all parties involved in this conversation, even the Null state ones
        /// </summary>
        public ICtiParty[] AllParties
        {
            get
            {
                return m_CtiParties.ToArray(true);
            }
        }

        /// <summary>
        /// Gets the conference bridge of this conversation
        /// </summary>
        public ICtiParty ConferenceBridge
        {
            get
            {
                UACore.LockRead(m_SipCallsSyncObject, "D9714252-3A99-4160-B70A-60F38E219F3B", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_CtiParties[m_SipCalls[i]].IsRoleConferenceBridge)
                            return m_CtiParties[m_SipCalls[i]];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "D9714252-3A99-4160-B70A-60F38E219F3B");
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the agent involved in this conversation
        /// </summary>
        public ICtiParty Agent
        {
            // Returns the first non-held agent that is not also a customer as soon as it is found.
            // Otherwise the order of preference is a non-held agent-customer, then a held agent,
            // then a held agent-customer, and for each of these the last one found in the list
            // wins. Exceptions on single entries are swallowed so one bad entry does not stop the
            // scan.
            get
            {
                ICtiParty heldAgent = null;
                ICtiParty heldCustomer = null;
                ICtiParty heldUnkn = null;
                UACore.LockRead(m_SipCallsSyncObject, "46BBDB0C-EEC7-4F5D-A10F-D0F79F3009BF", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        try
                        {
                            if (m_CtiParties[m_SipCalls[i]].IsRoleAgent)
                            {
                                if (m_CtiParties[m_SipCalls[i]].IsRoleCustomer)
                                {
                                    if (m_CtiParties[m_SipCalls[i]].State != Server.PartyState.Held)
                                        heldCustomer = m_CtiParties[m_SipCalls[i]];
                                    else 
                                        heldUnkn = m_CtiParties[m_SipCalls[i]];
                                }
                                else
                                {
                                    if (m_CtiParties[m_SipCalls[i]].State != Server.PartyState.Held)
                                        return m_CtiParties[m_SipCalls[i]];
                                    else
                                    heldAgent = m_CtiParties[m_SipCalls[i]];
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "46BBDB0C-EEC7-4F5D-A10F-D0F79F3009BF");
                }

                if (heldCustomer != null)
                    return heldCustomer;
                else if (heldAgent != null)
                    return heldAgent;
                return heldUnkn;
            }
        }

        /// <summary>
        /// Gets the consulted agent (the agent on hold when a conversation is hold and unhold)
        /// </summary>
        public ICtiParty ConsultedAgent
        {
            // Prefers the first consulted agent that is not held, and otherwise returns the last
            // held one.
            get
            {
                ICtiParty held = null;
                UACore.LockRead(m_SipCallsSyncObject, "19B58B98-BB97-4F92-B58B-84417EA54A59", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_CtiParties[m_SipCalls[i]].IsRoleConsultedAgent)
                        {
                            if (m_CtiParties[m_SipCalls[i]].State != Server.PartyState.Held)
                                return m_CtiParties[m_SipCalls[i]];
                            held = m_CtiParties[m_SipCalls[i]];
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "19B58B98-BB97-4F92-B58B-84417EA54A59");
                }

                return held;
            }
        }        

        /// <summary>
        /// Gets the customer involved in this conversation
        /// </summary>
        public ICtiParty Customer
        {
            get
            {
                UACore.LockRead(m_SipCallsSyncObject, "C2B0ADFB-2DA1-4CAF-82D9-3812EA721379", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_CtiParties[m_SipCalls[i]].IsRoleCustomer)
                            return m_CtiParties[m_SipCalls[i]];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "C2B0ADFB-2DA1-4CAF-82D9-3812EA721379");
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the party of type preprocessor involved in this conversation
        /// </summary>
        public ICtiParty Preprocessor
        {
            get
            {
                UACore.LockRead(m_SipCallsSyncObject, "07632090-AC85-489F-B5F0-EC2D0B0A2368", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        // Preprocessor and ringer roles are checked together per call, so
                        // whichever comes first in the list is returned.
                        if (m_CtiParties[m_SipCalls[i]].IsRolePreprocessor)
                            return m_CtiParties[m_SipCalls[i]];
                        if (m_CtiParties[m_SipCalls[i]].IsRoleRinger)
                            return m_CtiParties[m_SipCalls[i]];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "07632090-AC85-489F-B5F0-EC2D0B0A2368");
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the Amd server of this conversation
        /// </summary>
        public ICtiParty AmdServer
        {
            get
            {
                UACore.LockRead(m_SipCallsSyncObject, "6301CD9D-1FF2-4DDB-A789-F1D760C85ED2", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_CtiParties[m_SipCalls[i]].IsRoleAmdServer)
                            return m_CtiParties[m_SipCalls[i]];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "6301CD9D-1FF2-4DDB-A789-F1D760C85ED2");
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the queue server involved in this conversation
        /// </summary>
        public ICtiParty QueueServer
        {
            get
            {
                UACore.LockRead(m_SipCallsSyncObject, "0584B6FB-37D9-4030-8D7F-585DD3A95875", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_CtiParties[m_SipCalls[i]].IsRoleQueueServer)
                            return m_CtiParties[m_SipCalls[i]];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "0584B6FB-37D9-4030-8D7F-585DD3A95875");
                }

                return null;
            }            
        }

        /// <summary>
        /// Gets the announcer involved in this conversation
        /// </summary>
        public ICtiParty Announcer
        {
            get
            {
                UACore.LockRead(m_SipCallsSyncObject, "50287B80-BCBF-4867-833D-27C59CE98EC9", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_CtiParties[m_SipCalls[i]].IsRoleAnnouncer)
                            return m_CtiParties[m_SipCalls[i]];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "50287B80-BCBF-4867-833D-27C59CE98EC9");
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the party whose MonitorId the recording code uses. That is the customer when it
        /// has one, otherwise the first party in list order with a non-empty MonitorId. The
        /// Customer lookup takes and releases its own read lock before this one is taken.
        /// </summary>
        public ICtiParty MonitorId
        {
            get
            {
                ICtiParty customer = Customer;
                if (customer != null && !String.IsNullOrEmpty(customer.MonitorId))
                    return customer;
                UACore.LockRead(m_SipCallsSyncObject, "C2B0ADFB-2DA1-4CAF-82D9-3812EA72137Z", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        customer = m_CtiParties[m_SipCalls[i]];
                        if (!String.IsNullOrEmpty(customer.MonitorId))
                            return customer;
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "C2B0ADFB-2DA1-4CAF-82D9-3812EA72137Z");
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the monitoring server
        /// </summary>
        public ICtiParty MonitoringServer
        {
            get
            {
                UACore.LockRead(m_SipCallsSyncObject, "8B2C22FE-6A01-48A2-B6FD-F2834D9C0CD8", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_CtiParties[m_SipCalls[i]].IsRoleMonitoringServer)
                            return m_CtiParties[m_SipCalls[i]];
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "8B2C22FE-6A01-48A2-B6FD-F2834D9C0CD8");
                }

                return null;
            }
        }
        
        /// <summary>
        /// Gets if this conversation is a conference (ConferenceBridge Started)
        /// </summary>
        public bool IsConference
        {
            // Any party with the conference-bridge role makes this true, whatever its state or the
            // number of real parties.
            get
            {
                UACore.LockRead(m_SipCallsSyncObject, "B9000BB9-4B35-47EC-99C5-B974E61BF81C", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_CtiParties[m_SipCalls[i]].IsRoleConferenceBridge)
                            return true;
                    }
                    return false;
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "B9000BB9-4B35-47EC-99C5-B974E61BF81C");
                }
            }
        }

        /// <summary>
        /// Gets a value that indicates that this conversation is the one used to monitor others
        /// </summary>
        public bool IsMonitoringConversation
        {
            // True when a non-empty string is stored under target_addr in the user data; a value
            // of another type counts as absent.
            get
            {
                if (!String.IsNullOrEmpty(GetUserData(Server.ConversationExtraData.target_addr) as string))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Case-sensitive match on party address; parties or addresses that are null are skipped.
        /// The first matching call in list order wins.
        /// </summary>
        public SipCall GetSipCallByAddress(string address)
        {
            UACore.LockRead(m_SipCallsSyncObject, "5787E3A8-A655-4296-A3F9-BC26BFAB0BEE", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                for (int i = 0; i < m_SipCalls.Count; i++)
                {
                    ICtiParty aParty = m_CtiParties[m_SipCalls[i]];
                    if (aParty != null && aParty.Address != null)
                    {
                        if (aParty.Address.Equals(address))
                            return m_SipCalls[i];
                    }
                }
            }
            finally
            {
                UACore.UnlockRead(m_SipCallsSyncObject, "5787E3A8-A655-4296-A3F9-BC26BFAB0BEE");
            }

            return null;
        }

        public ICtiParty GetPartyByAddress(string address)
        {
            UACore.LockRead(m_SipCallsSyncObject, "2572A7B4-48DD-4D61-9E74-9CCF86FEEC13", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                for (int i = 0; i < m_SipCalls.Count; i++)
                {
                    ICtiParty aParty = m_CtiParties[m_SipCalls[i]];
                    if (aParty.Address != null)
                    {
                        if (aParty.Address.Equals(address))
                            return aParty;
                    }
                }
            }
            finally
            {
                UACore.UnlockRead(m_SipCallsSyncObject, "2572A7B4-48DD-4D61-9E74-9CCF86FEEC13");
            }

            return null;
        }

        /// <summary>
        /// First other party that is Connected and not a hold server, in list order. Bridges are
        /// allowed, unlike GetRelatedSipCall(ICtiParty).
        /// </summary>
        public ICtiParty GetRelatedParty(ICtiParty party)
        {
            if (party != null)
            {
                UACore.LockRead(m_SipCallsSyncObject, "DF6A37AD-F057-4E5B-8828-7AF7C1FC1150", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        ICtiParty aParty = m_CtiParties[m_SipCalls[i]];
                        if (!Object.ReferenceEquals(aParty, party) && (aParty.State == Server.PartyState.Connected))
                        {
                            if (!aParty.IsRoleHoldServer)
                                return aParty;
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "DF6A37AD-F057-4E5B-8828-7AF7C1FC1150");
                }
            }

            return null;
        }

        /// <summary>
        /// Gets properties of this conversation
        /// </summary>
        public Server.IConversationProperties Properties
        {
            get { return m_Properties; }
        }

        #endregion

        public void SetUserData(ConversationExtraData extraData, object value)
        {
            // Adds or replaces; the update delegate ignores the old value.
            m_UserData.AddOrUpdate(extraData, value, (k, v) => value);
        }

        public object GetUserData(ConversationExtraData extraData)
        {
            object result;
            m_UserData.TryGetValue(extraData, out result);
            return result;
        }

        public void ClearUserData()
        {
            m_UserData.Clear();
        }

        /// <summary>
        /// Keys returns a snapshot, so removing entries while looping is allowed. The exclusions
        /// sequence is searched once for each key.
        /// </summary>
        public void ClearUserData(IEnumerable<ConversationExtraData> exclusions)
        {
            foreach (var key in m_UserData.Keys.Where(k=> !exclusions.Contains(k)))
	        {
                object removed;
		        m_UserData.TryRemove(key, out removed);
	        }
        }

        /// <summary>
        /// Removes some data from the conversation
        /// </summary>
        /// <param name="extraData">The key of the data</param>
        /// <returns>The removed data, or null if the key was not found.</returns>
        public object RemoveUserData(ConversationExtraData extraData)
        {
            object result;
            m_UserData.TryRemove(extraData, out result);
            return result;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it are seen by this
        /// conversation.
        /// </summary>
        public ConcurrentDictionary<ConversationExtraData, object> GetUserDataCollection()
        {
            return m_UserData;
        }

        /// <summary>
        /// Works on the requestor's LastActive call and uses send-only for the requestor when an
        /// absorb-hold resource is used. Any exception, including a requestor that is not a
        /// SipParty, is logged and returned inside the result instead of being thrown.
        /// </summary>
        public PartyResult Hold(ICtiParty requestor)
        {
            try
            {
                return new PartyResult(Hold((requestor as SipParty).LastActive, null, true));
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        public PartyResult Hold(ICtiParty requestor, string destination)
        {
            try
            {
                return new PartyResult(Hold((requestor as SipParty).LastActive, null, true,destination));
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        public bool SystemBlackHole(ICtiParty requestor, ICtiParty inRelation)
        {
            try
            {
                return SystemBlackHole((requestor as SipParty).LastActive, (inRelation as SipParty).LastActive);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return false;
            }
        }

        public bool UndoSystemBlackHole(ICtiParty requestor, ICtiParty inRelation)
        {
            try
            {
                return UndoSystemBlackHole((requestor as SipParty).LastActive, (inRelation as SipParty).LastActive);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return false;
            }
        }

        /// <summary>
        /// Differs from Hold(ICtiParty) only in that the requestor's media is not switched to
        /// send-only. The held call records the requestor's address instead.
        /// </summary>
        public PartyResult SystemHold(ICtiParty requestor)
        {
            try
            {
                return new PartyResult(Hold((requestor as SipParty).LastActive, null, false));
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        public PartyResult Retrieve(ICtiParty requestor)
        {
            try
            {
                return new PartyResult(Retrieve((requestor as SipParty).LastActive, null));
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        public PartyResult Retrieve(ICtiParty requestor, ICtiParty toRetrieve)
        {
            try
            {
                return new PartyResult(Retrieve((requestor as SipParty).LastActive, (toRetrieve as SipParty).LastActive));
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        /// <summary>
        /// True when every call other than the requestor's LastActive call is Held, a hold server
        /// or an announcer. MakeCall uses it to decide whether an agent's old conversation still
        /// needs a system hold.
        /// </summary>
        public bool IsHoldingEveryone(ICtiParty requestor)
        {
            UACore.LockRead(m_SipCallsSyncObject, "849E54E7-98C1-42DC-A3B0-D3A234D05382", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                SipCall lastActive = (requestor as SipParty).LastActive;
                for (int i = 0; i < m_SipCalls.Count; i++)
                {
                    if (!Object.ReferenceEquals(m_SipCalls[i], lastActive) && m_CtiParties[m_SipCalls[i]].State != Server.PartyState.Held && !m_CtiParties[m_SipCalls[i]].IsRoleHoldServer && !m_CtiParties[m_SipCalls[i]].IsRoleAnnouncer)
                        return false;
                }

                return true;
            }
            finally
            {
                UACore.UnlockRead(m_SipCallsSyncObject, "849E54E7-98C1-42DC-A3B0-D3A234D05382");
            }
        }

        /// <summary>
        /// Retrieve runs only if Hold reports success; otherwise the hold result is returned
        /// unchanged.
        /// </summary>
        public PartyResult Alternate(ICtiParty requestor)
        {
            PartyResult hResult = Hold(requestor);
            if (hResult.IsSuccess)
                return Retrieve(requestor);
            return hResult;
        }

        public PartyResult MakeCall(ICtiParty requestor, Destination destination)
        {
            return MakeCall(requestor, destination, false);
        }

        public PartyResult MakeCall(ICtiParty requestor, Destination destination, bool allowAgentConversationReuse)
        {
            return MakeCall(requestor, destination, allowAgentConversationReuse, false);
        }

        /// <summary>
        /// Calls an agent destination and, when possible, reuses that agent's existing device call
        /// instead of dialing a new one. DisableAgentConversationReuse 2 refuses when the call
        /// belongs to a conversation with parties. 1 refuses unless allowAgentConversationReuse is
        /// set, and 0 or less allows reuse. Other destinations, and reuse cases that do not apply,
        /// go through internal destination mapping and a normal connect from the requestor.
        /// </summary>
        public PartyResult MakeCall(ICtiParty requestor, Destination destination, bool allowAgentConversationReuse, bool ensureNoAnnoucer)
        {
            try
            {
                string internalDestination = null;
                if ((int)(destination.Role & PartyRole.Agent2) == (int)PartyRole.Agent2 || (int)(destination.Role & PartyRole.Agent) == (int)PartyRole.Agent)
                {
                    if (destination.Address == null || destination.Address != "customer")
                    {
                        SipCall call = m_Core.GetSipCallByDeviceAddress(destination.Address);
                        if (call != null)
                        {
                            // The existing call is usable unless it is dying, except when its
                            // device keeps the connection open.
                            if (!call.Dying || (call.Device != null && call.Device.KeepConnectionOpened))
                            {
                                SipConversation conv = call.Conversation;
                                bool emptyConv = false;
                                if (conv != null && conv.Parties.Length == 0)
                                    emptyConv = true;

                                if (!emptyConv)
                                {
                                    if(m_Core.Settings.DisableAgentConversationReuse == 2)
                                        return new PartyResult(ResultCode.ServerError, "There is already an agent connection");
                                    else if(m_Core.Settings.DisableAgentConversationReuse == 1 && !allowAgentConversationReuse)
                                        return new PartyResult(ResultCode.ServerError, "There is already an agent connection");
                                }

                                // Example: setting 3, flag false, busy conversation passes both
                                // refusals but fails this test, so the method dials normally.
                                // Setting 1, flag true, busy conversation reuses the call. Setting
                                // 2 with an empty conversation also reuses it.
                                if (emptyConv || allowAgentConversationReuse || m_Core.Settings.DisableAgentConversationReuse <= 0)
                                {
                                    // When reuse happens because of the flag or a permissive
                                    // setting, an Agent2 destination is reported as not available
                                    // instead of being reused.
                                    if (allowAgentConversationReuse || m_Core.Settings.DisableAgentConversationReuse <= 0)
                                    {
                                        if ((int)(destination.Role & PartyRole.Agent2) == (int)PartyRole.Agent2)
                                            return new PartyResult(ResultCode.DestinationNotFound, "The consultation destination is not available");
                                    }

                                    call.Hidden = false;
                                    call.Dying = false;

                                    SipConversation oldConv = call.Conversation;
                                    SipParty oldParty = oldConv.m_CtiParties[call];

                                    Monitoring.Log(string.Format("Found reusable agent call with address {0} and state {1} ({2}, {3})", destination.Address, call.State, oldConv.Parties.Length, oldConv.ActiveParties), "SipConversation");

                                    // Only a Connected or Held agent call can be moved; any other
                                    // state means a call is still being set up.
                                    if (call.State != Server.PartyState.Connected && call.State != Server.PartyState.Held)
                                        return new PartyResult(ResultCode.ServerError, "There is already an agent call in progress");

                                    // Before the call moves, its old conversation is cleared for
                                    // that party if it is a monitoring conversation. Otherwise the
                                    // other parties are put on system hold, unless the old
                                    // conversation is this one, has one party, or already has
                                    // everyone held.
                                    if (!oldConv.Id.Equals(this.Id) && oldConv.Parties.Length > 1 && !oldConv.IsHoldingEveryone(oldParty))
                                    {
                                        if (oldConv.IsMonitoringConversation)
                                            oldConv.Clear(oldParty);
                                        else 
                                            oldConv.SystemHold(oldParty);
                                    }

                                    call.ChangeConversation(this, false);

                                    // With an announcer configured and ensureNoAnnoucer false, the
                                    // agent is first connected to the announcer. OtherDestination
                                    // is then returned without connecting the requestor.
                                    if (!ensureNoAnnoucer)
                                    {
                                        string announcerUri = GetResourceUri(ResourceRole.Announcer);
                                        if (!string.IsNullOrEmpty(announcerUri))
                                        {
                                            call.ConnectTo(new SipURI(announcerUri), PartyRole.Internal, false, false, "announcer", false, false, false);
                                            return new PartyResult(ResultCode.OtherDestination);
                                        }
                                    }

                                    return new PartyResult(((SipParty)requestor).DevConnectTo(m_CtiParties[call]));
                                }
                            }
                        }
                    }
                }

                // A non-empty internal-destination match lets the controller replace the
                // destination. A null replacement becomes ServerError, and an empty RawValue
                // returns OtherDestination without dialing.
                internalDestination = m_Core.InternalDestination(destination.RawValue);

                if (!String.IsNullOrEmpty(internalDestination))
                    destination = m_Controller.GetInternalDestinationMapping(this, destination, internalDestination);

                if (destination != null)
                {
                    if (!String.IsNullOrEmpty(destination.RawValue))
                    {
                        if (requestor == null)
                            return new PartyResult(ResultCode.ServerError, "Requestor is null in MakeCall");
                        return new PartyResult((requestor as SipParty).ConnectTo(destination, false, destination.Hidden));
                    }
                    else
                        return new PartyResult(ResultCode.OtherDestination);
                }
                else 
                    return new PartyResult(ResultCode.ServerError);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        /// <summary>
        /// Calling yourself sends the requestor's media into a black hole and returns the requestor
        /// as the result. Any other target is connected normally.
        /// </summary>
        public PartyResult MakeCall(ICtiParty requestor, ICtiParty destination)
        {
            try
            {
                if (Object.ReferenceEquals(requestor, destination))
                {
                    if ((requestor as SipParty).BlackHole())
                        return new PartyResult(destination);
                    return new PartyResult(ResultCode.ServerError);
                }

                return new PartyResult((requestor as SipParty).ConnectTo(destination, false));
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        /// <summary>
        /// Requestor-less variant. Reuse is refused only with setting 2 on a conversation that has
        /// parties. It happens when the conversation is empty or the setting is 0 or less; other
        /// values dial a new call. A reused call gets a synthetic Delivered-to-Connected party
        /// event here. A new call is built from the destination URI, with the UDP flag for
        /// GetBestChannel true when the URI has no transport or says udp. Exceptions are returned
        /// without logging.
        /// </summary>
        public PartyResult MakeCall(Destination destination)
        {
            SipCall sipCall = null;

            try
            {
                if ((int)(destination.Role & PartyRole.Agent2) == (int)PartyRole.Agent2 || (int)(destination.Role & PartyRole.Agent) == (int)PartyRole.Agent)
                {
                    if (destination.Address == null || destination.Address != "customer")
                    {
                        sipCall = m_Core.GetSipCallByDeviceAddress(destination.Address);
                        if (sipCall != null)
                        {
                            if (!sipCall.Dying || (sipCall.Device != null && sipCall.Device.KeepConnectionOpened))
                            {
                                SipConversation conv = sipCall.Conversation;
                                bool emptyConv = false;
                                if (conv != null && conv.Parties.Length == 0)
                                    emptyConv = true;

                                if (!emptyConv && m_Core.Settings.DisableAgentConversationReuse == 2)
                                    return new PartyResult(ResultCode.ServerError, "There is already an agent connection");

                                if (emptyConv || m_Core.Settings.DisableAgentConversationReuse <= 0)
                                {
                                    sipCall.Hidden = false;
                                    sipCall.Dying = false;

                                    SipConversation oldConv = sipCall.Conversation;
                                    SipParty oldParty = oldConv.m_CtiParties[sipCall];
                                    Monitoring.Log(string.Format("Found reusable agent call with address {0} and state {1} ({2}, {3})", destination.Address, sipCall.State, oldConv.Parties.Length, oldConv.ActiveParties), "SipConversation");
                                    if (sipCall.State != Server.PartyState.Connected && sipCall.State != Server.PartyState.Held)
                                        return new PartyResult(ResultCode.ServerError, "There is already an agent call in progress");
                                    if (!oldConv.Id.Equals(this.Id) && oldConv.Parties.Length > 1 && !oldConv.IsHoldingEveryone(oldParty))
                                    {
                                        if (oldConv.IsMonitoringConversation)
                                            oldConv.Clear(oldParty);
                                        else oldConv.SystemHold(oldParty);
                                    }
                                    sipCall.ChangeConversation(this, false);
                                    EvtPartyStateChanged(m_CtiParties[sipCall], Server.PartyState.Delivered, Server.PartyState.Connected, 0);

                                    return new PartyResult(m_CtiParties[sipCall]);
                                }
                            }
                        }
                    }
                }
                SipURI remoteParty = new SipURI(destination.RawValue);
                if (remoteParty.IsValid)
                    sipCall = new SipCall(SipRequest.FromUri(remoteParty, m_Core.Settings, m_Core.GetBestChannel(remoteParty, remoteParty.Parameters.Transport == null || remoteParty.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), m_Core.DefaultOriginator), m_Core, this, destination.Role, m_Controller, destination.Hidden, destination.Address, null, null, destination.ExternalLine, destination.DialerRequest, destination.AutoAnswer, false);
                else return new PartyResult(ResultCode.InvalidArgument, "Invalid uri");
            }
            catch (Exception ex)
            {
                return new PartyResult(ex);
            }

            return new PartyResult(m_CtiParties[sipCall]);
        }

        /// <summary>
        /// Clears the given party with the reason code, or reports DestinationNotFound for a null
        /// party.
        /// </summary>
        public PartyResult Clear(ICtiParty toBeCleared,int reason)
        {
            if (toBeCleared != null)
            {
                (toBeCleared as SipParty).Clear(reason);
                return new PartyResult(toBeCleared);
            }
            else
                return new PartyResult(ResultCode.DestinationNotFound, string.Format("Could not find a valid party to apply clear while processing clear of party {{null}} in conversation {0}", Id));
        }

        /// <summary>
        /// Clears the requestor's peer, not the requestor. It prefers the most recently added
        /// connected peer and falls back to a dialing or ringing one. A null requestor gives
        /// InvalidArgument.
        /// </summary>
        public PartyResult Clear(ICtiParty requestor)
        {
            SipCall assoc=null;
            if (requestor != null)
            {
                assoc = GetRelatedSipCall(requestor);
                if (assoc != null)
                {
                    assoc.Clear();
                    return new PartyResult(m_CtiParties[assoc]);
                }
                else
                {
                    assoc = GetRelatedDialingSipCall(requestor);
                    if (assoc != null)
                    {
                        assoc.Clear();
                        return new PartyResult(m_CtiParties[assoc]);
                    }
                    else
                        return new PartyResult(ResultCode.DestinationNotFound, string.Format("Could not find a valid party to apply clear while processing clear request from party {0} in conversation {1}", requestor.DeviceDescription, Id));
                }
            }

            return new PartyResult(ResultCode.InvalidArgument);
        }

        /// <summary>
        /// Clears every call whose address matches, case-sensitively. The result is
        /// OtherDestination with the address whether or not anything matched; only an exception
        /// gives another result.
        /// </summary>
        public PartyResult ClearByAddress(string address)
        {
            try
            {
                UACore.LockWrite(m_SipCallsSyncObject, "A92FEF89-4E4A-4628-B8D2-098B0D63786B", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        if (m_SipCalls[i].Address.Equals(address))
                            m_SipCalls[i].Clear();
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SipCallsSyncObject, "A92FEF89-4E4A-4628-B8D2-098B0D63786B");
                }
            }
            catch (Exception ex)
            {
                return new PartyResult(ex);
            }

            return new PartyResult(ResultCode.OtherDestination, address);
        }

        /// <summary>
        /// Kills each call whose party has an address, while the write lock is held.
        /// </summary>
        public void Kill()
        {
            UACore.LockWrite(m_SipCallsSyncObject, "5787E3A8-A655-4296-A3Z9-BC26BFAB0BEE", "ZalriRex.SipServer.SipConversation.m_SipCalls");
            try
            {
                for (int i = 0; i < m_SipCalls.Count; i++)
                {
                    ICtiParty aParty = m_CtiParties[m_SipCalls[i]];
                    if (aParty != null && aParty.Address != null)
                    {
                        m_SipCalls[i].Kill();
                        
                    }
                }
            }
            finally
            {
                UACore.UnlockWrite(m_SipCallsSyncObject, "5787E3A8-A655-4296-A3Z9-BC26BFAB0BEE");
            }

        }

        public PartyResult Redirect(Destination destination)
        {
            return Redirect(destination, -1);
        }

        /// <summary>
        /// Works only when the conversation holds exactly one call. The destination URI gets an
        /// "x-cr-id" header with this conversation's Id before the call is asked to redirect. The
        /// overload without validity passes -1.
        /// </summary>
        public PartyResult Redirect(Destination destination, int validity)
        {
            try
            {
                UACore.LockWrite(m_SipCallsSyncObject, "E391DA1C-5A3F-4A34-A77D-5AF42C5DFD44", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    if (m_SipCalls.Count == 1)
                    {
                        ICtiParty party = m_CtiParties[m_SipCalls[0]];
                        SipURI redirectUri = new SipURI(destination.RawValue);
                        redirectUri.Headers.Add("x-cr-id", Id);
                        if (m_SipCalls[0].Redirect(redirectUri, validity))
                            return new PartyResult(party);
                    return new PartyResult(ResultCode.DestinationNotFound, "Impossible to redirect that kind of call");
                    }

                    return new PartyResult(ResultCode.DestinationNotFound, "More than one call in conversation or no call in conversation!");
                }
                finally
                {
                    UACore.UnlockWrite(m_SipCallsSyncObject, "E391DA1C-5A3F-4A34-A77D-5AF42C5DFD44");
                }
            }
            catch(Exception ex)
            {
                return new PartyResult(ex);
            }
        }

        /// <summary>
        /// Stops recording with forcedstart first, then clears every call under the write lock. It
        /// returns the distinct parties cleared. Unlike Clear(int) it does not set m_Clearing, so
        /// AddCall still accepts calls afterwards.
        /// </summary>
        public PartyArrayResult Clear()
        {
            StopRecording(Server.RecordingAuthorizationMode.forcedstart);
            ICtiParty[] clearedParties = null;

            try
            {
                List<ICtiParty> alreadyClearedParties = new List<ICtiParty>();
                UACore.LockWrite(m_SipCallsSyncObject, "CE3D82FA-E5BB-4AA4-A923-4EEF68B26849", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    for(int i=0;i<m_SipCalls.Count;i++)
                    {
                        if(!alreadyClearedParties.Contains(m_CtiParties[m_SipCalls[i]]))
                            alreadyClearedParties.Add(m_CtiParties[m_SipCalls[i]]);
                        m_SipCalls[i].Clear();
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SipCallsSyncObject, "CE3D82FA-E5BB-4AA4-A923-4EEF68B26849");
                }

                clearedParties = new ICtiParty[alreadyClearedParties.Count];
                alreadyClearedParties.CopyTo(clearedParties);
            }
            catch (Exception ex)
            {
                return new PartyArrayResult(ex);
            }

            return new PartyArrayResult(clearedParties);
        }

        /// <summary>
        /// Sets m_Clearing before clearing, so calls arriving during or after the clear are refused
        /// by AddCall. Recording is not stopped by this overload.
        /// </summary>
        public PartyArrayResult Clear(int reason)
        {
            ICtiParty[] clearedParties = null;

            try
            {
                List<ICtiParty> alreadyClearedParties = new List<ICtiParty>();
                UACore.LockWrite(m_SipCallsSyncObject, "745ECB42-7ED8-4E8A-B940-8667DA1F36B9", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    m_Clearing = true;
                    for (int i = 0; i < m_SipCalls.Count; i++)
                    {
                        
                        if (!alreadyClearedParties.Contains(m_CtiParties[m_SipCalls[i]]))
                            alreadyClearedParties.Add(m_CtiParties[m_SipCalls[i]]);
                        m_SipCalls[i].Clear(reason);
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SipCallsSyncObject, "745ECB42-7ED8-4E8A-B940-8667DA1F36B9");
                }

                clearedParties = new ICtiParty[alreadyClearedParties.Count];
                alreadyClearedParties.CopyTo(clearedParties);
            }
            catch (Exception ex)
            {
                return new PartyArrayResult(ex);
            }

            return new PartyArrayResult(clearedParties);
        }

        public ConversationResult Transfer(ICtiParty requestor)
        {
            return Transfer(requestor, (ICtiController)null);
        }

        public ConversationResult Transfer(ICtiParty requestor, ICtiParty destination)
        {
            return Transfer(requestor, destination, null);
        }

        public ConversationResult Transfer(ICtiParty requestor, Destination destination)
        {
            return Transfer(requestor, destination, null);
        }

        public ConversationResult Transfer(ICtiParty requestor, ICtiController controller)
        {
            try
            {
                // In a conference only the requestor is cleared. CheckRoles then promotes a
                // consulted agent to agent if the requestor was the agent. The same conversation
                // is returned as the result.
                if (requestor.Conversation.IsConference)
                {
                    //conference has to end nicely by explicitely clearing the requestor, not the conversation, as it would leave the requestor connected to the other agent
                    ICtiConversation destination = requestor.Conversation;
                    (requestor as SipParty).Clear();
                    (destination as SipConversation).CheckRoles(requestor);
                    return new ConversationResult(destination);
                }
                // The transfer source is the requestor's connected peer, or a held peer when none
                // is connected. A ringer peer means the customer is still hearing ringback. In
                // that case the source becomes the dialing party, and the transfer finishes by
                // changing that party's destination instead of connecting.
                SipParty party = GetRelatedParty(requestor) as SipParty;
                bool toRetrieve = false;
                if (party == null)
                {
                    party = GetUnconstrainedRelatedParty(requestor) as SipParty;
                    if (party == null)
                        return new ConversationResult(ResultCode.DestinationNotFound, "Could not find a party that could be used as the transfer source.");
                }
                else
                {
                    Monitoring.Log(String.Format("totransfer {0} {1} {2}",party.DeviceDescription,party.Role,party.State),"SipConversation",MonitoringLevel.Informational);
                    if (party.IsRoleRinger)
                    {
                        toRetrieve = true;
                        party = GetRelatedDialingParty(requestor) as SipParty;
                        Monitoring.Log(String.Format("totransfer {0} {1} {2}", party.DeviceDescription, party.Role, party.State), "SipConversation", MonitoringLevel.Informational);
                    }
                }

                SipCall otherCall = null;
                UACore.LockRead(m_SipCallsSyncObject, "B52F7A8A-D06F-4187-A7CC-FFF88F9D81D4", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                List<SipCall> m_SafeSipCalls;
                try
                {
                    m_SafeSipCalls = new List<SipCall>(m_SipCalls);
                }
                finally
                {
                    UACore.UnlockRead(m_SipCallsSyncObject, "B52F7A8A-D06F-4187-A7CC-FFF88F9D81D4");
                }

                // The target is the earliest-connected held call other than the source, found on a
                // sorted copy of the list.
                m_SafeSipCalls.Sort(new SipCallComparer());
                for (int i = 0; i < m_SafeSipCalls.Count; i++)
                {
                    if (m_SafeSipCalls[i] != null && m_CtiParties[m_SafeSipCalls[i]].State == Server.PartyState.Held && !Object.ReferenceEquals(m_CtiParties[m_SafeSipCalls[i]], party))
                    {
                        otherCall = m_SafeSipCalls[i];
                        break;
                    }
                }

                if (otherCall == null)
                    return new ConversationResult(ResultCode.DestinationNotFound, "Could not find a party that could be used as the transfer destination.");

                SipParty otherParty = m_CtiParties[otherCall];

                ICtiConversation previousConversation=party.Conversation;
                SipParty previousParty = party;
                // The source party moves into a new conversation, and the target party follows it
                // there. The returned party objects replace the old references from this point on.
                // The transferring event receives both the old and the new parties.
                party = party.InitNewConversation(controller) as SipParty;
                SipParty otherPreviousParty=otherParty;
                otherParty = otherParty.ChangeConversation(party.Conversation as SipConversation, toRetrieve) as SipParty;

                (party.Conversation as SipConversation).CheckRoles();

                HandleEvtTransferring(new object[] { party.Conversation.Controller, previousConversation, party.Conversation, new ICtiParty[] { previousParty, otherPreviousParty }, new ICtiParty[] { party, otherParty } });
                // In the ringer case the old conversation is linked to the new one in the core and
                // cleared before the source is redirected to the target.
                if (toRetrieve)
                {
                    m_Core.AddTransferAssociation(previousConversation.Id, party.Conversation.Id);
                    previousConversation.Clear();
                    party.ChangeDestination(otherParty);
                }
                else
                {
                    party.ConnectTo(otherParty, false);
                }
                return new ConversationResult(party.Conversation);
            }
            catch (Exception ex)
            {
                return new ConversationResult(ex);
            }
        }

        /// <summary>
        /// Same as the held-party transfer, but with a caller-given target party. It has no
        /// conference or ringer handling.
        /// </summary>
        public ConversationResult Transfer(ICtiParty requestor, ICtiParty destination, ICtiController controller)
        {
            try
            {
                SipParty party = GetRelatedParty(requestor) as SipParty;
                if (party == null)
                {
                    party = GetUnconstrainedRelatedParty(requestor) as SipParty;
                    if (party == null)
                        return new ConversationResult(ResultCode.DestinationNotFound, "Could not find a party that could be used as the transfer source.");
                }

                ICtiConversation previousConversation=party.Conversation;
                SipParty previousParty = party;
                party = party.InitNewConversation(controller) as SipParty;
                SipParty otherParty = destination as SipParty;
                destination = (destination as SipParty).ChangeConversation(party.Conversation as SipConversation, false);

                (party.Conversation as SipConversation).CheckRoles();

                HandleEvtTransferring(new object[] { party.Conversation.Controller, previousConversation, party.Conversation, new ICtiParty[] { previousParty, otherParty }, new ICtiParty[] { party, destination } });

                party.ConnectTo(destination, false);


                return new ConversationResult(party.Conversation);
            }
            catch (Exception ex)
            {
                return new ConversationResult(ex);
            }
        }

        /// <summary>
        /// Transfers the requestor's peer, or the only party when there is no requestor, to an
        /// address. With the REFER capability or ReferIsPrefered, autonomous REFER is tried first
        /// and re-INVITE second. Otherwise capability 0 or re-INVITE is tried first and autonomous
        /// REFER second. A REFER leaves the party in this conversation and records the association
        /// with this Id only. A re-INVITE moves the party to a new conversation and connects it,
        /// after mapping internal destinations.
        /// </summary>
        public ConversationResult Transfer(ICtiParty requestor, Destination destination, ICtiController controller)
        {
            try
            {
                SipParty party = null;
                if (requestor == null)
                {
                    if (Parties.Length == 1)
                        party = Parties[0] as SipParty;
                    else return new ConversationResult(ResultCode.DestinationNotFound, "No requestor provided and more than one party in the conversation.");
                }
                else
                {
                    party = GetRelatedParty(requestor) as SipParty;
                    if (party == null)
                    {
                        party = GetUnconstrainedRelatedParty(requestor) as SipParty;
                        if (party == null)
                            return new ConversationResult(ResultCode.DestinationNotFound, "Could not find a party that could be used as the transfer source.");
                    }
                }

                ICtiConversation previousConversation=party.Conversation;
                SipParty previousParty = party;
                if(((party.Capabilities & Server.Configuration.DeviceCapabilities.ReferMethod)==Server.Configuration.DeviceCapabilities.ReferMethod) || m_Core.Settings.ReferIsPrefered)
                {
                    if (((party.Capabilities & Server.Configuration.DeviceCapabilities.AutonomousReferTransfer) == Server.Configuration.DeviceCapabilities.AutonomousReferTransfer) && party.AllowsRefer)
                    {
                        Monitoring.Log(String.Format("PIR {0} is sending refer to {1}",party.DeviceDescription,destination.RawValue),"SipConversation");
                        party.SendRefer(destination);
                        m_Core.AddTransferAssociation(Id);
                    }
                    else if (((party.Capabilities & Server.Configuration.DeviceCapabilities.ReinviteMethod) == Server.Configuration.DeviceCapabilities.ReinviteMethod))
                    {
                        string internalDestination = m_Core.InternalDestination(destination.RawValue);

                        if (!String.IsNullOrEmpty(internalDestination))
                            destination = m_Controller.GetInternalDestinationMapping(this, destination, internalDestination);

                        if (destination != null)
                        {
                            party = party.InitNewConversation(controller) as SipParty;
                            HandleEvtTransferring(new object[] { party.Conversation.Controller, previousConversation, party.Conversation, new ICtiParty[] { previousParty }, new ICtiParty[] { party } });
                            if (!String.IsNullOrEmpty(destination.RawValue))
                            {
                                Monitoring.Log(String.Format("PIR {0} is connecting to {1}",party.DeviceDescription,destination.RawValue),"SipConversation");
                                party.ConnectTo(destination, false, false);
                                m_Core.AddTransferAssociation(previousConversation.Id, party.Conversation.Id);
                            }
                            else
                            {
                                Monitoring.Log(String.Format("PIR Returning success without action"), "SipConversation");
                                return new ConversationResult(ResultCode.OtherDestination);
                            }
                        }
                        else return new ConversationResult(ResultCode.ServerError, "Destination is null");
                    }
                    else return new ConversationResult(ResultCode.ServerError, "There is no allowed transfer method (neither re-invite, neither refer): check devices.config!");
                }
                else
                {
                    // Only this path checks that the URI is valid and has both host and user; the
                    // re-INVITE path under the REFER preference connects without that check.
                    if (party.Capabilities == 0 || ((party.Capabilities  & Server.Configuration.DeviceCapabilities.ReinviteMethod) == Server.Configuration.DeviceCapabilities.ReinviteMethod))
                    {
                        string internalDestination = m_Core.InternalDestination(destination.RawValue);

                        if (!String.IsNullOrEmpty(internalDestination))
                            destination = m_Controller.GetInternalDestinationMapping(this, destination, internalDestination);

                        if (destination != null)
                        {
                            SipURI todest = new SipURI(destination.RawValue);
                            if (!todest.IsValid || String.IsNullOrEmpty(todest.Host) || String.IsNullOrEmpty(todest.User))
                                return new ConversationResult(ResultCode.ServerError, "destination is invalid");
                            party = party.InitNewConversation(controller) as SipParty;
                            HandleEvtTransferring(new object[] { party.Conversation.Controller, previousConversation, party.Conversation, new ICtiParty[] { previousParty }, new ICtiParty[] { party } });
                            if (!String.IsNullOrEmpty(destination.RawValue))
                            {
                                Monitoring.Log(String.Format("{0} is connecting to {1}", party.DeviceDescription, destination.RawValue), "SipConversation");
                                party.ConnectTo(destination, false, false);
                                m_Core.AddTransferAssociation(previousConversation.Id, party.Conversation.Id);
                            }
                            else
                            {
                                Monitoring.Log(String.Format("Returning success without action"), "SipConversation");
                                return new ConversationResult(ResultCode.OtherDestination);
                            }
                        }
                        else return new ConversationResult(ResultCode.ServerError, "destination is null");
                    }
                    else if ((party.Capabilities & Server.Configuration.DeviceCapabilities.AutonomousReferTransfer) == Server.Configuration.DeviceCapabilities.AutonomousReferTransfer && party.AllowsRefer)
                    {
                        Monitoring.Log(String.Format("{0} is sending refer to {1}", party.DeviceDescription, destination.RawValue), "SipConversation");
                        party.SendRefer(destination);
                        m_Core.AddTransferAssociation(Id);
                    }
                    else return new ConversationResult(ResultCode.ServerError, "There is no allowed transfer method (neither re-invite, neither refer): check devices.config!");
                }

                
                // After a REFER the party has not changed conversation, so the result is the
                // source party's current conversation.
                return new ConversationResult(party.Conversation);
            }
            catch (Exception ex)
            {
                return new ConversationResult(ex);
            }
        }

        /// <summary>
        /// Moves the replacement party into the replaced party's conversation and connects it to
        /// the replaced party's peer, found as connected first and connected-or-held second. The
        /// replaced party's role is set to Null before the move, and the replacement becomes
        /// Customer only after connecting. If no peer exists the replacement is moved but not
        /// connected.
        /// </summary>
        public ConversationResult Replace(ICtiParty toReplace, ICtiParty replacement)
        {
            try
            {
                Monitoring.Log(String.Format("Replace {0}({1}) by {2}({3}) in conversation {4}",toReplace.ID,toReplace.Conversation.Id,replacement.ID,replacement.Conversation.Id,Id),"SipConversation");
                SipParty party = GetRelatedParty(toReplace) as SipParty;
                if (party == null)
                    party = GetUnconstrainedRelatedParty(toReplace) as SipParty;
                if (party != null)
                    Monitoring.Log(String.Format("After replace, {0}({1}) will be connected to {2}({3})",replacement.ID,replacement.Conversation.Id,party.ID,party.Conversation.Id),"SipConversation");
                SipParty replacedParty = toReplace as SipParty;
                SipParty replacementParty = replacement as SipParty;

                replacedParty.Role = PartyRole.Null;
                ICtiConversation previousConversation = replacement.Conversation;
                replacementParty = replacementParty.ChangeConversation(replacedParty.Conversation as SipConversation, false) as SipParty;
                Monitoring.Log(String.Format("{0} has moved to conversation {1}",replacementParty.ID,replacementParty.Conversation.Id),"SipConversation");
                HandleEvtTransferring(new object[] { Controller, previousConversation, this, new ICtiParty[] { replacedParty }, new ICtiParty[] { replacementParty } });

                if (party != null)
                {
                    Monitoring.Log(String.Format("Connecting {0}({1}) to {2}({3})",replacementParty.ID,replacementParty.Conversation.Id,party.ID,party.Conversation.Id),"SipConversation");
                    replacementParty.ConnectTo(party, false);
                }

                replacementParty.Role = PartyRole.Customer;

                return new ConversationResult(this);
            }
            catch (Exception ex)
            {
                return new ConversationResult(ex);
            }
        }

        /// <summary>
        /// Holds the write lock for the whole secure connect. A null requestor, or one that is not
        /// a SipParty, or a null destination is logged and returned as InvalidArgument.
        /// </summary>
        public PartyResult SecureReconnect(ICtiParty requestor, Destination destination)
        {
            try
            {
                SipParty realrequestor = requestor as SipParty;
                if (realrequestor != null)
                {
                    if (destination != null)
                    {
                        UACore.LockWrite(m_SipCallsSyncObject, "85AB0ADD-B457-4381-9710-099F74582E2A", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                        try
                        {
                            return new PartyResult(realrequestor.SecureConnectTo(destination, true));
                        }
                        finally
                        {
                            UACore.UnlockWrite(m_SipCallsSyncObject, "85AB0ADD-B457-4381-9710-099F74582E2A");
                        }
                    }
                    else
                    {
                        Monitoring.Log("Destination is null while executing reconnect -> Ignoring", MonitoringLevel.Warning);
                        return new PartyResult(ResultCode.InvalidArgument, "Destination is null");
                    }
                }
                else
                {
                    Monitoring.Log("Requestor party is null while executing reconnect -> Ignoring", MonitoringLevel.Warning);
                    return new PartyResult(ResultCode.InvalidArgument, "Requestor party is null");
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        /// <summary>
        /// Same checks and locking as SecureReconnect, but uses a plain ConnectTo with true as the
        /// second argument.
        /// </summary>
        public PartyResult Reconnect(ICtiParty requestor, Destination destination)
        {
            try
            {
                SipParty realrequestor = requestor as SipParty;
                if (realrequestor != null)
                {
                    if (destination != null)
                    {
                        UACore.LockWrite(m_SipCallsSyncObject, "30B689EE-66E8-46E8-8E8C-57AAEC6BF73A", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                        try
                        {
                            return new PartyResult(realrequestor.ConnectTo(destination, true));
                        }
                        finally
                        {
                            UACore.UnlockWrite(m_SipCallsSyncObject, "30B689EE-66E8-46E8-8E8C-57AAEC6BF73A");
                        }
                    }
                    else
                    {
                        Monitoring.Log("Destination is null while executing reconnect -> Ignoring", MonitoringLevel.Warning);
                        return new PartyResult(ResultCode.InvalidArgument, "Destination is null");
                    }
                }
                else
                {
                    Monitoring.Log("Requestor party is null while executing reconnect -> Ignoring", MonitoringLevel.Warning);
                    return new PartyResult(ResultCode.InvalidArgument, "Requestor party is null");
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyResult(ex);
            }
        }

        /// <summary>
        /// Without a bridge, the requestor is connected to the controller's conference resource,
        /// which returns the bridge party, and its connected peer then joins the bridge by address.
        /// Every held party then joins too, hidden if the bridge is hidden. The conference-started
        /// event fires only if there was no bridge before and there is one now. The result lists
        /// every party asked to join.
        /// </summary>
        public PartyArrayResult Conference(ICtiParty requestor)
        {
            bool lastConferenceSet = IsConference;
            ICtiParty[] result = null;
            try
            {
                List<ICtiParty> partiesInvolved = new List<ICtiParty>();
                UACore.LockWrite(m_SipCallsSyncObject, "3BE1478F-CBC7-4B54-9F39-5655D629FE4F", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    SipParty confBridge = ConferenceBridge as SipParty;
                    if (confBridge == null)
                    {
                        SipParty relatedParty = GetRelatedParty(requestor) as SipParty;
                        confBridge = ((SipParty)requestor).ConnectTo(Controller.GetResource(this, PartyRole.Conference), false, true) as SipParty;
                        partiesInvolved.Add(requestor);
                        if (relatedParty != null)
                        {
                            relatedParty.ConnectTo(new Destination(confBridge.Address, PartyRole.Conference, confBridge.Address), false, true);
                            partiesInvolved.Add(relatedParty);
                        }
                    }

                    if (confBridge != null)
                    {
                        for (int i = 0; i < m_SipCalls.Count; i++)
                        {
                            if (m_CtiParties[m_SipCalls[i]].State == Server.PartyState.Held)
                            {
                                partiesInvolved.Add(m_CtiParties[m_SipCalls[i]]);
                                m_CtiParties[m_SipCalls[i]].ConnectTo(new Destination(confBridge.Address, PartyRole.Conference, confBridge.Address), false, confBridge.Hidden);
                            }
                        }
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SipCallsSyncObject, "3BE1478F-CBC7-4B54-9F39-5655D629FE4F");
                }

                result = new ICtiParty[partiesInvolved.Count];
                partiesInvolved.CopyTo(result);

                if (!lastConferenceSet && IsConference)
                    HandleEvtConferenceStatusChanged(new object[] { m_Controller, this, true });
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyArrayResult(ex);
            }

            return new PartyArrayResult(result);
        }

        /// <summary>
        /// Like Conference(ICtiParty) but with a caller-given bridge destination, and refused when
        /// a bridge already exists. Parties join using the bridge party's DNIS and the
        /// destination's address, and they are not hidden.
        /// </summary>
        public PartyArrayResult Conference(ICtiParty requestor, Destination conferenceBridge)
        {
            ICtiParty[] result = null;
            bool lastConferenceSet = IsConference;
            try
            {
                List<ICtiParty> partiesInvolved = new List<ICtiParty>();
                UACore.LockWrite(m_SipCallsSyncObject, "999AC2F0-8E9C-4736-B688-C3008497D1FC", "ZalriRex.SipServer.SipConversation.m_SipCalls");
                try
                {
                    SipParty confBridge = ConferenceBridge as SipParty;
                    if (confBridge == null)
                    {
                        SipParty relatedParty = GetRelatedParty(requestor) as SipParty;
                        confBridge = ((SipParty)requestor).ConnectTo(conferenceBridge, false) as SipParty;
                        partiesInvolved.Add(requestor);
                        if (relatedParty != null)
                        {
                            relatedParty.ConnectTo(new Destination(confBridge.DNIS, PartyRole.Conference, conferenceBridge.Address), false);
                            partiesInvolved.Add(relatedParty);
                        }
                    }
                    else
                        return new PartyArrayResult(ResultCode.InvalidArgument, "A conference bridge is already in use in that conversation");

                    if (confBridge != null)
                    {
                        for (int i = 0; i < m_SipCalls.Count; i++)
                        {
                            if (m_CtiParties[m_SipCalls[i]].State == Server.PartyState.Held)
                            {
                                partiesInvolved.Add(m_CtiParties[m_SipCalls[i]]);
                                m_CtiParties[m_SipCalls[i]].ConnectTo(new Destination(confBridge.DNIS, PartyRole.Conference, conferenceBridge.Address), false);
                            }
                        }
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SipCallsSyncObject, "999AC2F0-8E9C-4736-B688-C3008497D1FC");
                }

                result = new ICtiParty[partiesInvolved.Count];
                partiesInvolved.CopyTo(result);

                if (!lastConferenceSet && IsConference)
                    HandleEvtConferenceStatusChanged(new object[] { m_Controller, this, true });
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
                return new PartyArrayResult(ex);
            }

            return new PartyArrayResult(result);
        }

        public ICtiController Controller
        {
            get
            {
                return m_Controller;
            }
            set
            {
                m_Controller = value;
            }
        }

        public void Popup(ICtiParty target, string url)
        {
            (target as SipParty).Popup(url);
        }


        /// <summary>
        /// Resolves a resource URI from the device configuration for this conversation; an empty
        /// result is logged and returned.
        /// </summary>
        public string GetResourceUri(ResourceRole role)
        {
            string uri = m_Core.Devices.GetResourceUri(role, this);
            if (string.IsNullOrEmpty(uri))
                Monitoring.Log(string.Format("GetResourceUri returned null {0}", role), "SipConversation");
            return uri;
        }

        public string GetOutboundGateway(string carrier, out string resourceId)
        {
            string uri = m_Core.Devices.GetOutboundGatewayUri(this, carrier, out resourceId);
            if (string.IsNullOrEmpty(uri))
                Monitoring.Log(string.Format("GetOutboundGatewayUri returned null {0}", carrier), "SipConversation");
            return uri;
        }

        public string GetResourceUri(ResourceRole role, ICtiParty party)
        {
            string uri = m_Core.Devices.GetResourceUri(role, party);
            if (string.IsNullOrEmpty(uri))
                Monitoring.Log(string.Format("GetResourceUri returned null {0} (party is {1})", role, party == null ? "null" : "not null"), "SipConversation");
            return uri;
        }

        public int CurrentResourceFailed(ResourceRole role)
        {
            return m_Core.Devices.CurrentResourceFailed(role, this);
        }

        /// <summary>
        /// Reorders the arguments into the array layout HandleEvtTransferring(object) expects:
        /// controller, from, to, removed, added.
        /// </summary>
        public static void HandleEvtTransferring(ICtiController controller, ICtiConversation from, ICtiParty[] removed, ICtiConversation to, ICtiParty[] added)
        {
            HandleEvtTransferring(new object[] { controller, from, to, removed, added });
        }

        /// <summary>
        /// The HandleEvt* methods take one packed object array (controller, conversation, then
        /// event data) and call the matching controller method. Controller exceptions are logged
        /// and do not reach the code that raised the event.
        /// </summary>
        static void HandleEvtPartyOffered(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            try
            {
                controller.EvtPartyOffered(conv,party);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtPartyOffered");
            }
        }

        static void HandleEvtPartyConnected(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            try
            {
                controller.EvtPartyConnected(conv, party);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex,"HandleEvtPartyConnected");
            }
        }

        static void HandleEvtHiddenPartyConnected(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            try
            {
                controller.EvtHiddenPartyConnected(conv, party);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtPartyConnected");
            }
        }
		

        static void HandleEvtPartyHeld(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            try
            {
                controller.EvtPartyHeld(conv,party);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtPartyHeld");
            }
        }

        static void HandleEvtPartyDialing(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            try
            {
                controller.EvtPartyDialing(conv, party);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtPartyDialing");
            }
        }

        static void HandleEvtPartyRinging(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            try
            {
                controller.EvtPartyRinging(conv, party);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtPartyDialing");
            }
        }

        static void HandleEvtPartyDisconnected(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            // Index 3 must hold a boxed int; unboxing happens before the try block.
            int clearInfo = (int)objs[3];
            try
            {
                controller.EvtPartyDisconnected(conv, party, clearInfo);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtPartyDisconnected");
            }
        }

        static void HandleEvtHiddenPartyDisconnected(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            int clearInfo = (int)objs[3];
            try
            {
                controller.EvtHiddenPartyDisconnected(conv, party, clearInfo);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtPartyDisconnected");
            }
        }
  
		
        static void HandleEvtConferenceStatusChanged(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            bool conference =(bool) objs[2];
            try
            {
                controller.EvtConferenceStatusChanged(conv, conference);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtConferenceStatusChanged");
            }
        }

        static void HandleEvtConversationDataChanged(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            Server.IConversationProperties properties = objs[2] as Server.IConversationProperties;
            try
            {
                controller.EvtConversationDataChanged(conv, properties);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtConversationChanged");
            }
        }

        static void HandleEvtTransferring(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation from = objs[1] as ICtiConversation;
            ICtiConversation to = objs[2] as ICtiConversation;
            ICtiParty[] removed = objs[3] as ICtiParty[];
            ICtiParty[] added = objs[4] as ICtiParty[];
            try
            {
                controller.EvtTransferring(from, removed, to, added);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtTransferring");
            }
        }

        static void HandleEvtDtmfReceived(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            ICtiParty party = objs[2] as ICtiParty;
            string signal = objs[3] as string;
            try
            {
                controller.EvtDtmfReceived(conv, party, signal);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtDtmfReceived");
            }
        }

        static void HandleEvtTransferSucceeded(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            try
            {
                controller.EvtTransferSucceeded(conv);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtTransferSucceeded");
            }
        }

        static void HandleEvtTransferFailed(object obj)
        {
            object[] objs = obj as object[];
            ICtiController controller = objs[0] as ICtiController;
            ICtiConversation conv = objs[1] as ICtiConversation;
            try
            {
                controller.EvtTransferFailed(conv);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "HandleEvtTransferFailed");
            }
        }

        private class SipCallComparer : IComparer<SipCall>
        {
            /// <summary>
            /// Orders calls by ascending LastConnected, so the earliest-connected call comes first
            /// in Retrieve, GetToBeRetrieved and Transfer.
            /// </summary>
            public int Compare(SipCall x, SipCall y)
            {
                return x.LastConnected.CompareTo(y.LastConnected);
            }
        }
    }
}
