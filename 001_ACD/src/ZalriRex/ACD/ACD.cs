/*
 * Runs an automatic distributor that matches waiting items to agents. Dispatcher triggers and
 * admin events do not change agents or items themselves; they append agent changes, queue requests
 * and pending checks to locked lists. A manager thread drains those lists in order, applies them
 * in CompleteQueues, and then calls Distribute. Distribute ranks every allowed agent/item pair and
 * offers items from the top of the ranking down. About once a second it also rereads the license
 * count, which caps how many agent records may exist. It then hands a snapshot to a second thread,
 * which builds each agent's pickable-item summary and publishes it per agent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;
using ZalriRex.Tools.Threading;

namespace ZalriRex.ACD
{
    // Implements the main ACD class.
    public class ACD
    {
        /// <summary>
        /// Called twice in ReadLicenseFile. The first call passes no buffer and a size of 0 to
        /// learn the table size. The second call fills a buffer of that size.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern UInt32 GetSystemFirmwareTable(UInt32 FirmwareTableProviderSignature, UInt32 FirmwareTableID, IntPtr pFirmwareTableBuffer, UInt32 BufferSize);

        /// <summary>
        /// ReadLicenseFile imports these ASCII bytes as the modulus of the RSA public key, with the
        /// exponent bytes 1, 0, 1. The key is used to check the license signature.
        /// </summary>
        private static readonly byte[] LicenseKeyModulus = Encoding.ASCII.GetBytes("LICENSE_KEY_MODULUS_PLACEHOLDER");

        // Various data structures that we maintain.
        private Dictionary<string, Interaction> Interactions = new Dictionary<string, Interaction>();
        /// <summary>
        /// Holds queues by id. A personal queue created in _AccessPoint_AgentAddedEvent uses the
        /// agent id as its key, so Distribute and ComputeAgentsQueuesInfo find an agent's own queue
        /// with the agent id.
        /// </summary>
        private Dictionary<string, Queue> Queues = new Dictionary<string, Queue>();
        /// <summary>
        /// Maps an agent id to its live record. The number of entries is what the license count
        /// limits, and AddState and the removal path copy it into the LicensesInUse counter.
        /// </summary>
        private Dictionary<string, AgentRecord> States = new Dictionary<string, AgentRecord>();
        /// <summary>
        /// Holds the location set for each agent id by SetAgentOverride. CreateAgentRecord reads
        /// it, so a record created after the location arrived still gets that location.
        /// </summary>
        private Dictionary<string, string> AgentLocations = new Dictionary<string, string>();
        /// <summary>
        /// Guarded by locking on itself. _PlanningGates is also only touched under this lock,
        /// because FillTeamRules runs inside it and creates the gates.
        /// </summary>
        private Dictionary<string, Team> Teams = new Dictionary<string, Team>();
        /// <summary>
        /// Agent ids whose availability must be confirmed after the next pass. Duplicates are
        /// allowed. The manager thread moves them all into a local list before CompleteQueues, and
        /// CheckAgents processes that list after Distribute.
        /// </summary>
        private List<string> PendingChecks = new List<string>();
        /// <summary>
        /// Agent changes not yet applied, in arrival order. The manager thread takes them from the
        /// front. It stops before a second distribution-key change for an agent already in the
        /// batch, so an agent's key changes apply one per pass.
        /// </summary>
        private List<AgentChange> ChangedDoneQueue = new List<AgentChange>();
        /// <summary>
        /// Queue requests from dispatcher threads. In CompleteQueues their kind is decided in this
        /// order: a Delta set, then an ExecutionTarget set, then a null Target (unqueue), then
        /// BroadcastToAll, and otherwise a new item on Target.
        /// </summary>
        private Queue<QueueRequest> QueuedOps = new Queue<QueueRequest>();
        /// <summary>
        /// The last queue summary text sent for each agent. SetQueueExtra compares against it and
        /// skips unchanged writes. Removing an agent drops its entry, so a returning agent gets a
        /// fresh write.
        /// </summary>
        private Dictionary<string, string> _AgentQueueTexts = new Dictionary<string, string>();

        // Various trace stuff.
        private string _TraceInfo = string.Empty;
        /// <summary>
        /// Set by the trace trigger or by TraceInfo. Distribute builds the full trace while it is
        /// set and clears it at the end, and the manager loop stops idling as soon as it is set.
        /// </summary>
        private bool _TraceInfoRequested;
        /// <summary>
        /// When not empty, Distribute appends one line per ranked offer to this file after each
        /// pass, but only if the pass produced text.
        /// </summary>
        public string DistributionTraceFile { get { return _DistributionTraceFile; } set { _DistributionTraceFile = value; } }
        private string _DistributionTraceFile;
        /// <summary>
        /// When not empty, Distribute builds a second, detailed trace of queues, agents and offers
        /// and appends it to this file after every pass.
        /// </summary>
        public string VerboseTraceFile { get { return _VerboseTraceFile; } set { _VerboseTraceFile = value; } }
        private string _VerboseTraceFile;
        /// <summary>
        /// -1 means no limit, because every check reads `_Licenses &gt;= 0 &amp;&amp; count &gt;=
        /// _Licenses`. The manager thread replaces it with the result of ReadLicenseFile on its
        /// first one-second pass and again at each LicenseTimeout.
        /// </summary>
        private int _Licenses = -1;
        /// <summary>
        /// Milliseconds between license rereads. The first read still happens on the first
        /// one-second pass, because the last-read time starts at DateTime.MinValue. After each read
        /// it becomes 300000 or 10000, depending on the count.
        /// </summary>
        private int LicenseTimeout = 5 * 60 * 1000;
        /// <summary>
        /// Bound in InitPerfCounters. If binding fails these can stay null; updates to Licenses are
        /// null-checked, and updates to LicensesInUse sit in empty try blocks.
        /// </summary>
        internal ZalriRex.Tools.Diagnostics.PerformanceCounter ContactsWaiting;
        internal ZalriRex.Tools.Diagnostics.PerformanceCounter Licenses;
        internal ZalriRex.Tools.Diagnostics.PerformanceCounter LicensesInUse;
        private static IMonitoring _Monitoring;
        /// <summary>
        /// Shared by all instances and by the nested notifier. When nothing was assigned, the first
        /// read creates a NullMonitoring with Error, Warning, Information and Debug enabled.
        /// </summary>
        public static IMonitoring Monitoring
        {
            get
            {
                if (_Monitoring == null)
                {
                    _Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
                    _Monitoring.LogLevel = MonitoringLevel.Error | MonitoringLevel.Warning | MonitoringLevel.Information | MonitoringLevel.Debug;
                }
                return _Monitoring;
            }
            set
            {
                _Monitoring = value;
            }
        }
        /// <summary>
        /// These three counters and SkippedLoopsChanged end the manager thread's idle wait as soon
        /// as any is non-zero. The manager resets them when it drains the lists; _PendingChanges is
        /// set to the number of changes left behind.
        /// </summary>
        private int _PendingChanges;
        private int _PendingRequests;
        private int _PendingChecks;
        /// <summary>
        /// Cleared at the start of every Distribute agent scan; a non-zero value also wakes the
        /// manager loop.
        /// </summary>
        public bool SkippedLoopsChanged;

        // Various flags.
        bool _Paused;
        /// <summary>
        /// Runs ManagerThread_Execute, the only place that drains the pending lists and calls
        /// CompleteQueues and Distribute.
        /// </summary>
        private ControlledThread ManagerThread;
        /// <summary>
        /// Runs PerfThread_Execute, which computes the per-agent pickup summaries when
        /// _ComputeState is Pending.
        /// </summary>
        private ControlledThread PerfThread;
        private AdminAccess _AccessPoint;
        /// <summary>
        /// Read from settings in the constructor. It is passed to Interaction.GetAffinity by both
        /// Distribute and ComputeAgentsQueuesInfo, and can be changed at run time through
        /// SetEvaluationMode.
        /// </summary>
        private A.X m_PreferredAgentDistMode;
        private DispatcherClient _DispatcherClient;
        private DispatcherNotifier _Notifier;
        private NameValueCollection _Settings;
        private bool _SendQueuePositionChanged = true;
        private bool _VerboseTracing;
        private bool _VerboseTracingShowCounters;
        /// <summary>
        /// When true, CreateQueue and _AccessPoint_AgentAddedEvent load saved queues with
        /// Queue.Load, and Stop saves every queue with Queue.Save.
        /// </summary>
        private bool _UseSerialized;
        /// <summary>
        /// Decides which request field ReadWaitingItem fills from the item's tenth value:
        /// OtherPriority when true, PrioritySetting when false.
        /// </summary>
        private bool _MaxWaitOverflowUsesEWT;
        /// <summary>
        /// Optional hook. For each candidate offer, except one for an explicitly requested item, it
        /// may rewrite level, wait, bonus and penalty by reference. An exception it throws is
        /// logged, and the offer is still added.
        /// </summary>
        private IDistributionKeysEvaluator _Evaluator;
        /// <summary>
        /// Milliseconds passed to StartCall when an item that was already handed to an agent is
        /// unqueued. It defaults to 3000 when the setting is missing or does not parse.
        /// </summary>
        private long preferredagentqueuetimeignoretime = 3000;
        /// <summary>
        /// Location-pair costs for one ComputeAgentsQueuesInfo run; it is cleared at the start of
        /// each run. LocComparer makes the pair lookup ignore case.
        /// </summary>
        private Dictionary<Tuple<string, string>, float> _LocationsCache = new Dictionary<Tuple<string, string>, float>(new LocComparer());
        private object _AgentsQueueInfoMapLock = new object();
        /// <summary>
        /// Replaced as a whole under _AgentsQueueInfoMapLock and never changed after publication.
        /// Readers take the reference under the lock and then enumerate it without the lock. It
        /// stays null until the first computation finishes.
        /// </summary>
        private Dictionary<string, AgentQueueInfo> _AgentsQueuesInfo;
        /// <summary>
        /// The last pending count reported for each user by OnPendingCountChanged.
        /// ComputeAgentsQueuesInfo copies it under its own lock and appends each agent's value to
        /// the published summary.
        /// </summary>
        private Dictionary<string, int> _AgentsQueueSocialCounts = new Dictionary<string, int>();
        /// <summary>
        /// Per step name, the stopwatches of recent manager passes, newest last. AverageSpeedStat
        /// empties them when a trace is built.
        /// </summary>
        private SortedList<string, SlidingList<Stopwatch>> methodscuruse = new SortedList<string, SlidingList<Stopwatch>>();
        private const int MaxTimings = 50;
        /// <summary>
        /// The handshake between the two threads: the manager sets Pending, the perf thread sets
        /// Computing and then Idle.
        /// </summary>
        private ComputeState _ComputeState;
        /// <summary>
        /// Step timings captured by the manager when a trace is requested; TraceInfo appends them
        /// to the trace text.
        /// </summary>
        private string _TraceInfoPresent = string.Empty;
        /// <summary>
        /// Shared across instances and reused between license reads. Stop clears it, and
        /// ReadLicenseFile rebuilds it when a later use throws ObjectDisposedException.
        /// </summary>
        private static RSACryptoServiceProvider _rsaProvider;
        /// <summary>
        /// Base64 SHA-1 digest of the fingerprint and license content from the last successful
        /// verification. A later failure with the same digest is logged differently from a failure
        /// with a new one.
        /// </summary>
        private string _publicKeyInfo;
        /// <summary>
        /// The readable fingerprint text from the last successful verification. It is logged when a
        /// later check fails with a different digest.
        /// </summary>
        private string _publicKeySignature;
        /// <summary>
        /// Starts true. ReadLicenseFile logs only when this flips, so repeated failures or repeated
        /// successes do not repeat the fingerprint messages.
        /// </summary>
        private bool _licenseValid = true;
        /// <summary>
        /// One gate per planning id, shared by every team rule that names that id.
        /// GetOrCreatePlanningGate adds gates and nothing removes them.
        /// </summary>
        private Dictionary<string, PlanningGate> _PlanningGates = new Dictionary<string, PlanningGate>();

        internal bool SendQueuePositionChanged
        {
            get { return _SendQueuePositionChanged; }
        }

        internal bool MaxWaitOverflowUsesEWT
        {
            get { return _MaxWaitOverflowUsesEWT; }
        }

        /// <summary>
        /// The order matters here. Settings are parsed before anything reads them. The admin
        /// handlers are subscribed before existing objects are replayed, so nothing added in
        /// between is missed. The worker threads start before the dispatcher client and notifier
        /// exist.
        /// </summary>
        public ACD(string instanceName, AdminAccess adminAccess, IDispatcher mainDispatcher, bool useSerializedQueues, bool sendQueuePositionChanged, bool maxWaitOverflowUsesEWT, IDistributionKeysEvaluator customEvaluator, NameValueCollection settings)
        {
            _Settings = settings;
            try
            {
                // TryParse writes 0 when it fails, so the default has to be restored explicitly.
                // The catch covers a null settings collection.
                if (!long.TryParse(_Settings[A.NB.A(16847)], out preferredagentqueuetimeignoretime))
                    preferredagentqueuetimeignoretime = 3000;
            }
            catch
            {
                preferredagentqueuetimeignoretime = 3000;
            }
            try
            {
                int mode;
                // Any integer is cast to A.X unchecked. A missing or non-numeric value gives
                // A.X.Default, and a null settings collection leaves the field at its default.
                if (int.TryParse(_Settings[A.NB.A(16894)], out mode))
                    m_PreferredAgentDistMode = (A.X)mode;
                else
                    m_PreferredAgentDistMode = A.X.Default;
            }
            catch { }
            _Evaluator = customEvaluator;
            InitPerfCounters();
            _UseSerialized = useSerializedQueues;
            _SendQueuePositionChanged = sendQueuePositionChanged;
            _MaxWaitOverflowUsesEWT = maxWaitOverflowUsesEWT;
            _AccessPoint = adminAccess;

            // Subscribed before the replay loops below, so objects the access point adds in the
            // meantime still reach these handlers.
            _AccessPoint.QueueAddedEvent += new QueueAddedDelegate(_AccessPoint_QueueAddedEvent);
            _AccessPoint.QueueDeletedEvent += new QueueDeletedDelegate(_AccessPoint_QueueDeletedEvent);
            _AccessPoint.QueueUpdatedEvent += new QueueUpdatedDelegate(_AccessPoint_QueueUpdatedEvent);
            _AccessPoint.TeamAddedEvent += new TeamAddedDelegate(_AccessPoint_TeamAddedEvent);
            _AccessPoint.TeamDeletedEvent += new TeamDeletedDelegate(_AccessPoint_TeamDeletedEvent);
            _AccessPoint.TeamUpdatedEvent += new TeamUpdatedDelegate(_AccessPoint_TeamUpdatedEvent);
            _AccessPoint.PlanningUpdatedEvent += new PlanningUpdatedDelegate(_AccessPoint_PlanningUpdatedEvent);
            _AccessPoint.AgentAddedEvent += new AgentAddedDelegate(_AccessPoint_AgentAddedEvent);
            _AccessPoint.AgentUpdatedEvent += new AgentUpdatedDelegate(_AccessPoint_AgentUpdatedEvent);
            // Queues are replayed first and teams last. FillTeamRules looks up each cross-point
            // queue in Queues and only logs queues it cannot find, so teams replayed before their
            // queues would get no rules for them.
            foreach (ZalriRex.Admin.Queue q in _AccessPoint.Queues)
                _AccessPoint_QueueAddedEvent(q);
            foreach (ZalriRex.Admin.Agent a in _AccessPoint.ActiveAgents)
                _AccessPoint_AgentAddedEvent(a);
            foreach (ZalriRex.Admin.Team t in _AccessPoint.Teams)
                _AccessPoint_TeamAddedEvent(t);

            // Both threads start here, while _DispatcherClient and _Notifier are still null.
            ManagerThread = new ControlledThread(new ControlledThreadStart(ManagerThread_Execute), A.NB.A(16939), System.Threading.ThreadPriority.Normal);
            ControlledThread c = ManagerThread.Start();
            PerfThread = new ControlledThread(new ControlledThreadStart(PerfThread_Execute), A.NB.A(16978), System.Threading.ThreadPriority.Normal);
            PerfThread.Start();

            // Receives Execute triggers and data changes for Queue and User items.
            _DispatcherClient = new DispatcherClient(mainDispatcher, DispatcherItemTypes.Queue | DispatcherItemTypes.User, DispatcherEventTypes.Execute | DispatcherEventTypes.DataChange, DispatcherDataModes.BroadbandAndLocal);
            // Each trigger name is routed to the handler next to it. The handlers only validate
            // the item type and enqueue work; nothing here touches agent records or queues
            // directly.
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17049), new DispatcherTriggerDelegate(AgentLogOn_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17078), new DispatcherTriggerDelegate(AgentLogOff_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17119), new DispatcherTriggerDelegate(TraceRequest_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17158), new DispatcherTriggerDelegate(queue_NotifyWaitingItem_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17177), new DispatcherTriggerDelegate(queue_UpdateWaitingItem_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17196), new DispatcherTriggerDelegate(queue_UpdateEWTQueue_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17213), new DispatcherTriggerDelegate(queue_UpdateAgentCommand_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17254), new DispatcherTriggerDelegate(queue_UpdateAgentError_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17285), new DispatcherTriggerDelegate(queue_UpdateAgentMediaState_Execute));
            // Called with all of an agent's media at once, as opposed to the single-medium trigger
            // registered above it.
            _DispatcherClient.RegisterAgentAvailableHandler(new DispatcherExtensions.AgentAvailableHandlerDelegate(queue_UpdateAgentMediaState_Batch_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17316), new DispatcherTriggerDelegate(agent_SendViaLocalAgent_Execute));
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(2760), new DispatcherTriggerDelegate(DistMethod_Execute));
            // A second trigger name mapped to the same handler as the waiting-item update above.
            _DispatcherClient.RegisterTriggerTarget(A.NB.A(17357), new DispatcherTriggerDelegate(queue_UpdateWaitingItem_Execute));

            // A change of this user value updates the agent's suspended flag.
            _DispatcherClient.RegisterDataChangeTarget(A.NB.A(2441), new DispatcherDataDelegate(User_WarningCount_DataChange));
            _DispatcherClient.RegisterDataChangeTarget(DispatcherItemTypes.User, A.NB.A(2497), new DispatcherDataDelegate(Queue_Tokens_DataChange));
            // Callbacks
            _DispatcherClient.ItemExecuted += new DispatcherExecuteDelegate(GetItemDataCallback);

            // Reports per-user pending counts to OnPendingCountChanged.
            _DispatcherClient.RegisterDataChangeTarget(DispatcherItemTypes.User, null, A.NB.A(17382), new DispatcherDataDelegate(OnPendingCountChanged));
            // A removed user clears its agent, and a removed queue item that is known is closed.
            _DispatcherClient.ItemRemoved += new DispatcherItemDelegate(DispatcherClient_ItemRemoved);
            // Created last. CompleteQueues and Distribute use it to send agent messages and
            // offers.
            _Notifier = new DispatcherNotifier(_DispatcherClient);
        }

        /// <summary>
        /// Only a gate that a team rule has already created is reset; an unknown planning id is
        /// ignored. The lookup is done under the Teams lock because gates are only created inside
        /// that lock. ResetCheck runs after the lock is released.
        /// </summary>
        private void _AccessPoint_PlanningUpdatedEvent(Planning previous, Planning current)
        {
            PlanningGate gate = null;
            lock (Teams)
            {
                gate = GetPlanningGate(current.Id);
            }
            if (gate != null)
                gate.ResetCheck();
        }

        /// <summary>
        /// Answers two named data queries on User items from the last published pickup summary. The
        /// first expects the Tag to be a string array of queue ids; any other Tag reaches
        /// GetWaitingItems as null and so asks for every ready item. Other queries return null.
        /// </summary>
        private object GetItemDataCallback(DispatcherItemTypes ItemType, string ItemId, string Name, object Tag)
        {
            if (ItemType == DispatcherItemTypes.User && Name.Equals(A.NB.A(1867)))
                return GetWaitingItems(ItemId, Tag as string[]);
            if (ItemType == DispatcherItemTypes.User && Name.Equals(A.NB.A(1902)))
                return GetPickupQueues(ItemId);
            return null;
        }

        /// <summary>
        /// Binding failures are only logged, so the counters may stay unbound. Later writes to them
        /// are guarded.
        /// </summary>
        void InitPerfCounters()
        {
            try
            {
                ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters.AcdCounters.Bind(this, null, true);
                ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters.AcdWaitingCounters.Bind(this, "Total", true);
            }
            catch (Exception e)
            {
                Monitoring.Log(e, "ACD");
            }
        }

        /// <summary>
        /// Only raises the flag. The next Distribute builds the trace and clears it.
        /// </summary>
        private void TraceRequest_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            _TraceInfoRequested = true;
        }

        // Handles the AgentLogOn trigger
        private void AgentLogOn_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            // The string data is compared with two fixed values. The first releases every medium
            // of the agent and returns. The second clears the agent, which also queues its
            // removal. Any other value is only logged.
            if (itemtype == DispatcherItemTypes.User)
            {
                string dt = data as string;
                Monitoring.Log(string.Format(A.NB.A(1931), itemid, dt), A.NB.A(212));
                if (dt != null)
                {
                    if (dt.Equals(A.NB.A(1976)))
                    {
                        ReleaseAgent(itemid);
                        return;
                    }
                    if (dt.Equals(A.NB.A(1995)))
                        ClearAgent(itemid);
                }
            }
        }

        // Handles the AgentLogOff trigger
        private void AgentLogOff_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            // Any non-null string is stored as the agent's location through SetAgentOverride. A
            // null payload is only logged.
            if (itemtype == DispatcherItemTypes.User)
            {
                string dt = data as string;
                Monitoring.Log(string.Format(A.NB.A(2020), itemid, dt), A.NB.A(212));
                if (dt != null)
                    SetAgentOverride(itemid, dt);
            }
        }

        /// <summary>
        /// A removed user clears its agent record. A removed queue item is closed only when it is
        /// in Interactions, and closing queues its unqueue for the next pass.
        /// </summary>
        private void DispatcherClient_ItemRemoved(DispatcherItemTypes itemtype, string itemid)
        {
            if (itemtype == DispatcherItemTypes.User)
            {
                ClearAgent(itemid);
                return;
            }
            // Removed items that were never registered are ignored here, so no unqueue request is
            // queued for them.
            if (itemtype == DispatcherItemTypes.Queue)
            {
                bool known = false;
                lock (Interactions)
                    known = Interactions.ContainsKey(itemid);
                if (known)
                {
                    Monitoring.Log(string.Format(A.NB.A(2077), itemid), A.NB.A(212));
                    SetEntryStatus(itemid, A.Y.Closed);
                }
            }
        }

        /// <summary>
        /// Reads the item's current data and queues it as an enqueue request for the next pass.
        /// </summary>
        private void queue_NotifyWaitingItem_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            if (itemtype == DispatcherItemTypes.Queue)
            {
                Monitoring.Log(string.Format(A.NB.A(2192), itemid), A.NB.A(212));
                RefreshAgentData(itemid, A.Y.Ready);
            }
        }

        /// <summary>
        /// The payload is an object array of a string and an int counter. A payload of another
        /// shape throws, and the exception is logged.
        /// </summary>
        private void agent_SendViaLocalAgent_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            if (itemtype == DispatcherItemTypes.User)
            {
                Monitoring.Log(string.Format(A.NB.A(2235), itemid), A.NB.A(212));
                try
                {
                    object[] oparray = data as object[];
                    // For a User item the string is the item id and the user is the execution
                    // target. An empty string queues nothing.
                    string strTag = oparray[0] as string;
                    int counter = (int)oparray[1];
                    if (!string.IsNullOrEmpty(strTag))
                    {
                        lock (QueuedOps)
                        {
                            QueuedOps.Enqueue(new QueueRequest(strTag, itemid, counter));
                            _PendingRequests++;
                        }
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e.ToString(), A.NB.A(212));
                }
            }
            else if (itemtype == DispatcherItemTypes.Queue)
            {
                Monitoring.Log(string.Format(A.NB.A(2302), itemid), A.NB.A(212));
                try
                {
                    // For a Queue item the item is the id and the string names the execution
                    // target. With a null string the request has neither Target nor
                    // ExecutionTarget, so CompleteQueues handles it as an unqueue of the item.
                    object[] oparray = data as object[];
                    string strExtra = oparray[0] as string;
                    int counter = (int)oparray[1];
                    lock (QueuedOps)
                    {
                        QueuedOps.Enqueue(new QueueRequest(itemid, strExtra, counter));
                        _PendingRequests++;
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e.ToString(), A.NB.A(212));
                }
            }
        }

        /// <summary>
        /// The handler is skipped when the item's boolean flag is true. Otherwise the item is
        /// closed, which queues its removal. A missing flag also closes it.
        /// </summary>
        private void queue_UpdateWaitingItem_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            if (itemtype == DispatcherItemTypes.Queue)
            {
                Monitoring.Log(string.Format(A.NB.A(2373), itemid), A.NB.A(212));
                object obj = _DispatcherClient.GetItemData(itemtype, itemid, A.NB.A(2416));
                if (obj != null && (bool)obj)
                    return;
                SetEntryStatus(itemid, A.Y.Closed);
            }
        }

        /// <summary>
        /// The payload is an int that is added to the waiting item's priority on the next pass; a
        /// null payload adds 0. The request is applied in CompleteQueues.
        /// </summary>
        private void queue_UpdateEWTQueue_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            if (itemtype == DispatcherItemTypes.Queue)
            {
                string queueId = itemid;
                int priority;
                if (data != null)
                    priority = (int)data;
                else
                    priority = 0;
                EnqueuePriority(queueId, priority);
            }
        }

        private void User_WarningCount_DataChange(DispatcherItemTypes itemtype, string itemid, string valuename, object data)
        {
            try
            {
                // data must be a string that bool.Parse accepts. Anything else throws and is
                // logged, and IsSuspended stays unchanged.
                if (itemtype == DispatcherItemTypes.User)
                {
                    if (valuename.Equals(A.NB.A(2441)))
                    {
                        AgentRecord ams = null;
                        lock (States)
                            States.TryGetValue(itemid, out ams);
                        if (ams != null)
                        {
                            // Throws when the data is not a string that bool.Parse accepts, as the
                            // comment above notes.
                            ams.IsSuspended = bool.Parse(data as string);
                            Monitoring.Log(string.Format(A.NB.A(2456),
                                ams.AgentId,
                                ams.IsSuspended),
                                A.NB.A(212));
                            // A suspended agent gets StartCall with no item and a zero time, the
                            // same call ReleaseAgentMedia makes at end of day.
                            if (ams.IsSuspended)
                                ams.StartCall(null, null, 0L);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212));
            }
        }

        /// <summary>
        /// Updates the Eligible flag of each membership of a known agent from the token list
        /// carried by the change.
        /// </summary>
        private void Queue_Tokens_DataChange(DispatcherItemTypes itemtype, string itemid, string valuename, object data)
        {
            try
            {
                if (itemtype == DispatcherItemTypes.User)
                {
                    if (valuename.Equals(A.NB.A(2497)))
                    {
                        AgentRecord ams = null;
                        lock (States)
                            States.TryGetValue(itemid, out ams);
                        if (ams != null)
                        {
                            // A null token list makes every membership eligible; otherwise only
                            // teams whose id is in the list are. Eligible gates
                            // ComputeAgentsQueuesInfo, while Distribute uses IsRouted.
                            string[] tokenlist = data as string[];
                            foreach (TeamMembership am in ams.AgentTeams)
                            {
                                if (tokenlist == null || tokenlist.Contains(am.Team.Id))
                                    am.Eligible = true;
                                else
                                    am.Eligible = false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212));
            }
        }

        /// <summary>
        /// The available media are applied first, as one combined Available change. Then each
        /// unavailable medium is released one by one. Example: Voice and Mail available with Chat
        /// unavailable queues one Voice|Mail change and then releases Chat.
        /// </summary>
        private void queue_UpdateAgentMediaState_Batch_Execute(string agentId, IEnumerable<AgentMediaAvailability> supportedmedia)
        {
            object username = _DispatcherClient.GetItemData(DispatcherItemTypes.User, agentId, A.NB.A(2512));
            string[] tokenlist = null;
            try
            {
                tokenlist = _DispatcherClient.GetItemData(DispatcherItemTypes.User, agentId, A.NB.A(2497)) as string[];
            }
            catch { }
            bool restrictoutbound = false;
            MediaType mediatype = MediaType.None;
            // Any available medium that restricts outbound sets the flag for the whole batch. That
            // blocks the pending check even when Voice itself does not restrict outbound.
            foreach (AgentMediaAvailability media in supportedmedia.Where(media => media.Available))
            {
                if (media.RestrictOutbound)
                    restrictoutbound = true;
                mediatype |= media.MediaType;
            }
            if (mediatype != MediaType.None)
                SetAgentMediaState(agentId, AgentState.Available, mediatype, tokenlist);
            // Only a batch that includes Voice and has no outbound restriction gets an
            // availability check after the next pass.
            if (!restrictoutbound && (mediatype & MediaType.Voice) == MediaType.Voice)
                AddPendingCheck(agentId);
            // For each unavailable medium, queued Available changes for it are dropped before it
            // is released, so a change still waiting cannot make the agent available again.
            foreach (AgentMediaAvailability media in supportedmedia.Where(media => !media.Available))
            {
                if (media.MediaType == MediaType.Voice)
                {
                    RemoveAvailableChanges(agentId, MediaType.Voice);
                    RemovePendingCheck(agentId);
                    // A reason of 2 is passed as the end-of-day flag, which also takes any current
                    // item away from the agent.
                    ReleaseAgentMedia(agentId, MediaType.Voice, media.Reason == 2);
                    bool setstatus = _DispatcherClient.TriggerItem(DispatcherItemTypes.User, agentId, A.NB.A(2533), false.ToString());
                }
                else
                {
                    RemoveAvailableChanges(agentId, media.MediaType);
                    ReleaseAgentMedia(agentId, media.MediaType, media.Reason == 2);
                }
            }
        }

        /// <summary>
        /// The payload is an object array: [0] is availability, [2] an int reason, [3] a flag that
        /// suppresses the pending check, and [1] is not read. Anything that fails to cast leaves
        /// the defaults, so a missing or bad payload is handled as unavailable with reason 0.
        /// </summary>
        private void queue_UpdateAgentMediaState_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            try
            {
                if (itemtype == DispatcherItemTypes.User)
                {
                    object[] dats = data as object[];
                    bool IsAvailable = false;
                    bool EVAvailable = false;
                    int reason = 0;
                    try
                    {
                        // The inner catch keeps whatever was read before a bad element. A good
                        // availability flag followed by a bad reason still counts as available.
                        if (dats != null)
                        {
                            IsAvailable = (bool)dats[0];
                            if (dats.Length >= 3)
                                reason = (int)dats[2];
                            if (dats.Length >= 4)
                                EVAvailable = (bool)dats[3];
                        }
                    }
                    catch { }
                    object username = _DispatcherClient.GetItemData(itemtype, itemid, A.NB.A(2512));
                    if (IsAvailable)
                    {
                        string[] tokenlist = null;
                        try
                        {
                            tokenlist = _DispatcherClient.GetItemData(itemtype, itemid, A.NB.A(2497)) as string[];
                        }
                        catch { }
                        SetAgentMediaState(itemid, AgentState.Available, MediaType.Voice, tokenlist);
                        // When the flag at index 3 is false, CheckAgents fires the availability
                        // trigger for this agent after the next pass.
                        if (!EVAvailable)
                            AddPendingCheck(itemid);
                    }
                    else
                    {
                        RemoveAvailableChanges(itemid, MediaType.Voice);
                        RemovePendingCheck(itemid);
                        ReleaseAgentMedia(itemid, MediaType.Voice, reason == 2);
                        bool setstatus = _DispatcherClient.TriggerItem(itemtype, itemid, A.NB.A(2533), false.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212));
            }
        }

        /// <summary>
        /// A null payload means A.A.Next. A payload that cannot be cast leaves A.A.None, which
        /// still queues a Command change; that change creates a record for an unknown agent but
        /// sets no flags.
        /// </summary>
        private void queue_UpdateAgentCommand_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            if (itemtype == DispatcherItemTypes.User)
            {
                A.A command = A.A.None;
                // Whatever is queued, CompleteQueues turns the flags into PickNext, PickUrgent or
                // RequestedItemId, and Distribute clears them after one pass.
                if (data != null)
                {
                    try
                    {
                        command = (A.A)data;
                    }
                    catch { }
                }
                else
                {
                    command = A.A.Next;
                }
                SetAgentCommand(itemid, command, null);
            }
        }

        /// <summary>
        /// Queued as a Command carrying A.A.Item, so CompleteQueues stores the text as
        /// RequestedItemId. The next Distribute then offers that item to this agent at the highest
        /// rank.
        /// </summary>
        private void queue_UpdateAgentError_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            if (itemtype == DispatcherItemTypes.User)
            {
                string text = data as string;
                SetAgentCommand(itemid, A.A.Item, text);
            }
        }

        /// <summary>
        /// A null or empty method is queued as string.Empty, which CompleteQueues turns into
        /// clearing the agent's distribution key. Any other text is a key request that is accepted
        /// only under the conditions in CompleteQueues.
        /// </summary>
        private void DistMethod_Execute(DispatcherItemTypes itemtype, string itemid, string eventname, object data)
        {
            try
            {
                if (itemtype == DispatcherItemTypes.User)
                {
                    string method = data as string;
                    if (string.IsNullOrEmpty(method))
                        SetAgentDistributionKey(itemid, string.Empty);
                    else
                        SetAgentDistributionKey(itemid, method);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212));
            }
        }

        /// <summary>
        /// SetAgentPresents fires only when the count rises from zero or from an unknown value.
        /// Sequence 0, 3, 5, 0, 2 warns at 3 and at 2. A payload that is not an int throws here.
        /// </summary>
        internal void OnPendingCountChanged(DispatcherItemTypes itemtype, string itemid, string valuename, object data)
        {
            int count = (int)data;
            lock (_AgentsQueueSocialCounts)
            {
                int previous;
                // A known user whose previous count was positive has its count forced to 0, so no
                // warning is raised for 3 followed by 5.
                if (_AgentsQueueSocialCounts.TryGetValue(itemid, out previous))
                {
                    _AgentsQueueSocialCounts[itemid] = count;
                    if (previous > 0)
                        count = 0;
                }
                else
                {
                    _AgentsQueueSocialCounts.Add(itemid, count);
                }
            }
            // A first report above zero also warns, because there is no earlier count to compare.
            if (count > 0)
                SetAgentPresents(itemid);
        }

        // Various methods to queue changes of the agent states.

        private void RemovePendingCheck(string id)
        {
            // AddPendingCheck allows duplicates, so every copy of the id is removed. The index is
            // stepped back after each removal so the next element is not skipped.
            lock (PendingChecks)
            {
                for (int i = 0; i < PendingChecks.Count; i++)
                {
                    if (PendingChecks[i].Equals(id))
                    {
                        PendingChecks.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Duplicate ids are kept. CheckAgents will process each copy.
        /// </summary>
        private void AddPendingCheck(string id)
        {
            lock (PendingChecks)
            {
                PendingChecks.Add(id);
                _PendingChecks++;
            }
        }

        /// <summary>
        /// Drops only changes not yet applied. A change whose media include the given medium is
        /// dropped whole, so releasing Voice also drops a queued Voice|Mail change. Already applied
        /// availability is handled by ReleaseAgentMedia.
        /// </summary>
        private void RemoveAvailableChanges(string id, MediaType mediatype)
        {
            lock (ChangedDoneQueue)
            {
                for (int i = 0; i < ChangedDoneQueue.Count; i++)
                {
                    if (ChangedDoneQueue[i].AgentId.Equals(id)
                        && (ChangedDoneQueue[i].Media & mediatype) == mediatype
                        && ChangedDoneQueue[i].Action == AgentState.Available)
                    {
                        ChangedDoneQueue.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// The token list becomes the change's Skills. A null list later makes every team
        /// preferred, and a list makes only those teams preferred.
        /// </summary>
        private void SetAgentMediaState(string agentId, AgentState state, MediaType mtype, string[] tokenlist)
        {
            lock (ChangedDoneQueue)
            {
                if (tokenlist == null)
                    ChangedDoneQueue.Add(new AgentChange(agentId, state, mtype));
                else
                    ChangedDoneQueue.Add(new AgentChange(agentId, state, mtype, tokenlist));
                _PendingChanges++;
            }
        }

        /// <summary>
        /// Skills stay null, so an Available change from here makes every team preferred.
        /// </summary>
        private void SetAgentMediaState(string agentId, AgentState state, MediaType mtype)
        {
            lock (ChangedDoneQueue)
            {
                ChangedDoneQueue.Add(new AgentChange(agentId, state, mtype));
                _PendingChanges++;
            }
        }

        /// <summary>
        /// The change carries MediaType.All. For Unavailable this removes every medium; for a new
        /// record it starts it with no media.
        /// </summary>
        private void SetAgentMediaState(string id, AgentState state)
        {
            lock (ChangedDoneQueue)
            {
                ChangedDoneQueue.Add(new AgentChange(id, state));
                _PendingChanges++;
            }
        }

        /// <summary>
        /// CompleteQueues drops the agent's record and its cached summary text when it reaches this
        /// change.
        /// </summary>
        private void QueueAgentRemoval(string id)
        {
            lock (ChangedDoneQueue)
            {
                ChangedDoneQueue.Add(new AgentChange(id, AgentState.Removed));
                _PendingChanges++;
            }
        }

        /// <summary>
        /// A change with a non-null Value is handled as a distribution-key request. An empty string
        /// clears the key.
        /// </summary>
        private void SetAgentDistributionKey(string id, string value)
        {
            lock (ChangedDoneQueue)
            {
                ChangedDoneQueue.Add(new AgentChange(id, value));
                _PendingChanges++;
            }
        }

        /// <summary>
        /// Applied in CompleteQueues by adding the medium to an existing agent with its current
        /// tokens. A Voice medium also schedules an availability check.
        /// </summary>
        private void SetAgentMediaUpdate(string agentId, MediaType mtype)
        {
            Monitoring.Log(string.Format(A.NB.A(2572), agentId, mtype), A.NB.A(212));
            lock (ChangedDoneQueue)
            {
                ChangedDoneQueue.Add(new AgentChange(agentId, mtype));
                _PendingChanges++;
            }
        }

        /// <summary>
        /// The flags and the optional details travel to CompleteQueues, which turns them into
        /// one-pass pick flags or a requested item id.
        /// </summary>
        private void SetAgentCommand(string agentId, A.A command, string extra = null)
        {
            lock (ChangedDoneQueue)
            {
                ChangedDoneQueue.Add(new AgentChange(agentId, AgentState.Command, command, extra));
                _PendingChanges++;
            }
        }

        // Reads the data of a waiting item and queues it for processing.
        private void ReadWaitingItem(string id, A.Y status)
        {
            // Set only by an explicit preferred time in the item data. When unset, the preferred
            // time may instead come from the item's activity.
            bool preferredTimeSet = false;
            // The request starts with a null Target. It becomes a new-item request only when the
            // item data supplies a target.
            QueueRequest request = new QueueRequest(id);
            // All values are read in one call, and the indexes used below are positions in this
            // name list, so the two must stay in step. The later Length checks let shorter results
            // through.
            object[] objs = _DispatcherClient.GetItemData(DispatcherItemTypes.Queue, id, new string[]
            {
                A.NB.A(2649), A.NB.A(2664), A.NB.A(2512), A.NB.A(2691), A.NB.A(2722), A.NB.A(2739),
                A.NB.A(2760), A.NB.A(2777), A.NB.A(2820), A.NB.A(2835), A.NB.A(2416), A.NB.A(2870),
                A.NB.A(2907), A.NB.A(2940), A.NB.A(2991), A.NB.A(3024), A.NB.A(3067), A.NB.A(3092)
            });
            // With no target the request is still queued below with a null Target. CompleteQueues
            // then handles it as an unqueue of this id, which only logs when the id is unknown.
            request.Target = objs[0] as string;
            if (!string.IsNullOrEmpty(request.Target))
            {
                float value;
                if (objs[1] != null && objs[1] is string)
                {
                    if (float.TryParse(objs[1] as string, out value))
                        request.WaitSeconds = value;
                }
                if (objs[2] != null && objs[2] is string)
                    request.Source = objs[2] as string;
                // The service time is accepted either as a numeric string or as a boxed float; a
                // float value overrides the string result.
                if (objs[3] != null && objs[3] is string)
                {
                    if (float.TryParse(objs[3] as string, out value))
                        request.ServiceTime = value;
                }
                if (objs[3] != null && objs[3] is float)
                {
                    try
                    {
                        request.ServiceTime = (float)objs[3];
                    }
                    catch { }
                }
                // The tiers are space-separated triples of id, number and a third token. Example:
                // "q1 5 2 q2 3 1" gives two tiers, (q1, 5, 2, 0) and (q2, 3, 1, 0). A single token
                // yields nothing.
                if (objs[4] != null && objs[4] is string)
                {
                    string[] values = (objs[4] as string).Split(' ');
                    if (values.Length > 1)
                    {
                        // A malformed triple, or an incomplete triple at the end, throws inside
                        // the try and is skipped on its own; the triples already parsed are kept.
                        for (int i = 0; i < values.Length; i += 3)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(values[i]))
                                {
                                    // A third token containing the marker is split on parentheses,
                                    // and its first two parts become the last two tier values.
                                    // Otherwise the token is the third value and the fourth is 0.
                                    if (values[i + 2].Contains(A.NB.A(3121)))
                                    {
                                        string[] minmax = values[i + 2].Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                                        request.Tiers.Add(new A.D(values[i], float.Parse(values[i + 1]), float.Parse(minmax[0]), float.Parse(minmax[1])));
                                    }
                                    else
                                    {
                                        request.Tiers.Add(new A.D(values[i], float.Parse(values[i + 1]), float.Parse(values[i + 2]), 0f));
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                // A second tier list in the same format is appended to the same Tiers. Unlike the
                // first list, an empty id is not skipped.
                if (objs[5] != null && objs[5] is string)
                {
                    string[] values = (objs[5] as string).Split(' ');
                    if (values.Length > 1)
                    {
                        for (int i = 0; i < values.Length; i += 3)
                        {
                            try
                            {
                                if (values[i + 2].Contains(A.NB.A(3121)))
                                {
                                    string[] minmax = values[i + 2].Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                                    request.Tiers.Add(new A.D(values[i], float.Parse(values[i + 1]), float.Parse(minmax[0]), float.Parse(minmax[1])));
                                }
                                else
                                {
                                    request.Tiers.Add(new A.D(values[i], float.Parse(values[i + 1]), float.Parse(values[i + 2]), 0f));
                                }
                            }
                            catch { }
                        }
                    }
                }
                if (objs[6] != null)
                {
                    request.Label = objs[6] as string;
                }
                // The attributes come as semicolon-separated pairs split at the first '='.
                // Example: "a=1;b;c=x=y" gives a=1, b with a null value, and c=x=y.
                if (objs[7] != null)
                {
                    string[] extras = (objs[7] as string).Split(';');
                    for (int i = 0; i < extras.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(extras[i]))
                        {
                            // A duplicate key throws out of this method. RefreshAgentData logs the
                            // exception, and the item is not queued.
                            string[] keyvalue = extras[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            if (keyvalue.Length >= 2)
                                request.Attributes.Add(keyvalue[0], keyvalue[1]);
                            else
                                request.Attributes.Add(keyvalue[0], null);
                        }
                    }
                }
                if (objs[8] != null)
                {
                    request.Media = (MediaType)objs[8];
                }
                // Which priority field receives this value depends on MaxWaitOverflowUsesEWT. A
                // non-numeric value leaves the field at -1.
                if (objs[9] != null)
                {
                    try
                    {
                        if (MaxWaitOverflowUsesEWT)
                            request.OtherPriority = int.Parse(objs[9] as string);
                        else
                            request.PrioritySetting = int.Parse(objs[9] as string);
                    }
                    catch { }
                }
                if (objs[10] != null)
                {
                    try
                    {
                        request.BroadcastToAll = (bool)objs[10];
                    }
                    catch { }
                }
                if (objs[11] != null)
                {
                    try
                    {
                        request.IsExclusive = (bool)objs[11];
                    }
                    catch { }
                }
                if (objs.Length > 12 && objs[12] != null)
                {
                    try
                    {
                        request.AgentLabel = objs[12] as string;
                    }
                    catch { }
                }
                if (objs.Length > 13 && objs[13] != null)
                {
                    try
                    {
                        if (objs[13] is int)
                        {
                            request.PreferredTime = (int)objs[13];
                            preferredTimeSet = true;
                        }
                        else if (objs[13] is string)
                        {
                            request.PreferredTime = int.Parse(objs[13] as string);
                            preferredTimeSet = true;
                        }
                    }
                    catch { }
                }
                // Read after the tenth value, so when both are present this value wins for
                // OtherPriority.
                if (objs.Length > 14 && objs[14] != null)
                {
                    try
                    {
                        request.OtherPriority = int.Parse(objs[14] as string);
                    }
                    catch { }
                }
                if (objs.Length > 15 && objs[15] != null)
                {
                    try
                    {
                        if (objs[15] != null && objs[15] is int)
                            request.Limit = (int)objs[15];
                        else if (objs[15] is string)
                            request.Limit = int.Parse(objs[15] as string);
                    }
                    catch { }
                }
                // Without an explicit preferred time, an item that has an agent label takes it
                // from its inbound activity. That is the activity's queue time when preferred
                // agents are used, and -1 otherwise.
                if (request.AgentLabel != null && !preferredTimeSet && objs.Length > 16 && objs[16] != null)
                {
                    string interactionId = objs[16] as string;
                    if (interactionId != null)
                    {
                        ZalriRex.Admin.InboundActivity act = _AccessPoint.GetActivity(interactionId) as ZalriRex.Admin.InboundActivity;
                        if (act != null)
                        {
                            if (act.UsePreferredAgent)
                                request.PreferredTime = act.PreferredAgentQueueTime;
                            else
                                request.PreferredTime = -1;
                        }
                    }
                }
                // An origination time extends the wait. Example: WaitSeconds 10 with an
                // origination 30 seconds ago gives 40. CompleteQueues later back-dates the queue
                // entry by this amount.
                if (objs.Length > 17 && objs[17] != null)
                {
                    try
                    {
                        DateTime originateTime = (DateTime)objs[17];
                        request.WaitSeconds += (float)DateTime.Now.Subtract(originateTime).TotalSeconds;
                    }
                    catch { }
                }
                else if (_Settings[A.NB.A(3124)] != null)
                {
                    // When the setting parses as true, the current time is written into the
                    // origination field. A later read of the same item then includes the time
                    // since this first read in its wait.
                    bool add2queuestat = false;
                    bool valid = bool.TryParse(_Settings[A.NB.A(3124)], out add2queuestat);
                    if (add2queuestat)
                    {
                        bool set = _DispatcherClient.SetItemData(DispatcherItemTypes.Queue, id, A.NB.A(3092), DateTime.Now);
                    }
                }
            }
            else
            {
                Monitoring.Log(A.NB.A(3161), A.NB.A(212));
            }

            // Publishes the target queue's available, waiting and busy counts on the item. They
            // are read under the queue's SyncRoot so the three numbers come from one moment. An
            // unknown or null target throws here and is logged, but the request is still queued.
            try
            {
                Queue queue = Queues[request.Target];
                int available, waiting, busy;
                // AgentsAvailable and AgentsBusy are the counts Distribute rebuilt on its last
                // pass.
                lock (queue.SyncRoot)
                {
                    available = queue.AgentsAvailable;
                    waiting = queue.Items.Count;
                    busy = queue.AgentsBusy;
                }
                bool set = _DispatcherClient.SetItemData(DispatcherItemTypes.Queue, id, A.NB.A(3250), string.Format(A.NB.A(3287), available, waiting, busy));
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212));
            }

            try
            {
                // An item whose attribute under the first key equals the fixed value stops here
                // and never reaches CompleteQueues.
                if (request.Attributes.ContainsKey(A.NB.A(475)) && A.NB.A(3310).Equals(request.Attributes[A.NB.A(475)]))
                    return;
                lock (QueuedOps)
                {
                    QueuedOps.Enqueue(request);
                    _PendingRequests++;
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212));
            }
        }

        // Removes a queued item with the specified id.
        private void RemoveFromQueue(string itemId)
        {
            // A request with only an id has a null Target, so CompleteQueues unqueues the item and
            // drops its link to any agent.
            lock (QueuedOps)
            {
                QueuedOps.Enqueue(new QueueRequest(itemId));
                _PendingRequests++;
            }
        }

        /// <summary>
        /// Copies the records under the lock and calls ExpireReason outside it, so a slow record
        /// does not hold the States lock.
        /// </summary>
        private void ExpireReasons()
        {
            try
            {
                List<AgentRecord> agents = null;
                lock (States)
                    agents = new List<AgentRecord>(States.Values);
                for (int i = 0; i < agents.Count; i++)
                    agents[i].ExpireReason();
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212));
            }
        }

        /// <summary>
        /// Runs after Distribute with the ids collected before CompleteQueues. Ids without a record
        /// are skipped silently.
        /// </summary>
        private void CheckAgents(List<string> agentIds)
        {
            foreach (string id in agentIds)
            {
                if (string.IsNullOrEmpty(id))
                    continue;
                AgentRecord agent = null;
                lock (States)
                    States.TryGetValue(id, out agent);
                if (agent != null)
                {
                    // A paused-available agent is only logged. Every other agent gets the
                    // availability trigger with "True".
                    if (!agent.PausedAvailable)
                        _DispatcherClient.TriggerItem(DispatcherItemTypes.User, id, A.NB.A(2533), true.ToString());
                    else
                        Monitoring.Log(string.Format(A.NB.A(3319), id, agent.PausedAvailable), A.NB.A(212));
                }
            }
        }

        // Warns that an agent could not be added because of the license count.
        private void AddAgentError(string id)
        {
            // Any failure, such as an id the access point does not know, is swallowed, so a
            // rejected agent may leave no log line.
            try
            {
                ZalriRex.Admin.Agent agent = _AccessPoint.GetAgent(id);
                Monitoring.Log(string.Format(A.NB.A(3469), agent.Id, agent.DisplayText, _Licenses), A.NB.A(212));
                bool warned = DispatcherExtensions.SetServiceWarning(_DispatcherClient, A.NB.A(3645), agent.Id, A.NB.A(3718), new object[] { agent.ShortDisplayText });
            }
            catch { }
        }

        /// <summary>
        /// Uses the location stored by SetAgentOverride when there is one, and null otherwise.
        /// </summary>
        private AgentRecord CreateAgentRecord(string id)
        {
            string location;
            if (AgentLocations.TryGetValue(id, out location))
                return new AgentRecord(this, id, location);
            return new AgentRecord(this, id, null);
        }

        /// <summary>
        /// Dictionary.Add throws for an id already present, so callers check for an existing record
        /// first. The counter is updated inside the lock so it matches the count just changed.
        /// </summary>
        private void AddState(AgentRecord state)
        {
            lock (States)
            {
                States.Add(state.AgentId, state);
                try
                {
                    LicensesInUse.RawValue = States.Count;
                }
                catch
                {
                }
            }
        }

        // Processes the queued agent changes and queue requests on the manager thread.
        private void CompleteQueues(List<AgentChange> WorkingNonSerializedChanges, List<QueueRequest> WorkingNonSerializedQueued)
        {
            // All agent changes are applied before any queue request. A media update queued while
            // the requests are processed therefore waits for the next pass.
            AgentRecord state;
            Queue queue;
            foreach (AgentChange item2 in WorkingNonSerializedChanges)
            {
                // Adds the medium to an existing agent, using the tokens currently stored on the
                // user. For an unknown agent the update is only logged.
                if (item2.IsMediaUpdate)
                {
                    AgentRecord agent;
                    lock (States)
                        States.TryGetValue(item2.AgentId, out agent);
                    if (agent != null)
                    {
                        string[] tokenlist = null;
                        try
                        {
                            tokenlist = _DispatcherClient.GetItemData(DispatcherItemTypes.User, item2.AgentId, A.NB.A(2497)) as string[];
                        }
                        catch { }
                        // A Voice medium also schedules an availability check after the pass.
                        agent.AddMedia(item2.Media, tokenlist);
                        if ((item2.Media & MediaType.Voice) == MediaType.Voice)
                            AddPendingCheck(agent.AgentId);
                    }
                    else
                    {
                        Monitoring.Log(string.Format(A.NB.A(3791), item2.AgentId), A.NB.A(212));
                    }
                }
                else if (item2.Value != null)
                {
                    // Key changes for unknown agents are dropped without a reply to the agent.
                    bool known = false;
                    lock (States)
                        known = States.ContainsKey(item2.AgentId);
                    if (!known)
                        continue;
                    lock (States)
                        States.TryGetValue(item2.AgentId, out state);
                    if (state == null)
                        continue;
                    // An empty value clears the key without sending any message.
                    if (item2.Value == string.Empty)
                    {
                        state.DistributionKey = null;
                        continue;
                    }
                    // A key is accepted only while the agent is Available with Voice. A paused
                    // agent is also accepted when the value equals the id of the item last handed
                    // to it.
                    if (state.State == AgentState.Available
                        && (!state.PausedAvailable || item2.Value.Equals(state.DistributedItemId))
                        && (state.Available & MediaType.Voice) == MediaType.Voice)
                    {
                        // An idle agent takes the key, leaves idle, and gets the key back as a
                        // message. A busy agent gets an error log and a null message.
                        if (state.IsIdle)
                        {
                            state.PausedAvailable = false;
                            state.DistributionKey = item2.Value;
                            state.IsIdle = false;
                            _Notifier.TriggerAgentMessage(state.AgentId, state.DistributionKey);
                            continue;
                        }
                        Monitoring.Log(string.Format(A.NB.A(3906), state.AgentId, item2.Value), A.NB.A(212), MonitoringLevel.Error);
                        _Notifier.TriggerAgentMessage(state.AgentId, null);
                        continue;
                    }
                    // A rejected key is answered with a null message.
                    _Notifier.TriggerAgentMessage(state.AgentId, null);
                }
                else
                {
                    switch (item2.Action)
                    {
                        // A command for an unknown agent creates its record, as long as the
                        // license count allows it. When it does not, the command is dropped
                        // silently.
                        case AgentState.Command:
                            {
                                bool exists = false;
                                lock (States)
                                    exists = States.ContainsKey(item2.AgentId);
                                if (exists)
                                {
                                    lock (States)
                                        States.TryGetValue(item2.AgentId, out state);
                                    if (state == null)
                                        continue;
                                }
                                else
                                {
                                    // The count is read under the lock, but the record is added
                                    // later, so the limit is checked against the count at this
                                    // moment.
                                    int agentqueue = 0;
                                    lock (States)
                                        agentqueue = States.Count;
                                    // Example: with 5 licenses and 5 records, the new agent is
                                    // skipped. With -1 there is no limit.
                                    if (_Licenses >= 0 && agentqueue >= _Licenses)
                                        continue;
                                    state = CreateAgentRecord(item2.AgentId);
                                    state.LoadFrom(Teams, _AccessPoint.GetAgent(state.AgentId));
                                    AddState(state);
                                    state.ClearPreferences();
                                    // A new record takes the change's media, MediaType.All for a
                                    // command, and the Command state.
                                    state.Available |= item2.Media;
                                    state.State = item2.Action;
                                }
                                // These flags last for one Distribute pass, which clears PickNext,
                                // PickUrgent and RequestedItemId whether or not they led to an
                                // offer.
                                if ((item2.Flags & A.A.Next) == A.A.Next)
                                    state.PickNext = true;
                                if ((item2.Flags & A.A.Urgent) == A.A.Urgent)
                                    state.PickUrgent = true;
                                if ((item2.Flags & A.A.Item) == A.A.Item)
                                    state.RequestedItemId = item2.Details;
                                break;
                            }
                        // Drops the cached summary text too, so an agent that returns later gets
                        // its summary written again.
                        case AgentState.Removed:
                            {
                                // Done outside the States lock; _AgentQueueTexts has no lock of
                                // its own.
                                bool removed = _AgentQueueTexts.Remove(item2.AgentId);
                                lock (States)
                                {
                                    bool remove = States.Remove(item2.AgentId);
                                    try
                                    {
                                        LicensesInUse.RawValue = States.Count;
                                    }
                                    catch
                                    {
                                    }
                                }
                                break;
                            }
                        // For a known agent the medium is subtracted. Example: Voice|Mail minus
                        // Voice leaves Mail, and the agent stays in its state with the pause flag
                        // cleared. When nothing is left, the record is reloaded and set
                        // Unavailable.
                        case AgentState.Unavailable:
                            {
                                bool found = false;
                                lock (States)
                                    found = States.TryGetValue(item2.AgentId, out state);
                                if (found)
                                {
                                    if (state == null)
                                        continue;
                                    // A change queued by ReleaseAgent carries MediaType.All, so it
                                    // always leaves nothing.
                                    MediaType remainingmedia = state.Available & ~item2.Media;
                                    if (remainingmedia == MediaType.None)
                                    {
                                        state.LoadFrom(Teams, _AccessPoint.GetAgent(state.AgentId));
                                        state.ClearPreferences();
                                        state.Available = MediaType.None;
                                        state.State = item2.Action;
                                    }
                                    else
                                    {
                                        state.Available = remainingmedia;
                                        state.PausedAvailable = false;
                                        Monitoring.Log(string.Format(A.NB.A(3969)), A.NB.A(212));
                                    }
                                    continue;
                                }
                                // An unknown agent gets an Unavailable record with no media, when
                                // the license count allows it.
                                int agentqueue = 0;
                                lock (States)
                                    agentqueue = States.Count;
                                if (_Licenses >= 0 && agentqueue >= _Licenses)
                                    continue;
                                state = CreateAgentRecord(item2.AgentId);
                                state.LoadFrom(Teams, _AccessPoint.GetAgent(state.AgentId));
                                AddState(state);
                                state.ClearPreferences();
                                state.Available = MediaType.None;
                                state.State = item2.Action;
                                break;
                            }
                        // A new agent that does not fit the license count raises a service warning
                        // instead of getting a record.
                        case AgentState.Available:
                            {
                                bool found = false;
                                lock (States)
                                    found = States.TryGetValue(item2.AgentId, out state);
                                if (found)
                                {
                                    if (state != null)
                                    {
                                        // Media add up. Preferences come from the skills list, or
                                        // all teams when it is null. TimeoutCounter is reset, so
                                        // Distribute may offer items to the agent at once.
                                        state.Available |= item2.Media;
                                        if (item2.Skills == null)
                                            state.SetAllPreferred();
                                        else
                                            state.PreferTeams(item2.Skills);
                                        state.PausedAvailable = false;
                                        Monitoring.Log(string.Format(A.NB.A(4056), item2.AgentId), A.NB.A(212));
                                        state.TimeoutCounter = 0L;
                                        state.State = AgentState.Available;
                                    }
                                    else
                                    {
                                        Monitoring.Log(string.Format(A.NB.A(4188), item2.AgentId), A.NB.A(212));
                                    }
                                }
                                else
                                {
                                    // The creation path mirrors the one for a known agent. It sets
                                    // preferences from the token list, adds the media and sets
                                    // Available.
                                    Monitoring.Log(string.Format(A.NB.A(4277), item2.AgentId), A.NB.A(212));
                                    int agentqueue = 0;
                                    lock (States)
                                        agentqueue = States.Count;
                                    // The check here is the inverse form of the Command and
                                    // Unavailable cases: no limit, or a count below it.
                                    if (_Licenses < 0 || agentqueue < _Licenses)
                                    {
                                        state = CreateAgentRecord(item2.AgentId);
                                        state.LoadFrom(Teams, _AccessPoint.GetAgent(state.AgentId));
                                        AddState(state);
                                        if (item2.Skills == null)
                                            state.SetAllPreferred();
                                        else
                                            state.PreferTeams(item2.Skills);
                                        state.Available |= item2.Media;
                                        state.State = item2.Action;
                                    }
                                    else
                                    {
                                        AddAgentError(item2.AgentId);
                                    }
                                }
                                break;
                            }
                        default:
                            break;
                    }
                }
            }

            // Each request is routed by the first matching test below, in this order.
            foreach (QueueRequest item in WorkingNonSerializedQueued)
            {
                // Adds the delta to a registered item's priority. Unknown ids are ignored.
                if (item.Delta.HasValue)
                {
                    try
                    {
                        Interaction entry = null;
                        lock (Interactions)
                            Interactions.TryGetValue(item.ItemId, out entry);
                        if (entry != null)
                            entry.Priority = entry.Priority + item.Delta.Value;
                    }
                    catch (Exception e)
                    {
                        Monitoring.Log(e.ToString(), A.NB.A(212), MonitoringLevel.Error);
                    }
                    continue;
                }
                // An execution request either hands an already offered item to the agent or
                // prepares the agent for the item's medium.
                if (item.ExecutionTarget != null)
                {
                    try
                    {
                        Interaction entry = null;
                        lock (Interactions)
                            Interactions.TryGetValue(item.ItemId, out entry);
                        // For an offered item, a successful trigger clears the agent's key, while
                        // a failed trigger marks the agent Unavailable. Either way the item is
                        // then closed, which queues its unqueue for the next pass.
                        if (entry != null && entry.Offered)
                        {
                            try
                            {
                                // The trigger carries the request's counter, which came from the
                                // original dispatcher payload.
                                if (_DispatcherClient.TriggerItem(DispatcherItemTypes.User, item.ExecutionTarget, A.NB.A(4362), new object[] { A.NB.A(4387), item.Counter }))
                                {
                                    Monitoring.Log(string.Format(A.NB.A(4476), item.ExecutionTarget), A.NB.A(212));
                                    AgentRecord agent;
                                    lock (States)
                                        States.TryGetValue(item.ExecutionTarget, out agent);
                                    if (agent != null)
                                        agent.DistributionKey = null;
                                }
                                else
                                {
                                    AgentRecord agent;
                                    lock (States)
                                        States.TryGetValue(item.ExecutionTarget, out agent);
                                    if (agent != null)
                                        agent.State = AgentState.Unavailable;
                                    Monitoring.Log(string.Format(A.NB.A(4533), item.ExecutionTarget), A.NB.A(212));
                                }
                            }
                            catch (Exception e)
                            {
                                Monitoring.Log(e.ToString(), A.NB.A(212));
                            }
                            // Runs even when the trigger threw, so an offered item never stays
                            // queued after an execution request.
                            SetEntryStatus(item.ItemId, A.Y.Closed);
                            continue;
                        }
                        AgentRecord target;
                        lock (States)
                            States.TryGetValue(item.ExecutionTarget, out target);
                        if (target != null)
                        {
                            // Reads the item's medium and three flags. A missing medium makes the
                            // cast throw, and the request is logged and dropped.
                            object[] data = _DispatcherClient.GetItemData(DispatcherItemTypes.Queue, item.ItemId, new string[] { A.NB.A(2820), A.NB.A(4640), A.NB.A(4659), A.NB.A(4676) });
                            MediaType media = (MediaType)data[0];
                            // Either of the first two flags on a Voice item fires the same trigger
                            // without closing the item. A failed trigger marks the agent
                            // Unavailable.
                            if ((data.Length > 2 && data[1] != null && (bool)data[1] && media == MediaType.Voice)
                                || (data.Length > 2 && data[2] != null && (bool)data[2] && media == MediaType.Voice))
                            {
                                if (_DispatcherClient.TriggerItem(DispatcherItemTypes.User, item.ExecutionTarget, A.NB.A(4362), new object[] { A.NB.A(4387), item.Counter }))
                                {
                                    Monitoring.Log(string.Format(A.NB.A(4476), item.ExecutionTarget), A.NB.A(212));
                                }
                                else
                                {
                                    target.State = AgentState.Unavailable;
                                    Monitoring.Log(string.Format(A.NB.A(4533), item.ExecutionTarget), A.NB.A(212));
                                }
                            }
                            else if (data.Length > 3 && data[3] != null && (bool)data[3] && media == MediaType.Voice)
                            {
                                // The third flag on a Voice item is only logged.
                                Monitoring.Log(string.Format(A.NB.A(4699), item.ExecutionTarget), A.NB.A(212));
                            }
                            else if (target.IsSuspended)
                            {
                                Monitoring.Log(string.Format(A.NB.A(4853), item.ExecutionTarget), A.NB.A(212));
                            }
                            else
                            {
                                // Otherwise the agent gets a media update for the item's medium,
                                // applied on the next pass, unless it is suspended.
                                SetAgentMediaUpdate(target.AgentId, media);
                            }
                        }
                        else
                        {
                            Monitoring.Log(string.Format(A.NB.A(3791), item.ExecutionTarget), A.NB.A(212));
                        }
                    }
                    catch (Exception e)
                    {
                        Monitoring.Log(string.Format(A.NB.A(4972), e.ToString()), A.NB.A(212));
                    }
                    continue;
                }
                // Unqueue: the item's link to an agent is dropped first, then the item is removed
                // from Interactions.
                if (item.Target == null)
                {
                    // We are unqueuing an item.
                    Interaction entry;
                    lock (Interactions)
                        Interactions.TryGetValue(item.ItemId, out entry);
                    if (entry != null)
                    {
                        try
                        {
                            // An agent that had been handed the item gets StartCall with no item
                            // and the configured ignore time.
                            if (entry.DistributedTo != null)
                            {
                                entry.DistributedTo.StartCall(null, null, preferredagentqueuetimeignoretime);
                                entry.DistributedTo = null;
                            }
                        }
                        catch (Exception e)
                        {
                            Monitoring.Log(e, A.NB.A(212));
                        }
                        // Removed even when StartCall threw, since that exception is caught above.
                        lock (Interactions)
                            Interactions.Remove(item.ItemId);
                        // When Detach returns a queue, that queue is removed from Queues.
                        queue = entry.Detach();
                        if (queue != null)
                        {
                            lock (Queues)
                                Queues.Remove(queue.Id);
                        }
                    }
                    else
                    {
                        Monitoring.Log(string.Format(A.NB.A(5055), item.ItemId), A.NB.A(212));
                    }
                    continue;
                }
                // Only the agent whose id equals Target is notified. An empty Target notifies
                // nobody.
                if (item.BroadcastToAll)
                {
                    List<AgentRecord> agents = null;
                    lock (States)
                        agents = new List<AgentRecord>(States.Values);
                    foreach (AgentRecord agent in agents)
                    {
                        // Compared with Equals, so the match is exact and case-sensitive.
                        if (string.IsNullOrEmpty(item.Target) || !item.Target.Equals(agent.AgentId))
                            continue;
                        string eventName = null;
                        DispatcherItemTypes targetType = default(DispatcherItemTypes);
                        // The event name and target type come from two attributes; the type is
                        // parsed as an enum name. An unknown type name throws out of
                        // CompleteQueues and ends the rest of this pass.
                        if (item.Attributes != null)
                        {
                            if (item.Attributes.ContainsKey(A.NB.A(426)))
                                eventName = item.Attributes[A.NB.A(426)];
                            if (!string.IsNullOrEmpty(eventName) && item.Attributes.ContainsKey(A.NB.A(475)))
                                targetType = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), item.Attributes[A.NB.A(475)]);
                        }
                        // Without an event name, a fixed default event is sent as a Queue trigger.
                        if (string.IsNullOrEmpty(eventName))
                        {
                            eventName = A.NB.A(532);
                            targetType = DispatcherItemTypes.Queue;
                        }
                        // With an event name but no type attribute, the type stays at its default
                        // value and nothing is sent.
                        if (targetType != default(DispatcherItemTypes))
                        {
                            agent.State = agent.State;
                            bool triggered = _Notifier.SetAndTriggerItem(targetType, eventName, item.ItemId, agent.AgentId, null);
                        }
                    }
                    continue;
                }
                // An unknown target queue is logged and the request is dropped.
                Queues.TryGetValue(item.Target, out queue);
                if (queue == null)
                {
                    Monitoring.Log(string.Format(A.NB.A(5583), item.Target), A.NB.A(212));
                    continue;
                }
                // An item for a personal queue whose owner has no record or no media is moved to a
                // team queue with the same medium, when one exists.
                if (queue.IsAgentQueue)
                {
                    AgentRecord owner = null;
                    lock (States)
                        States.TryGetValue(queue.Id, out owner);
                    if (owner == null || owner.Available == MediaType.None)
                    {
                        Monitoring.Log(string.Format(A.NB.A(5148), queue.Id, owner == null), A.NB.A(212));
                        string teamQueueId = null;
                        ZalriRex.Admin.Agent adminAgent = _AccessPoint.GetAgent(queue.Id);
                        try
                        {
                            // The admin teams and their cross-points are searched in order; the
                            // first cross-point whose queue type equals the item's medium wins.
                            // Errors, such as an agent the access point does not know, stop the
                            // search and keep the personal queue.
                            for (int i = 0; i < adminAgent.AgentTeams.Count && teamQueueId == null; i++)
                            {
                                if (adminAgent.AgentTeams[i].Team == null)
                                    continue;
                                for (int j = 0; j < adminAgent.AgentTeams[i].Team.CrossPoints.Count && teamQueueId == null; j++)
                                {
                                    if (adminAgent.AgentTeams[i].Team.CrossPoints[j].Queue.Type == item.Media)
                                    {
                                        teamQueueId = adminAgent.AgentTeams[i].Team.CrossPoints[j].QueueId;
                                        break;
                                    }
                                }
                            }
                        }
                        catch { }
                        // A team queue id missing from Queues leaves queue null, and the item is
                        // logged and dropped.
                        if (teamQueueId != null)
                        {
                            Queues.TryGetValue(teamQueueId, out queue);
                            if (queue == null)
                                Monitoring.Log(string.Format(A.NB.A(5273), item.Target), A.NB.A(212));
                        }
                    }
                }
                // A new item is registered once. A second request for an id already in
                // Interactions is only logged.
                if (queue != null)
                {
                    bool exists = false;
                    lock (Interactions)
                        exists = Interactions.ContainsKey(item.ItemId);
                    if (!exists)
                    {
                        // The entry is back-dated by the wait already spent. Example: WaitSeconds
                        // 40 gives a queued-since time 40 seconds before now, and that time is
                        // also written back to the item.
                        DateTime since = DateTime.Now.AddSeconds(-item.WaitSeconds);
                        bool set = _DispatcherClient.SetItemData(DispatcherItemTypes.Queue, item.ItemId, A.NB.A(5433), since);
                        // The request's priorities, preferred time and limit carry over unchanged,
                        // including -1 for values the item data did not supply.
                        Interaction entry = new Interaction(this, _Notifier, item.ItemId, item.Media, queue, item.ServiceTime, since, item.Source, item.Tiers, item.Attributes, item.Label, item.PrioritySetting, item.OtherPriority, item.AgentLabel, item.PreferredTime, item.Limit);
                        lock (Interactions)
                            Interactions.Add(entry.Id, entry);
                        continue;
                    }
                    // The duplicate is not merged, so changed data in the second request is lost.
                    Monitoring.Log(string.Format(A.NB.A(5468), item.ItemId), A.NB.A(212));
                }
            }
        }

        /// <summary>
        /// A pass runs in three steps. It first refreshes team rules and expires items in each
        /// queue. It then snapshots agents and queues and collects ranked offers per agent. Finally
        /// it sorts the offers and hands each item to the first agent that is still free to take
        /// it.
        /// </summary>
        private void Distribute()
        {
            Stopwatch _timer3_1 = new Stopwatch();
            _timer3_1.Start();
            List<RankedOffer> plannings = new List<RankedOffer>();
            int level;
            float wait, bonus, penalty;
            float[] skills;
            float cost;
            float affinity;
            StringBuilder acdTrace = null;
            StringBuilder acdTrace2 = null;
            // The readable trace is built only while a trace is requested.
            if (_TraceInfoRequested)
            {
                acdTrace = new StringBuilder(1024);
                acdTrace.Append(A.NB.A(5688));
                acdTrace.Append(A.NB.A(5787));
                acdTrace.Append(A.NB.A(5955));
                acdTrace.Append(A.NB.A(6357));
                acdTrace.Append(A.NB.A(6755));
            }
            if (!string.IsNullOrEmpty(_VerboseTraceFile))
            {
                acdTrace2 = new StringBuilder(1024);
            }

            DateTime n = DateTime.Now;
            List<AgentRecord> forcedAgents = new List<AgentRecord>();
            List<AgentRecord> preferredAgents = new List<AgentRecord>();

            // Lists the loaded assemblies whose company attribute starts with either fixed prefix,
            // with file versions. The MD5 of the sorted list gives a short Base64 value, so two
            // traces can be compared for the same set of assemblies.
            if (acdTrace != null)
            {
                acdTrace.AppendFormat(A.NB.A(7241), DateTime.Now);
                List<string> versions = new List<string>();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                    if (attributes.Length == 0)
                        continue;
                    AssemblyCompanyAttribute company = attributes[0] as AssemblyCompanyAttribute;
                    if (company == null)
                        continue;
                    if (company.Company.StartsWith(A.NB.A(7304), StringComparison.OrdinalIgnoreCase) || company.Company.StartsWith(A.NB.A(7317), StringComparison.OrdinalIgnoreCase))
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
                        if (info != null && info.FileVersion != null)
                            versions.Add(assembly.GetName().Name + A.NB.A(7330) + info.FileVersion);
                        else
                            versions.Add(assembly.GetName().Name);
                    }
                }
                versions.Sort();
                acdTrace.Append(A.NB.A(7333));
                foreach (string version in versions)
                    acdTrace.AppendFormat(A.NB.A(7348), version);
                // The hash covers the sorted list joined with the separator, so the same
                // assemblies give the same value whatever their load order.
                acdTrace.AppendFormat(A.NB.A(7348), Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Default.GetBytes(string.Join(A.NB.A(209), versions.ToArray())))));
                acdTrace.Append(A.NB.A(7391));
            }

            int counter = 0;
            // Every rule is refreshed with the same timestamp n that the rest of the pass uses.
            lock (Teams)
            {
                foreach (Team team in Teams.Values)
                {
                    foreach (ThresholdBonus rule in team.Rules)
                    {
                        counter++;
                        rule.Refresh(n);
                    }
                }
            }
            if (acdTrace != null)
            {
                _timer3_1.Stop();
                acdTrace.AppendFormat(A.NB.A(7408), Teams.Count, counter, _timer3_1.ElapsedMilliseconds);
                _timer3_1.Restart();
                int agentCount = 0;
                lock (States)
                    agentCount = States.Count;
                acdTrace.AppendFormat(A.NB.A(7533), agentCount, _Licenses);
            }

            string[] sownext = null;
            counter = 0;
            if (acdTrace != null)
            {
                acdTrace.AppendLine(A.NB.A(7576));
                acdTrace.AppendLine(A.NB.A(7333));
                acdTrace.AppendLine(A.NB.A(7631));
            }
            // Under the Queues lock, each queue expires overdue items. Every expired id gets a
            // flag set on the item and is closed, which queues its unqueue for the next pass.
            lock (Queues)
            {
                foreach (Queue cp in Queues.Values)
                {
                    counter += cp.Items.Count;
                    // Expired items stay in Items until the unqueue is processed.
                    sownext = cp.ExpireItems(n);
                    for (int j = 0; j < sownext.Length; j++)
                    {
                        _DispatcherClient.SetItemData(DispatcherItemTypes.Queue, sownext[j], A.NB.A(7943), true);
                        SetEntryStatus(sownext[j], A.Y.Closed);
                    }
                    // The agent counters are cleared here and rebuilt further down from the agents
                    // in this pass, so they always reflect the latest scan.
                    cp.ClearCounters();
                    cp.UpdateWaitTimes(n);
                    if (acdTrace != null)
                    {
                        if (!cp.IsAgentQueue)
                            acdTrace.AppendFormat(A.NB.A(7968), new object[] { cp.Id, cp.Description, cp.Items.Count, cp.Channel, cp.AgentsAvailable, cp.AgentsBusy, cp.AverageWaitTime, cp.EstimatedWaitTime });
                        if (_VerboseTracingShowCounters)
                        {
                            foreach (Interaction member in cp.Items)
                                acdTrace.AppendFormat(A.NB.A(8180), member.Id, string.IsNullOrEmpty(member.DistributionKey) ? A.NB.A(8328) : member.DistributionKey, member.Priority);
                        }
                    }
                    if (acdTrace2 != null)
                    {
                        if (!cp.IsAgentQueue)
                            acdTrace2.AppendFormat(A.NB.A(8331), new object[] { cp.Id, cp.Description, cp.Items.Count, cp.Channel, cp.AgentsAvailable, cp.AgentsBusy, cp.AverageWaitTime, cp.EstimatedWaitTime });
                        foreach (Interaction member in cp.Items)
                            acdTrace2.AppendFormat(A.NB.A(8388), member.Id, string.IsNullOrEmpty(member.DistributionKey) ? A.NB.A(8328) : member.DistributionKey, member.Priority);
                    }
                }
            }
            if (acdTrace != null)
            {
                acdTrace.AppendLine(A.NB.A(7391));
                _timer3_1.Stop();
                acdTrace.AppendFormat(A.NB.A(8415), _timer3_1.ElapsedMilliseconds);
                _timer3_1.Restart();
                if (_VerboseTracing)
                {
                    acdTrace.AppendLine(A.NB.A(8440));
                    if (!_VerboseTracingShowCounters)
                        acdTrace.AppendLine(A.NB.A(8495));
                    else
                        acdTrace.AppendLine(A.NB.A(8608));
                }
                else
                {
                    acdTrace.AppendLine(A.NB.A(8701));
                    acdTrace.AppendLine(A.NB.A(8495));
                }
            }
            if (acdTrace != null)
            {
                _timer3_1.Stop();
                acdTrace.AppendFormat(A.NB.A(8790), Queues.Count, counter, _timer3_1.ElapsedMilliseconds);
                _timer3_1.Restart();
            }
            // Agents that are neither idle nor holding an item. They are marked idle after the
            // pass.
            List<AgentRecord> filteredAgents = new List<AgentRecord>();
            List<AgentRecord> states = null;
            // Copies are taken so that offers can be built without holding the States or Queues
            // lock. The Items lists inside the queues are still the live lists.
            lock (States)
            {
                states = new List<AgentRecord>(States.Values);
            }
            // Queue lookups by agent id below use this copy.
            Dictionary<string, Queue> queues = null;
            lock (Queues)
            {
                queues = new Dictionary<string, Queue>(Queues);
            }
            if (acdTrace != null)
            {
                _timer3_1.Stop();
                acdTrace.AppendFormat(A.NB.A(8907), _timer3_1.ElapsedMilliseconds);
                _timer3_1.Restart();
            }
            Stopwatch _timer3_1loop1 = new Stopwatch();
            Stopwatch _timer3_1loop2 = new Stopwatch();
            Stopwatch _timer3_1loop3 = new Stopwatch();
            Stopwatch _timer3_1loop4 = new Stopwatch();
            Stopwatch _timer3_1loop5 = new Stopwatch();
            Stopwatch _timer3_1loop6 = new Stopwatch();
            Stopwatch _timer3_1loop7 = new Stopwatch();
            Stopwatch _timer3_1loop8 = new Stopwatch();
            SkippedLoopsChanged = false;
            if (acdTrace2 != null)
            {
                acdTrace2.AppendLine(A.NB.A(8938));
            }

            // Each agent adds offers only while it is Available and clear of timeouts, or when it
            // has a one-pass pick flag. A requested item is added in either case.
            foreach (AgentRecord state in states)
            {
                _timer3_1loop1.Start();
                // An agent that is busy without an item is collected here and set idle at the end
                // of the pass.
                if (!state.IsIdle && state.CurrentInteraction == null)
                {
                    filteredAgents.Add(state);
                }
                _timer3_1loop1.Stop();
                // A true result keeps an Available agent out of ranking unless it has a pick flag.
                // It does not stop a requested-item offer.
                bool invol = state.CheckTimeouts(n);
                if (acdTrace != null && _VerboseTracing)
                {
                    acdTrace.Append(A.NB.A(7333));
                    acdTrace.AppendFormat(A.NB.A(8949), new object[] { state.AgentId, state.Description, state.State, state.PickNext, state.Available });
                    acdTrace.AppendFormat(A.NB.A(9343), state.StateTime);
                    acdTrace.AppendFormat(A.NB.A(9416), state.Available);
                    acdTrace.AppendFormat(A.NB.A(9491), invol);
                }
                if (acdTrace2 != null)
                {
                    acdTrace2.AppendFormat(A.NB.A(8331), new object[] { state.AgentId, state.Description, state.State, state.PickNext, state.Available, state.StateTime, state.DistributionKey, invol });
                }

                // An explicitly requested item gets the highest rank.
                if (!string.IsNullOrEmpty(state.RequestedItemId))
                {
                    // Its RequestedItemId is cleared at the end of the pass whether or not the
                    // item was found, so a missing item is not requested again.
                    preferredAgents.Add(state);
                    skills = state.Statistics;
                    foreach (Queue q in queues.Values)
                    {
                        bool found = false;
                        foreach (Interaction entry in q.Items)
                        {
                            if (!string.IsNullOrEmpty(entry.Id) && entry.Id.Equals(state.RequestedItemId))
                            {
                                // Level 2 with every other value at float.MaxValue ranks above
                                // every offer not also built with these values. The search stops
                                // at the first queue holding the item.
                                level = 2;
                                wait = float.MaxValue;
                                bonus = float.MaxValue;
                                penalty = float.MaxValue;
                                plannings.Add(new RankedOffer(level, wait, bonus, penalty, state, entry, string.Empty));
                                found = true;
                                break;
                            }
                        }
                        if (found)
                            break;
                    }
                }

                _timer3_1loop2.Start();
                // && binds tighter than ||, so this reads (Available and not timed out) or
                // PickNext or PickUrgent.
                if (state.State == AgentState.Available && !invol || state.PickNext || state.PickUrgent)
                {
                    _timer3_1loop4.Start();
                    // Their pick flags are cleared after the pass whether or not they are served.
                    if (state.PickNext || state.PickUrgent)
                        forcedAgents.Add(state);
                    // Penalty is read from this array at the queue's Channel value used as an
                    // index.
                    skills = state.Statistics;

                    // Items waiting in the agent's own queue.
                    Queue own = null;
                    // Personal queues share the agent's id as their key.
                    queues.TryGetValue(state.AgentId, out own);
                    if (own != null)
                    {
                        for (int i = 0; i < own.Items.Count; i++)
                        {
                            Interaction entry = own.Items[i];
                            cost = GetLocationCost(entry.LocationId, state.LocationId);
                            // A pick flag waives the medium check, but the inner test still
                            // requires a non-negative location cost, so a forced agent cannot take
                            // an item across a negative-cost location.
                            if ((cost >= 0f && (entry.Media & state.Available) == entry.Media) || state.PickUrgent || state.PickNext)
                            {
                                // A negative location cost blocks the offer even when a pick flag
                                // let it past the test above.
                                if (cost >= 0f)
                                {
                                    level = 1;
                                    // Level 1, with the cost taken off the rank score. Example:
                                    // Rank 2 and cost 5 give 2.1 times 100 minus 5, which is 205.
                                    wait = (entry.Rank + 0.1f) * 100f - cost;
                                    bonus = entry.WaitTime;
                                    penalty = skills[(int)own.Channel];
                                    try
                                    {
                                        // The evaluator sees the values after they are computed
                                        // and can change any of the four before the offer is
                                        // added.
                                        if (_Evaluator != null)
                                            _Evaluator.Evaluate(state.AgentId, entry.Id, ref level, ref wait, ref bonus, ref penalty);
                                    }
                                    catch (Exception e)
                                    {
                                        Monitoring.Log(e.ToString(), A.NB.A(212));
                                    }
                                    plannings.Add(new RankedOffer(level, wait, bonus, penalty, state, entry, string.Empty));
                                }
                            }
                        }
                    }

                    // Items matching the agent's distribution key.
                    if (!string.IsNullOrEmpty(state.DistributionKey))
                    {
                        // Items whose key equals the agent's key are offered from every queue at
                        // level 2, with no medium or location check. Example: Rank 0 gives a wait
                        // score of 10.
                        foreach (Queue q in queues.Values)
                        {
                            foreach (Interaction entry in q.Items)
                            {
                                if (!string.IsNullOrEmpty(entry.DistributionKey) && entry.DistributionKey.Equals(state.DistributionKey))
                                {
                                    level = 2;
                                    // No cost is taken off here, unlike the personal queue score.
                                    wait = (entry.Rank + 0.1f) * 100f;
                                    bonus = entry.WaitTime;
                                    penalty = skills[(int)q.Channel];
                                    try
                                    {
                                        if (_Evaluator != null)
                                            _Evaluator.Evaluate(state.AgentId, entry.Id, ref level, ref wait, ref bonus, ref penalty);
                                    }
                                    catch (Exception e)
                                    {
                                        Monitoring.Log(e.ToString(), A.NB.A(212));
                                    }
                                    plannings.Add(new RankedOffer(level, wait, bonus, penalty, state, entry, string.Empty));
                                }
                            }
                        }
                    }
                    _timer3_1loop4.Stop();
                    _timer3_1loop5.Start();

                    // Items reachable through the agent's teams.
                    foreach (TeamMembership membership in state.AgentTeams)
                    {
                        if (acdTrace != null && _VerboseTracing)
                            acdTrace.AppendFormat(A.NB.A(9574), new object[] { membership.Team.Id, membership.Team.TagName, membership.BaseLevel, membership.Team.Level, membership.IsRouted ? A.NB.A(9739) : A.NB.A(9722) });
                        if (acdTrace2 != null)
                            acdTrace2.AppendFormat(A.NB.A(9752), new object[] { membership.Team.Id, membership.Team.TagName, membership.BaseLevel, membership.Team.Level, membership.IsRouted });
                        // Memberships with a weight of zero or less are skipped. So are
                        // memberships that are not routed, unless the agent has PickNext.
                        if (membership.BaseLevel <= 0f || !(membership.IsRouted || state.PickNext))
                            continue;
                        foreach (ThresholdBonus rule in membership.Team.Rules)
                        {
                            // Rules with a non-positive factor never add offers.
                            if (rule.Factor <= 0f)
                                continue;
                            Queue ruleQueue = rule.Queue;
                            // The queue passes when its medium is None or All, when the agent has
                            // every medium it needs, or when a PickNext agent meets a
                            // high-priority queue.
                            if (!(ruleQueue.Media == MediaType.None || ruleQueue.Media == MediaType.All || (ruleQueue.Media & state.Available) == ruleQueue.Media || state.PickNext && ruleQueue.HighPriority))
                                continue;
                            if (acdTrace != null && _VerboseTracing)
                                acdTrace.AppendFormat(A.NB.A(9793), ruleQueue.Media, ruleQueue.HighPriority, rule.Factor);
                            if (acdTrace2 != null)
                                acdTrace2.AppendFormat(A.NB.A(9933), ruleQueue.Media, rule.Factor);
                            for (int k = 0; k < ruleQueue.Items.Count; k++)
                            {
                                Interaction entry = ruleQueue.Items[k];
                                if (acdTrace != null && _VerboseTracing && _VerboseTracingShowCounters)
                                    acdTrace.AppendFormat(A.NB.A(9956), new object[] { entry.Id, entry.LocationId, entry.WaitTime, entry.QueuedSince });
                                if (acdTrace2 != null)
                                    acdTrace2.AppendFormat(A.NB.A(10322), new object[] { entry.Id, entry.LocationId, entry.WaitTime, entry.QueuedSince });
                                // Items are considered only while the rule's evaluation of their
                                // wait time is positive.
                                if (rule.Evaluate(entry.WaitTime) > 0f)
                                {
                                    // A negative affinity excludes the item for this agent.
                                    affinity = entry.GetAffinity(state, m_PreferredAgentDistMode);
                                    if (acdTrace != null && _VerboseTracing && _VerboseTracingShowCounters)
                                    {
                                        acdTrace.AppendFormat(A.NB.A(10359), affinity);
                                        acdTrace.AppendFormat(A.NB.A(9491), entry.Rank);
                                        acdTrace.AppendFormat(A.NB.A(9416), entry.DistributionKey);
                                    }
                                    if (acdTrace2 != null)
                                        acdTrace2.AppendFormat(A.NB.A(10448), affinity, entry.Rank, entry.DistributionKey);
                                    if (affinity >= 0f)
                                    {
                                        // A negative cost is computed and traced, and then rejects
                                        // the offer in the check further down.
                                        cost = GetLocationCost(entry.LocationId, state.LocationId);
                                        // A matching key lifts a team offer to level 2. A null
                                        // entry key never matches, and neither does a null agent
                                        // key.
                                        level = (entry.DistributionKey != null && entry.DistributionKey.Equals(state.DistributionKey)) ? 2 : 0;
                                        // Example: Rank 1, BaseLevel 2, rule Factor 3, affinity 0.4,
                                        // team Level 1 and cost 0.5 give 1.1 * 2 * 3 * 0.5 - 1 -
                                        // 0.5 = 1.8.
                                        wait = (entry.Rank + 0.1f) * membership.BaseLevel * rule.Factor * (affinity + 0.1f) - membership.Team.Level - cost;
                                        bonus = entry.WaitTime;
                                        penalty = skills[(int)ruleQueue.Channel];
                                        if (acdTrace != null && _VerboseTracing && _VerboseTracingShowCounters)
                                        {
                                            acdTrace.AppendFormat(A.NB.A(10479), entry.LocationId, state.LocationId, cost);
                                            acdTrace.AppendFormat(A.NB.A(10613), entry.Rank);
                                            acdTrace.AppendFormat(A.NB.A(10690), new object[] { level, wait, bonus, penalty });
                                        }
                                        if (acdTrace2 != null)
                                        {
                                            acdTrace2.AppendFormat(A.NB.A(10826), new object[] { entry.LocationId, state.LocationId, cost, entry.Rank });
                                            acdTrace2.AppendFormat(A.NB.A(10873), new object[] { level, wait, bonus, penalty });
                                        }
                                        // A routed agent with the item's medium qualifies. So does
                                        // a PickNext agent on a high-priority queue, but a
                                        // negative cost blocks both.
                                        if ((cost >= 0f && membership.IsRouted && (entry.Media & state.Available) == entry.Media) || (state.PickNext && ruleQueue.HighPriority))
                                        {
                                            if (cost >= 0f)
                                            {
                                                if (acdTrace != null && _VerboseTracing && _VerboseTracingShowCounters)
                                                    acdTrace.AppendFormat(A.NB.A(10918), new object[] { level, wait, bonus, penalty });
                                                if (acdTrace2 != null)
                                                    acdTrace2.Append(A.NB.A(11056));
                                                try
                                                {
                                                    if (_Evaluator != null)
                                                        _Evaluator.Evaluate(state.AgentId, entry.Id, ref level, ref wait, ref bonus, ref penalty);
                                                }
                                                catch (Exception e)
                                                {
                                                    Monitoring.Log(e.ToString(), A.NB.A(212));
                                                }
                                                // An item with target agents goes only to those
                                                // agents until its wait time passes its preferred
                                                // wait. Example: preferred 30 with a wait of 45 lets
                                                // any agent take it.
                                                if (entry.TargetAgents == null || entry.TargetAgents.Contains(state.AgentId) || entry.PreferredWaitTime < entry.WaitTime)
                                                    plannings.Add(new RankedOffer(level, wait, bonus, penalty, state, entry, membership.Team.Id));
                                            }
                                        }
                                        if (acdTrace2 != null)
                                            acdTrace2.AppendLine();
                                    }
                                }
                                if (acdTrace != null && _VerboseTracing && _VerboseTracingShowCounters)
                                    acdTrace.Append(A.NB.A(11059));
                            }
                        }
                    }
                    _timer3_1loop5.Stop();
                }
                _timer3_1loop2.Stop();

                // Publishes the available agents per media type to the team queues.
                _timer3_1loop3.Start();
                // Each agent adds 0 or 1 to each count. Only Available agents count.
                int voiceAgents = 0;
                int mailAgents = 0;
                int chatAgents = 0;
                if (state.State == AgentState.Available)
                {
                    if ((state.Available & MediaType.Voice) == MediaType.Voice)
                        voiceAgents++;
                    // The 4 bit of the media flags counts toward chatAgents and the 2 bit toward
                    // mailAgents.
                    if (((int)state.Available & 4) == 4)
                        chatAgents++;
                    if (((int)state.Available & 2) == 2)
                        mailAgents++;
                }
                // Every membership and rule that could carry offers adds this agent to the rule's
                // queue counters. An agent in two teams that share a queue is counted twice.
                foreach (TeamMembership membership in state.AgentTeams)
                {
                    if (membership.BaseLevel <= 0f)
                        continue;
                    foreach (ThresholdBonus rule in membership.Team.Rules)
                    {
                        if (rule.Factor <= 0f)
                            continue;
                        // Logged-agent counts include every state except suspended agents.
                        if (!state.IsSuspended)
                            rule.Queue.AddLoggedAgent();
                        // Availability counts are only added through routed memberships.
                        if (membership.IsRouted)
                        {
                            rule.Queue.AddVoiceAgents(voiceAgents);
                            rule.Queue.AddMailAgents(mailAgents);
                            rule.Queue.AddChatAgents(chatAgents);
                        }
                    }
                }
                _timer3_1loop3.Stop();
                if (acdTrace != null)
                {
                    acdTrace.Append(A.NB.A(7391));
                }
            }
            if (acdTrace != null)
            {
                _timer3_1.Stop();
                acdTrace.AppendFormat(A.NB.A(11096), _timer3_1.ElapsedMilliseconds);
                _timer3_1.Restart();
                acdTrace.AppendFormat(A.NB.A(11125), _timer3_1loop1.ElapsedMilliseconds);
                acdTrace.AppendFormat(A.NB.A(11158), _timer3_1loop2.ElapsedMilliseconds);
                acdTrace.AppendFormat(A.NB.A(11191), _timer3_1loop3.ElapsedMilliseconds);
                acdTrace.AppendFormat(A.NB.A(11224), _timer3_1loop4.ElapsedMilliseconds);
                acdTrace.AppendFormat(A.NB.A(11257), _timer3_1loop5.ElapsedMilliseconds);
                acdTrace.AppendFormat(A.NB.A(11290), _timer3_1loop6.ElapsedMilliseconds);
                acdTrace.AppendFormat(A.NB.A(11323), _timer3_1loop7.ElapsedMilliseconds);
                acdTrace.AppendFormat(A.NB.A(11356), _timer3_1loop8.ElapsedMilliseconds);
            }
            // Sorted best first by Level, then Wait, Bonus and Penalty. List.Sort is not stable,
            // so offers that tie exactly can come out in any order.
            plannings.Sort();
            // Agents with a pick flag that already received an item in this pass, so each gets at
            // most one through the forced path.
            List<string> served = new List<string>();
            if (acdTrace != null)
            {
                _timer3_1.Stop();
                acdTrace.AppendLine(string.Format(A.NB.A(11389), _timer3_1.ElapsedMilliseconds));
                _timer3_1.Restart();
            }
            // Filled only while a distribution trace file is configured.
            StringBuilder distTrace = null;
            if (!string.IsNullOrEmpty(_DistributionTraceFile))
            {
                distTrace = new StringBuilder(1024);
            }
            if (acdTrace2 != null)
            {
                acdTrace2.AppendLine(A.NB.A(11458));
            }
            // Offers are walked from best to worst. Because each item is marked offered when it is
            // handed out, later offers for the same item are skipped.
            foreach (RankedOffer pr in plannings)
            {
                // Both this check and a non-positive TimeoutCounter are needed before an offer can
                // be taken.
                bool idleTooLong = pr.Agent.IsIdleTooLong();
                object[] traceArgs = null;
                if (distTrace != null || acdTrace2 != null)
                {
                    traceArgs = new object[] { pr.Entry.Id, pr.Agent.AgentId, pr.Reason, idleTooLong, pr.Agent.State, pr.Agent.PausedAvailable, pr.Agent.CurrentInteraction, pr.Agent.PickNext, pr.Agent.PickUrgent, pr.Agent.RequestedItemId, pr.Entry.Offered, pr.Agent.TimeoutCounter, pr.Entry.Status, pr.Agent.DistributionKey, pr.Entry.DistributionKey };
                }
                if (distTrace != null)
                    distTrace.AppendFormat(A.NB.A(11469), traceArgs);
                if (acdTrace2 != null)
                    acdTrace2.AppendFormat(A.NB.A(11469), traceArgs);
                // A positive TimeoutCounter holds the agent back for this pass. An Available
                // change resets it to 0.
                if (idleTooLong && pr.Agent.TimeoutCounter <= 0L)
                {
                    // An offer is forced when the agent has a pick flag or this is the item the
                    // agent requested.
                    bool forced = pr.Agent.PickNext || pr.Agent.PickUrgent || pr.Agent.RequestedItemId != null && pr.Agent.RequestedItemId.Equals(pr.Entry.Id);
                    // The agent must be free (not paused and holding nothing), or forced and not
                    // yet served. The item must not be offered yet and must have the default
                    // status. The agent must be Available or forced, and it must have no key or a
                    // key equal to the item's.
                    if ((!pr.Agent.PausedAvailable && pr.Agent.CurrentInteraction == null || forced && !served.Contains(pr.Agent.AgentId))
                        && !pr.Entry.Offered
                        && (pr.Agent.State == AgentState.Available || forced)
                        && pr.Entry.Status == default(A.Y)
                        && (pr.Agent.DistributionKey == null || pr.Agent.DistributionKey.Equals(pr.Entry.DistributionKey)))
                    {
                        // Only pick flags fill the served list. A requested-item offer does not,
                        // so it does not stop a later forced offer.
                        if (pr.Agent.PickNext || pr.Agent.PickUrgent)
                            served.Add(pr.Agent.AgentId);
                        // The agent is updated before the item is linked and marked offered.
                        // DistributedItemId is what CompleteQueues compares when a paused agent
                        // asks for a key.
                        pr.Agent.SetAvailable(true, n);
                        pr.Agent.StartCall(pr.Entry, n, 0L);
                        pr.Entry.DistributedTo = pr.Agent;
                        pr.Agent.DistributedItemId = pr.Entry.Id;
                        // Marked here so that lower-ranked offers for the same item fail the check
                        // above.
                        pr.Entry.Offered = true;
                        try
                        {
                            if (acdTrace != null)
                                acdTrace.AppendFormat(A.NB.A(11601), new object[] { pr.Entry.Id, pr.Agent.AgentId, pr.Reason, pr.Level, pr.Wait, pr.Bonus, pr.Penalty });
                            Monitoring.Log(string.Format(A.NB.A(11755), pr.Entry.Id, pr.Agent.AgentId, pr.Reason), A.NB.A(212));
                            // An urgent or next pick records the agent id on the item under
                            // separate fields, urgent taking precedence.
                            if (pr.Agent.PickUrgent)
                                _DispatcherClient.SetItemData(DispatcherItemTypes.Queue, pr.Entry.Id, A.NB.A(11872), pr.Agent.AgentId);
                            else if (pr.Agent.PickNext)
                                _DispatcherClient.SetItemData(DispatcherItemTypes.Queue, pr.Entry.Id, A.NB.A(11939), pr.Agent.AgentId);
                            // When Offer fails, the item is closed and its unqueue is queued. The
                            // agent already received StartCall for it.
                            if (!pr.Entry.Offer(pr.Agent.AgentId, pr.Reason))
                            {
                                pr.Agent.State = pr.Agent.State;
                                Monitoring.Log(string.Format(A.NB.A(11992), pr.Entry.Id), A.NB.A(212));
                                SetEntryStatus(pr.Entry.Id, A.Y.Closed);
                                if (distTrace != null)
                                    distTrace.AppendLine(A.NB.A(12087));
                                if (acdTrace2 != null)
                                    acdTrace2.AppendLine(A.NB.A(12087));
                            }
                            else
                            {
                                if (distTrace != null)
                                    distTrace.AppendLine(A.NB.A(12090));
                                if (acdTrace2 != null)
                                    acdTrace2.AppendLine(A.NB.A(12090));
                            }
                        }
                        catch (Exception e)
                        {
                            Monitoring.Log(e, A.NB.A(212));
                        }
                        continue;
                    }
                }
                if (distTrace != null)
                    distTrace.AppendLine(A.NB.A(12093));
                if (acdTrace2 != null)
                    acdTrace2.AppendLine(A.NB.A(12093));
            }
            // Written only when the pass produced text. File errors are ignored so tracing cannot
            // stop distribution.
            if (!string.IsNullOrEmpty(_DistributionTraceFile) && distTrace != null)
            {
                try
                {
                    string text = distTrace.ToString();
                    if (text.Length > 0)
                    {
                        using (StreamWriter writer = File.AppendText(_DistributionTraceFile))
                        {
                            writer.WriteLine(A.NB.A(12096) + n.ToString(A.NB.A(12109)) + A.NB.A(12138));
                            writer.Write(text);
                        }
                    }
                }
                catch { }
            }
            // Appended every pass while configured, even with no offers.
            if (!string.IsNullOrEmpty(_VerboseTraceFile) && acdTrace2 != null)
            {
                try
                {
                    string text = acdTrace2.ToString();
                    using (StreamWriter writer = File.AppendText(_VerboseTraceFile))
                    {
                        writer.WriteLine(A.NB.A(12096) + n.ToString(A.NB.A(12109)) + A.NB.A(12138));
                        writer.Write(text);
                    }
                }
                catch { }
            }
            // Pick flags last exactly one pass, whether or not the agent was served.
            foreach (AgentRecord state in forcedAgents)
            {
                state.PickNext = false;
                state.PickUrgent = false;
            }
            // Requested items are cleared after one pass, even when the item was not found.
            foreach (AgentRecord state in preferredAgents)
            {
                state.RequestedItemId = null;
            }
            // Agents collected at the start become idle. A later key request, which needs IsIdle,
            // can then succeed.
            foreach (AgentRecord state in filteredAgents)
            {
                state.IsIdle = true;
            }
            if (acdTrace != null)
            {
                _timer3_1.Stop();
                acdTrace.AppendLine(string.Format(A.NB.A(12151), _timer3_1.ElapsedMilliseconds));
            }
            // The trace is published under lock(this), the lock TraceInfo reads under. The flag is
            // cleared only afterwards, which ends TraceInfo's wait.
            if (acdTrace != null)
            {
                // This also resets the request that started the trace.
                lock (this)
                {
                    _TraceInfo = acdTrace.ToString();
                }
                _TraceInfoRequested = false;
            }
        }

        // Computes, for each agent, the items it may pick up and publishes the per-queue counters.
        private void ComputeAgentsQueuesInfo(List<AgentRecord> agents, Dictionary<string, Queue> queues)
        {
            // Runs on the perf thread against snapshots taken just before. It collects each
            // agent's pickable items, builds one text summary per agent, sends summaries that
            // changed, and finally publishes the whole map at once.
            Dictionary<string, AgentQueueInfo> presets = new Dictionary<string, AgentQueueInfo>();
            Dictionary<string, int> agentscounts = null;
            float estimatedwaittime;
            Tuple<string, string> k;
            // The counts are copied so the dispatcher handler that updates them is not blocked
            // during the computation.
            lock (_AgentsQueueSocialCounts)
            {
                agentscounts = new Dictionary<string, int>(_AgentsQueueSocialCounts);
            }
            // Location costs are cached only for this run, so cost changes show up on the next
            // run.
            _LocationsCache.Clear();
            foreach (AgentRecord _state in agents)
            {
                AgentQueueInfo info = new AgentQueueInfo();
                presets.Add(_state.AgentId, info);
                Queue queue = null;
                queues.TryGetValue(_state.AgentId, out queue);
                // The agent's own queue comes first, so its items keep the personal queue id even
                // when a team rule also reaches them. Items with a negative location cost are left
                // out.
                if (queue != null)
                {
                    for (int i = 0; i < queue.Items.Count; i++)
                    {
                        Interaction entry = null;
                        try
                        {
                            entry = queue.Items[i];
                        }
                        catch { }
                        if (entry == null)
                            continue;
                        estimatedwaittime = GetLocationCost(entry.LocationId, _state.LocationId);
                        if (estimatedwaittime >= 0f)
                        {
                            // QueueIds collects only the ids of items in the agent's own queue, so
                            // its count is the size of the personal backlog.
                            if (info.Entries.ContainsKey(entry.Id))
                            {
                                if (!info.QueueIds.Contains(entry.Id))
                                    info.QueueIds.Add(entry.Id);
                            }
                            else
                            {
                                info.Entries.Add(entry.Id, new AgentQueueInfo.QueueEntry(queue.Id, entry.QueuedSince, entry.Pickable, entry.Priority));
                                info.QueueIds.Add(entry.Id);
                            }
                        }
                    }
                }
                // Team items need a membership with a positive weight that is Eligible, and a rule
                // with a positive factor.
                foreach (TeamMembership membership in _state.AgentTeams)
                {
                    // Team items need Eligible (from tokens), not IsRouted, plus a positive weight
                    // and rule value, a positive rule evaluation and a non-negative affinity.
                    if (membership.BaseLevel <= 0f || !membership.Eligible)
                        continue;
                    foreach (ThresholdBonus rule in membership.Team.Rules)
                    {
                        if (rule.Factor <= 0f)
                            continue;
                        for (int i = 0; i < rule.Queue.Items.Count; i++)
                        {
                            Interaction entry = null;
                            try
                            {
                                entry = rule.Queue.Items[i];
                            }
                            catch { }
                            // Items the rule does not yet value, or whose affinity is negative,
                            // are skipped. This is the same test Distribute uses.
                            if (entry == null || rule.Evaluate(entry.WaitTime) <= 0f || entry.GetAffinity(_state, m_PreferredAgentDistMode) < 0f)
                                continue;
                            // Cost lookups are cached per pair of locations, ignoring case. Many
                            // agents at one location reuse a single call.
                            k = new Tuple<string, string>(entry.LocationId, _state.LocationId);
                            if (!_LocationsCache.TryGetValue(k, out estimatedwaittime))
                            {
                                estimatedwaittime = GetLocationCost(entry.LocationId, _state.LocationId);
                                _LocationsCache.Add(k, estimatedwaittime);
                            }
                            if (estimatedwaittime < 0f)
                                continue;
                            // As in Distribute, an item with targets is listed only for those
                            // agents until its preferred wait has passed.
                            bool targeted = entry.TargetAgents != null && entry.TargetAgents.Contains(_state.AgentId);
                            if (entry.TargetAgents == null || targeted || entry.PreferredWaitTime < entry.WaitTime)
                            {
                                // A targeted agent still inside the preferred wait has the item
                                // recorded as deferred, once.
                                if (targeted && entry.PreferredWaitTime >= entry.WaitTime && !info.DeferredKeys.Contains(entry.Id))
                                    info.DeferredKeys.Add(entry.Id);
                                // An item reached twice keeps its first queue id. It is only
                                // marked high priority when the later queue is high priority.
                                if (info.Entries.ContainsKey(entry.Id))
                                {
                                    if (rule.Queue.HighPriority && !info.FlaggedKeys.Contains(entry.Id))
                                        info.FlaggedKeys.Add(entry.Id);
                                }
                                else
                                {
                                    info.Entries.Add(entry.Id, new AgentQueueInfo.QueueEntry(rule.Queue.Id, entry.QueuedSince, entry.Pickable, entry.Priority));
                                    if (rule.Queue.HighPriority)
                                        info.FlaggedKeys.Add(entry.Id);
                                }
                            }
                        }
                    }
                }
            }
            // Second phase: per agent, counts and oldest times per queue, split into slot 0 for
            // ready items and slot 1 for the rest.
            foreach (KeyValuePair<string, AgentQueueInfo> us in presets)
            {
                string l = us.Key;
                AgentQueueInfo aqis = us.Value;
                Dictionary<string, int[]> queuepositionsandqueelimit = new Dictionary<string, int[]>();
                Dictionary<string, DateTime[]> queueorderpos = new Dictionary<string, DateTime[]>();
                foreach (KeyValuePair<string, AgentQueueInfo.QueueEntry> pair in aqis.Entries)
                {
                    // Each item adds 1 plus its priority. Example: two ready items with priority 0
                    // and 2 in one queue give slot 0 a value of 4.
                    int slot = pair.Value.IsReady ? 0 : 1;
                    if (queuepositionsandqueelimit.ContainsKey(pair.Value.QueueId))
                    {
                        // The oldest queued-since time per slot is kept. A slot with no items
                        // keeps DateTime.MaxValue.
                        queuepositionsandqueelimit[pair.Value.QueueId][slot] += 1 + pair.Value.Weight;
                        if (queueorderpos[pair.Value.QueueId][slot] > pair.Value.Since)
                            queueorderpos[pair.Value.QueueId][slot] = pair.Value.Since;
                    }
                    else if (pair.Value.IsReady)
                    {
                        // The first item of a queue creates both arrays, with the unused slot at 0
                        // and DateTime.MaxValue.
                        queuepositionsandqueelimit.Add(pair.Value.QueueId, new int[] { 1 + pair.Value.Weight, 0 });
                        queueorderpos.Add(pair.Value.QueueId, new DateTime[] { pair.Value.Since, DateTime.MaxValue });
                    }
                    else
                    {
                        queuepositionsandqueelimit.Add(pair.Value.QueueId, new int[] { 0, 1 + pair.Value.Weight });
                        queueorderpos.Add(pair.Value.QueueId, new DateTime[] { DateTime.MaxValue, pair.Value.Since });
                    }
                }
                // One formatted entry per queue, in dictionary order, with times written as
                // DateTime.ToBinary values.
                string[] querylist = new string[queuepositionsandqueelimit.Count];
                int num = 0;
                foreach (KeyValuePair<string, int[]> pair in queuepositionsandqueelimit)
                {
                    Queue queueobj = null;
                    try
                    {
                        // A queue missing from the snapshot reports -1 for its priority flag and
                        // medium.
                        if (queues.ContainsKey(pair.Key))
                            queueobj = queues[pair.Key];
                    }
                    catch { }
                    if (queueobj != null)
                    {
                        // Ready count and oldest time come first, then the queue's priority flag
                        // and medium, then the count and oldest time of items not ready.
                        querylist[num] = string.Format(A.NB.A(12158), new object[]
                        {
                            pair.Key,
                            pair.Value[0],
                            queueorderpos[pair.Key][0].ToBinary(),
                            queueobj.HighPriority ? 1 : 0,
                            (int)queueobj.Media,
                            pair.Value[1],
                            queueorderpos[pair.Key][1].ToBinary()
                        });
                    }
                    else
                    {
                        // Same layout as above, with -1 in place of the queue properties.
                        querylist[num] = string.Format(A.NB.A(12158), new object[]
                        {
                            pair.Key,
                            pair.Value[0],
                            queueorderpos[pair.Key][0].ToBinary(),
                            -1,
                            -1,
                            pair.Value[1],
                            queueorderpos[pair.Key][1].ToBinary()
                        });
                    }
                    num++;
                }
                int queueclosepriotityvalue;
                // Users without a reported count get 0.
                agentscounts.TryGetValue(l, out queueclosepriotityvalue);
                string les;
                // Agents with no pickable items get the short format without a queue list.
                if (querylist.Length > 0)
                {
                    les = string.Format(A.NB.A(12197), new object[]
                    {
                        aqis.FlaggedKeys.Count + aqis.DeferredKeys.Count,
                        aqis.QueueIds.Count,
                        string.Join(A.NB.A(209), querylist),
                        queueclosepriotityvalue
                    });
                }
                else
                {
                    les = string.Format(A.NB.A(3287),
                        aqis.FlaggedKeys.Count + aqis.DeferredKeys.Count,
                        aqis.QueueIds.Count,
                        queueclosepriotityvalue);
                }
                // Sent only when the text differs from the last one sent for this agent.
                SetQueueExtra(l, les);
            }
            // Swapped in under the lock so readers see either the old map or the new one, never a
            // partial one.
            lock (_AgentsQueueInfoMapLock)
            {
                _AgentsQueuesInfo = presets;
            }
        }

        /// <summary>
        /// Returns the distinct queues that hold ready items for the agent, in the order first
        /// seen. An agent missing from the last computation, or a call before the first one, makes
        /// the lookup throw.
        /// </summary>
        public IEnumerable<string> GetPickupQueues(string strAgent)
        {
            List<string> queues = new List<string>();
            Dictionary<string, AgentQueueInfo> info = null;
            lock (_AgentsQueueInfoMapLock)
                info = _AgentsQueuesInfo;
            // Reads the published map without the lock; it is not changed once published.
            foreach (KeyValuePair<string, AgentQueueInfo.QueueEntry> pair in info[strAgent].Entries)
            {
                if (pair.Value.IsReady)
                {
                    if (!queues.Contains(pair.Value.QueueId))
                        queues.Add(pair.Value.QueueId);
                }
            }
            return queues;
        }

        /// <summary>
        /// A null or empty queue list returns every ready item. Otherwise ready items are returned
        /// queue by queue in the given order, and a queue listed twice returns its items twice.
        /// </summary>
        public IEnumerable<string> GetWaitingItems(string strAgent, IEnumerable<string> queueIds)
        {
            List<string> interactions = new List<string>();
            Dictionary<string, AgentQueueInfo> info = null;
            lock (_AgentsQueueInfoMapLock)
                info = _AgentsQueuesInfo;
            // Count() enumerates the sequence just to test for emptiness.
            if (queueIds == null || queueIds.Count() == 0)
            {
                foreach (KeyValuePair<string, AgentQueueInfo.QueueEntry> pair in info[strAgent].Entries)
                {
                    if (pair.Value.IsReady)
                        interactions.Add(pair.Key);
                }
            }
            else
            {
                // Each listed queue scans the whole entry map, so the cost is the number of listed
                // queues times the agent's entries.
                foreach (string queuecurid in queueIds)
                {
                    foreach (KeyValuePair<string, AgentQueueInfo.QueueEntry> tmppair in info[strAgent].Entries)
                    {
                        if (tmppair.Value.IsReady && tmppair.Value.QueueId.Equals(queuecurid))
                            interactions.Add(tmppair.Key);
                    }
                }
            }
            return interactions;
        }

        /// <summary>
        /// Raised by OnPendingCountChanged when a user's pending count rises from zero.
        /// </summary>
        private void SetAgentPresents(string id)
        {
            bool warned = DispatcherExtensions.SetAgentWarning(_DispatcherClient, id, A.NB.A(12228));
        }

        // Publishes the queue information of an agent when it changed.
        private void SetQueueExtra(string id, string newExtraData)
        {
            // The first summary for an agent is always sent. Later ones are sent only when the
            // text changed.
            string oldExtraData;
            if (_AgentQueueTexts.TryGetValue(id, out oldExtraData))
            {
                if (!newExtraData.Equals(oldExtraData))
                {
                    _AgentQueueTexts[id] = newExtraData;
                    bool set = _DispatcherClient.SetItemData(DispatcherItemTypes.User, id, A.NB.A(12321), newExtraData);
                }
            }
            else
            {
                // Stored before sending, so a failed send is not retried until the text changes.
                _AgentQueueTexts.Add(id, newExtraData);
                _DispatcherClient.SetItemData(DispatcherItemTypes.User, id, A.NB.A(12321), newExtraData);
            }
        }

        /// <summary>
        /// Callers treat a negative cost as not allowed and exclude the item. A non-negative cost
        /// lowers Distribute's scores.
        /// </summary>
        private float GetLocationCost(string source, string destination)
        {
            return _AccessPoint.GetLocationCost(source, destination);
        }

        /// <summary>
        /// Starts a new stopwatch for the step on each call. The list is trimmed only when it holds
        /// more than 50, so it holds at most 51 after the push.
        /// </summary>
        private void Stopwatch_MethodAdd(string method)
        {
            SlidingList<Stopwatch> l = null;
            if (!methodscuruse.TryGetValue(method, out l))
            {
                l = new SlidingList<Stopwatch>();
                methodscuruse.Add(method, l);
            }
            Stopwatch stp = new Stopwatch();
            stp.Start();
            // The oldest timing is dropped first.
            if (l.Count > MaxTimings)
                l.RemoveOldest();
            l.Push(stp);
        }

        /// <summary>
        /// Stops only the newest stopwatch of the step, which is the one the matching MethodAdd
        /// started.
        /// </summary>
        private void Stopwatch_MethodEnd(string method)
        {
            SlidingList<Stopwatch> l;
            if (methodscuruse.TryGetValue(method, out l))
            {
                if (l.Count > 0)
                    l.Peek().Stop();
            }
        }

        /// <summary>
        /// Pops every stopwatch, newest first, so each trace reports only the passes since the
        /// previous trace.
        /// </summary>
        private string AverageSpeedStat()
        {
            StringBuilder sbld = new StringBuilder();
            sbld.AppendLine(A.NB.A(7333));
            for (int i = 0; i < methodscuruse.Count; i++)
            {
                string key = methodscuruse.Keys[i];
                sbld.AppendFormat(A.NB.A(12356), key);
                // The stopwatches are removed as they are read, which empties the list for the
                // next trace.
                while (methodscuruse.Values[i].Count > 0)
                {
                    Stopwatch stp = methodscuruse.Values[i].Pop();
                    sbld.AppendFormat(A.NB.A(12391), stp.ElapsedMilliseconds);
                }
                sbld.AppendFormat(A.NB.A(12416));
            }
            sbld.AppendLine(A.NB.A(7391));
            return sbld.ToString();
        }

        /// <summary>
        /// Each loop waits for work or about one second. It drains checks, changes and requests,
        /// applies them, and then distributes. Every second it may also reread the license and runs
        /// the pickup computation. Reasons are expired and checks run last.
        /// </summary>
        private void ManagerThread_Execute(ControlledThread thread)
        {
            DateTime last = DateTime.MinValue;
            DateTime l3 = DateTime.MinValue;
            // The loop continues while Wait returns true; ManagerThread.Stop ends it.
            while (thread.Wait(0))
            {
                // While paused, no pass runs, so changes and requests pile up in the lists until
                // ResumeDistribution.
                if (_Paused)
                {
                    while (_Paused && thread.Wait(100))
                    {
                    }
                    continue;
                }
                Stopwatch_MethodAdd(A.NB.A(12429));
                // Waits in steps of 10 ms, up to 100 of them, about one second, and stops early as
                // soon as any kind of work or a trace request appears.
                for (int i = 0; i < 100 && _PendingRequests == 0 && _PendingChanges == 0 && _PendingChecks == 0 && !_TraceInfoRequested && !SkippedLoopsChanged; i++)
                {
                    if (!thread.Wait(10))
                        return;
                }
                DateTime t3 = DateTime.Now;
                try
                {
                    Stopwatch_MethodEnd(A.NB.A(12429));
                    Stopwatch_MethodAdd(A.NB.A(12452));
                    List<AgentChange> changes = new List<AgentChange>();
                    List<QueueRequest> requests = new List<QueueRequest>();
                    List<string> checks = new List<string>();
                    // Checks are taken before CompleteQueues, so checks added while the pass runs
                    // wait for the next pass.
                    lock (PendingChecks)
                    {
                        while (PendingChecks.Count > 0)
                        {
                            checks.Add(PendingChecks[0]);
                            PendingChecks.RemoveAt(0);
                        }
                        _PendingChecks = 0;
                    }
                    Stopwatch_MethodEnd(A.NB.A(12452));
                    Stopwatch_MethodAdd(A.NB.A(12483));
                    // Changes are taken in order until a second key change for the same agent
                    // appears. Example: key A then key B for one agent sends B to the next pass,
                    // together with every change queued behind it.
                    lock (ChangedDoneQueue)
                    {
                        while (ChangedDoneQueue.Count > 0)
                        {
                            AgentChange first = ChangedDoneQueue[0];
                            // Only changes with a non-null Value count here; media and state
                            // changes for the same agent pass through.
                            if (changes.Exists(x => x.AgentId == first.AgentId && x.Value != null && first.Value != null))
                                break;
                            changes.Add(first);
                            ChangedDoneQueue.RemoveAt(0);
                        }
                        // Left-over changes keep the counter non-zero, so the next loop skips the
                        // idle wait.
                        _PendingChanges = ChangedDoneQueue.Count;
                    }
                    Stopwatch_MethodEnd(A.NB.A(12483));
                    Stopwatch_MethodAdd(A.NB.A(12512));
                    // All requests are taken at once, in arrival order.
                    lock (QueuedOps)
                    {
                        while (QueuedOps.Count > 0)
                            requests.Add(QueuedOps.Dequeue());
                        _PendingRequests = 0;
                    }
                    Stopwatch_MethodEnd(A.NB.A(12512));
                    Stopwatch_MethodAdd(A.NB.A(12541));
                    // Changes are applied before requests, and both before Distribute, so a pass
                    // distributes with the newest agent states and items.
                    CompleteQueues(changes, requests);
                    Stopwatch_MethodEnd(A.NB.A(12541));
                    Stopwatch_MethodAdd(A.NB.A(12574));
                    // The step timings are captured before Distribute clears the trace flag, so
                    // the trace can include them.
                    if (_TraceInfoRequested)
                    {
                        _TraceInfoPresent = AverageSpeedStat();
                    }
                    // The once-per-second branch. The first pass always enters, because last
                    // starts at DateTime.MinValue.
                    if (t3.Subtract(last).TotalMilliseconds > 1000.0)
                    {
                        // The license is reread when LicenseTimeout has passed since the last
                        // read, and on the first such pass.
                        if (t3.Subtract(l3).TotalMilliseconds > LicenseTimeout)
                        {
                            // The license file path is the entry assembly's path plus a fixed
                            // suffix. Without an entry assembly the count becomes 1.
                            Assembly location = Assembly.GetEntryAssembly();
                            if (location != null)
                                _Licenses = ReadLicenseFile(location.Location + A.NB.A(12599));
                            else
                                _Licenses = 1;
                            // The setting can only lower the count. Example: a license of 10 with
                            // a setting of 4 gives 4, and a setting of 20 keeps 10. A bad setting
                            // is logged and ignored.
                            if (_Settings[A.NB.A(12608)] != null)
                            {
                                try
                                {
                                    int go = int.Parse(_Settings[A.NB.A(12608)]);
                                    if (go < _Licenses)
                                        _Licenses = go;
                                }
                                catch (Exception e)
                                {
                                    Monitoring.Log(e, A.NB.A(212));
                                }
                            }
                            try
                            {
                                if (Licenses != null)
                                    Licenses.RawValue = _Licenses;
                            }
                            catch { }
                            l3 = t3;
                            // Counts of 2 or less, which include the failure results 1 and 2, are
                            // rechecked every 10 seconds. Larger counts are rechecked every 5
                            // minutes.
                            if (_Licenses > 2)
                                LicenseTimeout = 300000;
                            else
                                LicenseTimeout = 10000;
                        }
                        last = t3;
                        // Distribution runs on every pass; only the license read and the summary
                        // computation are limited to once per second.
                        Distribute();
                        // When the perf thread is idle, the manager marks the work pending and
                        // blocks in 10 ms waits until it finishes. The summaries then describe the
                        // state this Distribute left. A busy perf thread means the computation is
                        // skipped this time.
                        if (_ComputeState == ComputeState.Idle)
                        {
                            _ComputeState = ComputeState.Pending;
                            while (_ComputeState != ComputeState.Idle)
                            {
                                bool flag = thread.Wait(10);
                            }
                        }
                    }
                    else
                    {
                        // Passes less than a second after the last full one distribute only.
                        Distribute();
                    }
                    Stopwatch_MethodEnd(A.NB.A(12574));
                    Stopwatch_MethodAdd(A.NB.A(12627));
                    // Runs after Distribute, so reasons expire after the agents were considered
                    // for offers.
                    ExpireReasons();
                    // Sends the availability trigger for agents collected before this pass, after
                    // the pass had a chance to hand them items.
                    CheckAgents(checks);
                    Stopwatch_MethodEnd(A.NB.A(12627));
                }
                catch (Exception e)
                {
                    Monitoring.Log(e.ToString(), A.NB.A(212));
                }
            }
        }

        /// <summary>
        /// Polls every 10 ms for Pending. It copies queues and agents under their locks, marks
        /// Computing, computes, and always returns to Idle, even after an error, so the waiting
        /// manager is released.
        /// </summary>
        private void PerfThread_Execute(ControlledThread thread)
        {
            while (thread.Wait(10))
            {
                // Only this thread moves the state from Pending to Computing and back to Idle.
                if (_ComputeState == ComputeState.Pending)
                {
                    try
                    {
                        Dictionary<string, Queue> tmpqueues = null;
                        lock (Queues)
                        {
                            tmpqueues = new Dictionary<string, Queue>(Queues);
                        }
                        List<AgentRecord> tmpagents = null;
                        lock (States)
                        {
                            tmpagents = new List<AgentRecord>(States.Values);
                        }
                        // Set after the copies are taken, so the manager keeps waiting the whole
                        // time.
                        _ComputeState = ComputeState.Computing;
                        ComputeAgentsQueuesInfo(tmpagents, tmpqueues);
                    }
                    catch (Exception e)
                    {
                        Monitoring.Log(e.ToString(), A.NB.A(212));
                    }
                    // Also runs after an exception; otherwise the manager would wait forever.
                    _ComputeState = ComputeState.Idle;
                }
            }
        }

        /// <summary>
        /// Returns the licensed count only when the signature verifies. It returns 1 when the
        /// software version exceeds the licensed maximum or the signature date has passed. It
        /// returns 2 when the file is missing, the root is unknown, verification fails, or anything
        /// throws.
        /// </summary>
        private int ReadLicenseFile(string licensefile)
        {
            try
            {
                // A missing file gives 2 without any further checks.
                if (!File.Exists(licensefile))
                {
                    Monitoring.Log(A.NB.A(12646), A.NB.A(12691));
                    return 2;
                }
                XmlDocument licensedoc = new XmlDocument();
                // Loading is tried up to 10 times, 10 ms apart, for a file that may be in use.
                // Only the last failure is logged. If every try fails, the document stays empty
                // and the root lookups below return 2.
                for (int retrycount = 0; retrycount < 10; retrycount++)
                {
                    try
                    {
                        licensedoc.Load(licensefile);
                        break;
                    }
                    catch (Exception readfileex)
                    {
                        if (retrycount == 9)
                        {
                            Monitoring.Log(readfileex);
                        }
                        System.Threading.Thread.Sleep(10);
                    }
                }
                // The format version is decided by which of four root paths exists, from 4 down to
                // 1. Later steps add features from version 2, 3 and 4.
                int licversion = 4;
                XmlNode licroot = licensedoc.SelectSingleNode(A.NB.A(12710));
                if (licroot == null)
                {
                    licversion = 3;
                    licroot = licensedoc.SelectSingleNode(A.NB.A(12747));
                    if (licroot == null)
                    {
                        licversion = 2;
                        licroot = licensedoc.SelectSingleNode(A.NB.A(12784));
                        if (licroot == null)
                        {
                            licversion = 1;
                            licroot = licensedoc.SelectSingleNode(A.NB.A(12821));
                            if (licroot == null)
                            {
                                Monitoring.Log(A.NB.A(12854), A.NB.A(12691));
                                return 2;
                            }
                        }
                    }
                }
                // These flags leave parts out of the hardware fingerprint that is hashed below.
                bool licvoidnet = false;
                bool licvoidreg = false;
                bool licvoidfw = false;
                // The first attribute sets all three flags. The second and third then override the
                // network and registry flags on their own. Example: first 1, second 0 excludes
                // firmware and registry but includes network addresses.
                if (licversion >= 3)
                {
                    if (licroot.Attributes[A.NB.A(12945)] != null)
                    {
                        licvoidfw = int.Parse(licroot.Attributes[A.NB.A(12945)].Value) != 0;
                        licvoidnet = licvoidreg = licvoidfw;
                    }
                    // Any non-zero integer counts as true; a value that is not an integer throws
                    // and the whole read returns 2.
                    if (licroot.Attributes[A.NB.A(12950)] != null)
                    {
                        licvoidnet = int.Parse(licroot.Attributes[A.NB.A(12950)].Value) != 0;
                    }
                    if (licroot.Attributes[A.NB.A(12955)] != null)
                    {
                        licvoidreg = int.Parse(licroot.Attributes[A.NB.A(12955)].Value) != 0;
                    }
                }
                // Seven integer values from required child nodes are copied into AppDomain data. A
                // missing or non-numeric node throws, and the read returns 2.
                if (licversion >= 4)
                {
                    AppDomain.CurrentDomain.SetData(A.NB.A(12962), int.Parse(licroot.SelectSingleNode(A.NB.A(13035)).InnerText));
                    AppDomain.CurrentDomain.SetData(A.NB.A(13048), int.Parse(licroot.SelectSingleNode(A.NB.A(13121)).InnerText));
                    AppDomain.CurrentDomain.SetData(A.NB.A(13136), int.Parse(licroot.SelectSingleNode(A.NB.A(13209)).InnerText));
                    AppDomain.CurrentDomain.SetData(A.NB.A(13226), int.Parse(licroot.SelectSingleNode(A.NB.A(13299)).InnerText));
                    AppDomain.CurrentDomain.SetData(A.NB.A(13320), int.Parse(licroot.SelectSingleNode(A.NB.A(13393)).InnerText));
                    AppDomain.CurrentDomain.SetData(A.NB.A(13402), int.Parse(licroot.SelectSingleNode(A.NB.A(13475)).InnerText));
                    AppDomain.CurrentDomain.SetData(A.NB.A(13484), int.Parse(licroot.SelectSingleNode(A.NB.A(13557)).InnerText));
                    // Stays at int.MaxValue without a version node, so no version limit applies.
                    int licmaxlicenseversion = int.MaxValue;
                    XmlNode versionNode = licroot.SelectSingleNode(A.NB.A(13580));
                    if (versionNode != null)
                    {
                        licmaxlicenseversion = int.Parse(versionNode.InnerText);
                        AppDomain.CurrentDomain.SetData(A.NB.A(13601), licmaxlicenseversion);
                        try
                        {
                            Version licentryassemblyversion = Assembly.GetEntryAssembly().GetName().Version;
                            Version licexecassemblyversion = Assembly.GetExecutingAssembly().GetName().Version;
                            // Entry and executing assembly versions are reduced to major times 100
                            // plus minor times 10. Either one above the licensed maximum returns
                            // 1. Errors in this comparison are ignored.
                            if ((licentryassemblyversion.Major * 100 + licentryassemblyversion.Minor * 10) > licmaxlicenseversion
                                || (licexecassemblyversion.Major * 100 + licexecassemblyversion.Minor * 10) > licmaxlicenseversion)
                            {
                                Monitoring.Log(string.Format(A.NB.A(13674)), A.NB.A(12691));
                                return 1;
                            }
                        }
                        catch { }
                    }
                    // The target host decides a port value of 0 or 65535. The host is also
                    // compared with a third fixed value to set a separate AppDomain flag.
                    XmlNode lictargetnode = licroot.SelectSingleNode(A.NB.A(13759));
                    string lictargethost = string.Empty;
                    if (lictargetnode != null)
                    {
                        lictargethost = lictargetnode.InnerText;
                    }
                    // The port value is written to AppDomain data only when it differs from the
                    // value already stored.
                    int? prelictportnum = AppDomain.CurrentDomain.GetData(A.NB.A(13774)) as int?;
                    int? licportnum;
                    // The comparison ignores case, and a missing node leaves an empty host, which
                    // takes the 65535 branch.
                    if (lictargethost.Equals(A.NB.A(13847), StringComparison.OrdinalIgnoreCase)
                        || lictargethost.Equals(A.NB.A(13862), StringComparison.OrdinalIgnoreCase))
                    {
                        licportnum = 0;
                    }
                    else
                    {
                        licportnum = 65535;
                    }
                    // An empty product name is stored when the node is missing.
                    string licenseproductname = string.Empty;
                    lictargetnode = licroot.SelectSingleNode(A.NB.A(13869));
                    if (lictargetnode != null)
                    {
                        licenseproductname = lictargetnode.InnerText;
                    }
                    AppDomain.CurrentDomain.SetData(A.NB.A(13878), licenseproductname);
                    string licensecompanyname = string.Empty;
                    // Company and account names are Base64 UTF-8 text stored under keys that start
                    // with the access point's domain id. Decoding errors leave them unstored.
                    lictargetnode = licroot.SelectSingleNode(A.NB.A(13951));
                    if (lictargetnode != null)
                    {
                        try
                        {
                            licensecompanyname = Encoding.UTF8.GetString(Convert.FromBase64String(lictargetnode.InnerText));
                            AppDomain.CurrentDomain.SetData(_AccessPoint.DomainId + A.NB.A(13978), licensecompanyname);
                        }
                        catch { }
                    }
                    string licenseaccountname = string.Empty;
                    lictargetnode = licroot.SelectSingleNode(A.NB.A(14051));
                    if (lictargetnode != null)
                    {
                        try
                        {
                            licenseaccountname = Encoding.UTF8.GetString(Convert.FromBase64String(lictargetnode.InnerText));
                            AppDomain.CurrentDomain.SetData(_AccessPoint.DomainId + A.NB.A(14086), licenseaccountname);
                        }
                        catch { }
                    }
                    // Stores whether the host equals the third fixed value, ignoring case.
                    AppDomain.CurrentDomain.SetData(A.NB.A(14159), lictargethost.Equals(A.NB.A(14232), StringComparison.OrdinalIgnoreCase));
                    // Comparing the nullable values: a first read, where nothing is stored yet,
                    // always writes.
                    if (prelictportnum != licportnum)
                    {
                        AppDomain.CurrentDomain.SetData(A.NB.A(13774), licportnum);
                    }
                }
                // The signature text starts with 12 Base64 characters holding the date bytes. The
                // rest of the text is the RSA signature checked below.
                XmlNode licsignature = licensedoc.SelectSingleNode(A.NB.A(14241));
                // Opened read-only and disposed in the finally. A null key makes the registry scan
                // throw inside its own try, and it is skipped.
                RegistryKey rkhku = Registry.LocalMachine.OpenSubKey(A.NB.A(1), false);
                try
                {
                    // hw is a readable record of the fingerprint for log messages. sp hashes the
                    // same bytes in a fixed order: registry values, network addresses, firmware
                    // bytes, date bytes, and then the license content. Changing the order changes
                    // the digest.
                    StringBuilder hw = new StringBuilder();
                    SHA1CryptoServiceProvider sp = new SHA1CryptoServiceProvider();
                    byte[] bs1, bs2;
                    ulong ul2;
                    byte[] out1;
                    int tries;
                    // Skipped when the registry flag excludes the registry.
                    if (!licvoidreg)
                    {
                        try
                        {
                            // Subkeys are read in the order the registry returns. A value that is
                            // not binary makes the cast throw, which ends the registry scan but
                            // keeps what was hashed so far.
                            foreach (string strSubkeyName in rkhku.GetSubKeyNames())
                            {
                                if (strSubkeyName.StartsWith(A.NB.A(22), StringComparison.OrdinalIgnoreCase))
                                {
                                    using (RegistryKey rk = rkhku.OpenSubKey(strSubkeyName))
                                    {
                                        byte[] rkdata = (byte[])rk.GetValue(A.NB.A(45), new byte[0]);
                                        if (rkdata != null && rkdata.Length > 0)
                                        {
                                            hw.AppendFormat(A.NB.A(14294), Convert.ToBase64String(rkdata));
                                            int len = sp.TransformBlock(rkdata, 0, rkdata.Length, rkdata, 0);
                                        }
                                    }
                                    continue;
                                }
                                // Subkeys matching the second prefix contribute their default
                                // value instead of the named one.
                                if (strSubkeyName.StartsWith(A.NB.A(76), StringComparison.OrdinalIgnoreCase))
                                {
                                    using (RegistryKey rk = rkhku.OpenSubKey(strSubkeyName))
                                    {
                                        byte[] rkdata = (byte[])rk.GetValue(null, new byte[0]);
                                        if (rkdata != null && rkdata.Length > 0)
                                        {
                                            hw.AppendFormat(A.NB.A(14327), Convert.ToBase64String(rkdata));
                                            sp.TransformBlock(rkdata, 0, rkdata.Length, rkdata, 0);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    // Network addresses take part only from format version 2 on.
                    if (licversion >= 2 && !licvoidnet)
                    {
                        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                    || ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx
                                    || ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT
                                    || ni.NetworkInterfaceType == NetworkInterfaceType.Fddi
                                    || ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                                    || ni.NetworkInterfaceType == NetworkInterfaceType.TokenRing
                                    || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                            {
                                // Addresses of the listed adapter types are hashed in enumeration
                                // order. An empty address adds nothing to the hash.
                                byte[] bsx = ni.GetPhysicalAddress().GetAddressBytes();
                                if (bsx != null)
                                {
                                    hw.AppendFormat(A.NB.A(14410), Convert.ToBase64String(bsx));
                                    int len = sp.TransformBlock(bsx, 0, bsx.Length, bsx, 0);
                                }
                            }
                        }
                    }
                    // Firmware bytes take part only from format version 3 on, and only when the
                    // firmware flag allows it.
                    if (licversion >= 3 && !licvoidfw)
                    {
                        byte[] filled_buffer = null;
                        uint size = 0;
                        try
                        {
                            // The provider value and table id 0 go to both calls. A size of 0
                            // skips the firmware part.
                            size = GetSystemFirmwareTable(1381190978, 0, IntPtr.Zero, 0);
                            if (size > 0)
                            {
                                // Copied into managed memory byte by byte, then freed after the
                                // walk below.
                                IntPtr pSMB = Marshal.AllocHGlobal((int)size);
                                uint retrievedSize = GetSystemFirmwareTable(1381190978, 0, pSMB, size);
                                filled_buffer = new byte[size];
                                for (int i = 0; i < filled_buffer.Length; i++)
                                {
                                    filled_buffer[i] = Marshal.ReadByte(pSMB, i);
                                }
                                // The walk starts 8 bytes into the buffer. Each record begins with
                                // a type byte and a length byte.
                                int offset = 8;
                                while (offset < size - 1)
                                {
                                    byte type = filled_buffer[offset];
                                    int length = filled_buffer[offset + 1];
                                    // The first record of type 1 with a length of at least 24
                                    // contributes the 16 bytes that start 8 bytes into it, and the
                                    // walk ends.
                                    if (type == 0x01 && length >= 24)
                                    {
                                        hw.AppendFormat(A.NB.A(14427), Convert.ToBase64String(filled_buffer, offset + 8, 16));
                                        int len = sp.TransformBlock(filled_buffer, offset + 8, 16, filled_buffer, offset + 8);
                                        break;
                                    }
                                    // Any other record is skipped by its length, then by its
                                    // trailing zero-terminated strings up to a double zero.
                                    offset += length;
                                    // Each inner step skips one zero-terminated string. A
                                    // following zero ends the string set, and the walk moves to
                                    // the next record.
                                    while (offset < size - 1)
                                    {
                                        while (offset < size && filled_buffer[offset++] != 0x00) { }
                                        if (filled_buffer[offset] == 0x00)
                                        {
                                            offset += 1;
                                            break;
                                        }
                                    }
                                }
                                Marshal.FreeHGlobal(pSMB);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.ToString());
                        }
                    }
                    // From version 3 on, the signed content is the root's inner XML; before that
                    // it is the root's inner text.
                    if (licversion >= 3)
                    {
                        bs1 = Encoding.UTF8.GetBytes(licroot.InnerXml);
                    }
                    else
                    {
                        bs1 = Encoding.UTF8.GetBytes(licroot.InnerText);
                    }
                    // The first 12 Base64 characters decode to 9 bytes. The first 8 of them form a
                    // little-endian 64-bit value.
                    bs2 = Convert.FromBase64String(licsignature.InnerText.Substring(0, 12));
                    ul2 = 0;
                    // Byte 7 is shifted in first, so byte 0 ends up lowest. Example: bytes
                    // 1,0,0,0,0,0,0,0 give 1.
                    for (int i = 7; i >= 0; i--)
                    {
                        ul2 <<= 8;
                        ul2 |= bs2[i];
                    }
                    // The 64-bit value is read as a DateTime in binary form, and the result is
                    // stored in AppDomain data.
                    DateTime licenseidofdate = DateTime.FromBinary((long)ul2);
                    AppDomain.CurrentDomain.SetData(A.NB.A(14458), licenseidofdate);
                    // A date before now returns 1 without checking the signature.
                    if (licenseidofdate < DateTime.Now)
                    {
                        Monitoring.Log(string.Format(A.NB.A(14531), licenseidofdate), A.NB.A(12691));
                        return 1;
                    }
                    // Only the first 8 date bytes are hashed, not the ninth decoded byte.
                    hw.AppendFormat(A.NB.A(14590), Convert.ToBase64String(bs2));
                    // The date bytes are hashed after the hardware parts and before the license
                    // content.
                    int len2 = sp.TransformBlock(bs2, 0, 8, bs2, 0);
                    hw.AppendFormat(A.NB.A(14615), Convert.ToBase64String(bs1));
                    // Finishes the SHA-1 with the license content. Hash then holds the digest that
                    // is checked against the signature.
                    byte[] result = sp.TransformFinalBlock(bs1, 0, bs1.Length);
                    out1 = sp.Hash;
                    // Two tries, so one recovery from a disposed provider is possible.
                    tries = 2;
                    while (tries-- > 0)
                    {
                        // The crypto object is recreated when it was disposed in the meantime.
                        if (_rsaProvider == null)
                        {
                            // Built once and shared. The key is not persisted, and its public
                            // parameters come from the modulus field and the exponent bytes.
                            _rsaProvider = new RSACryptoServiceProvider(new CspParameters() { KeyContainerName = A.NB.A(14646) });
                            _rsaProvider.PersistKeyInCsp = false;
                            RSAParameters RSAKeyInfo = new RSAParameters();
                            RSAKeyInfo.Modulus = LicenseKeyModulus;
                            RSAKeyInfo.Exponent = new byte[] { 1, 0, 1 };
                            _rsaProvider.ImportParameters(RSAKeyInfo);
                        }
                        try
                        {
                            // Checks the SHA-1 digest against the signature bytes after the date
                            // prefix. A Base64 error throws and ends the read with 2.
                            if (_rsaProvider.VerifyHash(out1, CryptoConfig.MapNameToOID(A.NB.A(14701)), Convert.FromBase64String(licsignature.InnerText.Substring(12))))
                            {
                                // Logs the fingerprint only when the license changes from invalid
                                // back to valid.
                                if (!_licenseValid)
                                {
                                    Monitoring.Log(string.Format(A.NB.A(14710), hw.ToString()), A.NB.A(12691));
                                }
                                _licenseValid = true;
                                _publicKeyInfo = Convert.ToBase64String(out1);
                                _publicKeySignature = hw.ToString();
                                // The count is the text of a child node located by a path built
                                // from the root's name.
                                return int.Parse(licensedoc.SelectSingleNode(string.Format(A.NB.A(14803), licroot.Name)).InnerText);
                            }
                            // A failure is logged according to whether this is the first check,
                            // the same digest as the last success, or a different one.
                            string thispublickey = Convert.ToBase64String(out1);
                            if (_publicKeyInfo == null)
                            {
                                Monitoring.Log(A.NB.A(14842), A.NB.A(12691));
                                if (_licenseValid)
                                {
                                    _licenseValid = false;
                                    Monitoring.Log(string.Format(A.NB.A(15026), hw.ToString()), A.NB.A(12691));
                                }
                            }
                            else if (thispublickey.Equals(_publicKeyInfo))
                            {
                                // The same digest as the last success that now fails verification
                                // is logged on its own and marks the license invalid.
                                Monitoring.Log(A.NB.A(15099), A.NB.A(12691));
                                _licenseValid = false;
                            }
                            else
                            {
                                // A new digest logs both digests. On the first failure after a
                                // success it also logs the old and new fingerprint texts.
                                Monitoring.Log(string.Format(A.NB.A(15237), thispublickey, _publicKeyInfo), A.NB.A(12691));
                                if (_licenseValid)
                                {
                                    _licenseValid = false;
                                    Monitoring.Log(string.Format(A.NB.A(15356), _publicKeySignature), A.NB.A(12691));
                                    Monitoring.Log(string.Format(A.NB.A(15026), hw.ToString()), A.NB.A(12691));
                                }
                            }
                            // A failed verification leaves the retry loop, and the method returns
                            // 2.
                            break;
                        }
                        catch (ObjectDisposedException)
                        {
                            // A provider disposed elsewhere, for example by Stop, is cleared and
                            // set to null so the next try builds a new one. If it is already null,
                            // the exception is rethrown.
                            Monitoring.Log(A.NB.A(15435), A.NB.A(12691));
                            if (_rsaProvider != null)
                            {
                                try
                                {
                                    _rsaProvider.Clear();
                                }
                                catch { }
                                _rsaProvider = null;
                            }
                            else
                                throw;
                        }
                    }
                }
                finally
                {
                    if (rkhku != null)
                        rkhku.Dispose();
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(12691));
            }
            // Reached after a failed verification or any caught error.
            return 2;
        }

        /// <summary>
        /// Reads a string array from a service item whose id is a fixed prefix plus x. The first
        /// value maps to 86400 or 43200, and anything else, missing or failing gives 0.
        /// </summary>
        internal float GetPlanningPeriod(string x)
        {
            try
            {
                string[] props = _DispatcherClient.GetItemData(DispatcherItemTypes.Service, A.NB.A(15502) + x, A.NB.A(15515)) as string[];
                if (props != null && props.Length != 0)
                {
                    string period = props[0];
                    // An exact, case-sensitive comparison.
                    if (period == A.NB.A(15536))
                        return 86400f;
                    if (period == A.NB.A(15539))
                        return 43200f;
                }
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// An agent's own bias in the distribution figures; no bias is configured for any agent.
        /// </summary>
        internal float GetPersonDistBias(string agentId)
        {
            return 0f;
        }

        /// <summary>
        /// Read by agent and item code outside this class; it returns the same mode Distribute
        /// passes to GetAffinity.
        /// </summary>
        internal A.X GetEvaluationMode()
        {
            return m_PreferredAgentDistMode;
        }

        /// <summary>
        /// Takes effect on the next Distribute and the next pickup computation, with no locking.
        /// </summary>
        internal void SetEvaluationMode(A.X mode)
        {
            m_PreferredAgentDistMode = mode;
        }

        /// <summary>
        /// A known agent is changed at once on the calling thread. An unknown agent gets an
        /// Unavailable change queued, so CompleteQueues can create its record if the license
        /// allows.
        /// </summary>
        internal void ReleaseAgentMedia(string StationId, MediaType Mediatype, bool endOfDay)
        {
            try
            {
                AgentRecord agent = null;
                lock (States)
                    States.TryGetValue(StationId, out agent);
                if (agent != null)
                {
                    // Only Available agents lose media here. Example: Voice|Chat minus Voice keeps
                    // Chat and clears the pause flag.
                    if (agent.State == AgentState.Available)
                    {
                        MediaType mt = agent.Available & ~Mediatype;
                        if (mt == MediaType.None)
                        {
                            // This agent is unavailable from all queues, so reflect that.
                            agent.Available = MediaType.None;
                            agent.ClearPreferences();
                            agent.State = AgentState.Unavailable;
                        }
                        else
                        {
                            agent.Available = mt;
                            agent.PausedAvailable = false;
                        }
                    }
                    // At end of day the agent's current item is unlinked and the agent gets
                    // StartCall with no item, whatever its state.
                    if (endOfDay && agent.CurrentInteraction != null)
                    {
                        if (agent.CurrentInteraction.DistributedTo != null)
                            agent.CurrentInteraction.DistributedTo = null;
                        agent.StartCall(null, null, 0L);
                    }
                }
                else
                    SetAgentMediaState(StationId, AgentState.Unavailable, Mediatype);
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// A known agent loses every medium and its preferences at once. An unknown agent gets an
        /// Unavailable change for all media.
        /// </summary>
        internal void ReleaseAgent(string Id)
        {
            try
            {
                AgentRecord state = null;
                lock (States)
                    States.TryGetValue(Id, out state);
                if (state != null)
                {
                    state.Available = MediaType.None;
                    state.ClearPreferences();
                    state.State = AgentState.Unavailable;
                }
                else
                {
                    SetAgentMediaState(Id, AgentState.Unavailable);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// The location is stored for agents without a record as well, so CreateAgentRecord can
        /// apply it later. An existing record is updated at once.
        /// </summary>
        internal void SetAgentOverride(string ObjectId, string Extra)
        {
            try
            {
                if (AgentLocations.ContainsKey(ObjectId))
                {
                    AgentLocations[ObjectId] = Extra;
                }
                else
                {
                    AgentLocations.Add(ObjectId, Extra);
                }
                AgentRecord state = null;
                lock (States)
                    States.TryGetValue(ObjectId, out state);
                if (state != null)
                {
                    state.LocationId = Extra;
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// The record is marked Removed and loses its key at once. The removal queued here takes it
        /// out of States on the next pass. An unknown agent is ignored.
        /// </summary>
        internal void ClearAgent(string ObjectId)
        {
            try
            {
                AgentRecord state = null;
                lock (States)
                    States.TryGetValue(ObjectId, out state);
                if (state != null)
                {
                    state.ClearPreferences();
                    state.State = AgentState.Removed;
                    state.DistributionKey = null;
                    // Queued rather than removed here, so the record leaves States on the manager
                    // thread.
                    QueueAgentRemoval(ObjectId);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// Wraps ReadWaitingItem so that any exception from reading or parsing the item is logged
        /// with Error level.
        /// </summary>
        internal void RefreshAgentData(string Id, A.Y status)
        {
            try
            {
                ReadWaitingItem(Id, status);
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// Sets the status of a registered item; Distribute then skips any item whose status is not
        /// the default. Closing queues an unqueue even for an id that is not registered.
        /// </summary>
        internal void SetEntryStatus(string Id, A.Y status)
        {
            try
            {
                Interaction entry = null;
                lock (Interactions)
                    Interactions.TryGetValue(Id, out entry);
                if (entry != null)
                {
                    entry.Status = status;
                    // Closed is the only status that queues a removal.
                    if (status == A.Y.Closed)
                        RemoveFromQueue(Id);
                }
                else if (status == A.Y.Closed)
                {
                    RemoveFromQueue(Id);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), A.NB.A(212), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// Applied in CompleteQueues by adding the delta to the registered item's priority.
        /// </summary>
        internal void EnqueuePriority(string itemId, int delta)
        {
            lock (QueuedOps)
            {
                QueuedOps.Enqueue(new QueueRequest(itemId) { Delta = delta });
                _PendingRequests++;
            }
        }

        /// <summary>
        /// Threads are stopped before the access point and before saving, so no pass changes queues
        /// while they are saved. The RSA provider is cleared last.
        /// </summary>
        public void Stop(int timeout)
        {
            Monitoring.Log(A.NB.A(15542), A.NB.A(212));
            // Each stop uses the same timeout.
            ManagerThread.Stop(timeout);
            PerfThread.Stop(timeout);
            _AccessPoint.Stop();
            // Saved from the live dictionary without the Queues lock, after both threads stopped.
            if (_UseSerialized)
            {
                foreach (KeyValuePair<string, Queue> pl in Queues)
                    Queue.Save(pl.Value);
            }
            // A later ReadLicenseFile on a cleared provider goes through the
            // ObjectDisposedException path and builds a new one.
            try
            {
                if (_rsaProvider != null)
                    _rsaProvider.Clear();
            }
            catch { }
        }

        /// <summary>
        /// The manager thread then only polls every 100 ms. Triggers keep filling the pending
        /// lists.
        /// </summary>
        public void PauseDistribution()
        {
            Monitoring.Log(A.NB.A(15565), A.NB.A(212));
            _Paused = true;
        }

        /// <summary>
        /// The next loop drains everything that piled up during the pause.
        /// </summary>
        public void ResumeDistribution()
        {
            Monitoring.Log(A.NB.A(15612), A.NB.A(212));
            _Paused = false;
        }

        /// <summary>
        /// Loads a saved queue when serialized queues are on, otherwise creates a new one. Either
        /// way Init applies the current admin settings.
        /// </summary>
        private Queue CreateQueue(ZalriRex.Admin.Queue queueobj)
        {
            Queue pl = null;
            if (_UseSerialized)
                pl = Queue.Load(queueobj.Id);
            if (pl == null)
                pl = new Queue();
            // The final false is the flag that the personal-queue setup passes as true.
            pl.Init(queueobj.Id, queueobj.Description, queueobj.Type, null, new A.B(queueobj.TimeDependentProfitEvaluator), queueobj.EWTDefaultServiceTime, queueobj.EWTHistoryDuration, queueobj.EWTHistoryLength, queueobj.MinAllowedEWT, queueobj.MaxAllowedEWT, queueobj.HighPriority, queueobj.DistributionMethodValue, false);
            // Items restored with a saved queue are registered in Interactions. A duplicate id
            // throws out of the admin handler.
            for (int counter = 0; counter < pl.Items.Count; counter++)
            {
                lock (Interactions)
                    Interactions.Add(pl.Items[counter].Id, pl.Items[counter]);
            }
            return pl;
        }

        /// <summary>
        /// An update for an unknown queue creates it. A known queue is revived, if it was marked
        /// removed, and updated.
        /// </summary>
        private void _AccessPoint_QueueUpdatedEvent(ZalriRex.Admin.Queue e, ZalriRex.Admin.Queue n)
        {
            lock (Queues)
            {
                Queue pl;
                bool updated = Queues.TryGetValue(n.Id, out pl);
                if (pl == null)
                {
                    Monitoring.Log(string.Format(A.NB.A(15657), n.Id), A.NB.A(212));
                    Queues.Add(n.Id, CreateQueue(n));
                    return;
                }
                // A queue marked removed but still in the dictionary becomes active again.
                pl.Removed = false;
                pl.Update(n);
            }
        }

        // Processes a queue deleted event.
        private void _AccessPoint_QueueDeletedEvent(ZalriRex.Admin.Queue e)
        {
            // A deleted queue is dropped only when empty. Otherwise it stays in Queues with
            // Removed set, and its items remain.
            lock (Queues)
            {
                Queue pl;
                Queues.TryGetValue(e.Id, out pl);
                if (pl != null)
                {
                    // Distribution may still read a removed queue that has items.
                    pl.Removed = true;
                    if (pl.Items.Count == 0)
                    {
                        bool removed = Queues.Remove(pl.Id);
                    }
                }
                else
                {
                    Monitoring.Log(string.Format(A.NB.A(15789), e.Id), A.NB.A(212));
                }
            }
        }

        // Processes a queue added event.
        private void _AccessPoint_QueueAddedEvent(ZalriRex.Admin.Queue queueobj)
        {
            // Also called by the constructor for queues the access point already has. An existing
            // queue is revived and updated instead of being replaced.
            lock (Queues)
            {
                Queue pl;
                Queues.TryGetValue(queueobj.Id, out pl);
                if (pl != null)
                {
                    Monitoring.Log(string.Format(A.NB.A(15959), queueobj.Id), A.NB.A(212));
                    pl.Removed = false;
                    pl.Update(queueobj);
                    return;
                }
                Queues.Add(queueobj.Id, CreateQueue(queueobj));
            }
        }

        /// <summary>
        /// An empty id gives no gate. Otherwise one gate per id is shared by every rule that names
        /// it. Callers hold the Teams lock.
        /// </summary>
        private PlanningGate GetOrCreatePlanningGate(string objectid)
        {
            if (string.IsNullOrEmpty(objectid))
                return null;
            if (!_PlanningGates.ContainsKey(objectid))
                _PlanningGates.Add(objectid, new PlanningGate(objectid, _AccessPoint));
            return _PlanningGates[objectid];
        }

        /// <summary>
        /// Looks up only; unknown or empty ids give null.
        /// </summary>
        private PlanningGate GetPlanningGate(string objectid)
        {
            if (string.IsNullOrEmpty(objectid))
                return null;
            if (!_PlanningGates.ContainsKey(objectid))
                return null;
            return _PlanningGates[objectid];
        }

        /// <summary>
        /// Builds one rule per cross-point whose queue exists, refreshed at once with the given
        /// time. A missing queue logs the message chosen by the caller.
        /// </summary>
        private void FillTeamRules(Team team, ZalriRex.Admin.Team source, DateTime timenow, int missingQueueMessage)
        {
            for (int i = 0; i < source.CrossPoints.Count; i++)
            {
                ZalriRex.Admin.TeamCrossPoint cp = source.CrossPoints[i];
                Queue road;
                Queues.TryGetValue(cp.QueueId, out road);
                if (road != null)
                {
                    // The rule takes the cross-point's weight, planning gate and wait limits.
                    ThresholdBonus m = new ThresholdBonus(road, cp.BaseLevel, GetOrCreatePlanningGate(cp.PlanningId), cp.MaxWaitTime, cp.MinWaitTime);
                    m.Refresh(timenow);
                    team.Rules.Add(m);
                }
                else
                {
                    // The cross-point is skipped, so the team has no rule for that queue until a
                    // later update.
                    Monitoring.Log(string.Format(A.NB.A(missingQueueMessage), cp.QueueId), A.NB.A(212));
                }
            }
        }

        /// <summary>
        /// An existing team gets its level set and a new rule list, so old rule state is dropped.
        /// An unknown team is created as if added.
        /// </summary>
        private void _AccessPoint_TeamUpdatedEvent(ZalriRex.Admin.Team previous, ZalriRex.Admin.Team current)
        {
            DateTime timenow = DateTime.Now;
            lock (Teams)
            {
                Team tmppl;
                Teams.TryGetValue(current.Id, out tmppl);
                if (tmppl != null)
                {
                    tmppl.SetLevel(current.Cost);
                    // The rule list is replaced, not cleared, so code still holding the old list
                    // keeps its old rules.
                    tmppl.SetRules(new List<ThresholdBonus>());
                    FillTeamRules(tmppl, current, timenow, 16125);
                    return;
                }
                Monitoring.Log(string.Format(A.NB.A(16283), current.Id), A.NB.A(212));
                tmppl = new Team(current.Id, current.Description, current.Cost);
                FillTeamRules(tmppl, current, timenow, 16125);
                Teams.Add(tmppl.Id, tmppl);
            }
        }

        // Adds a team.
        private void _AccessPoint_TeamAddedEvent(ZalriRex.Admin.Team m)
        {
            // An add for a team that already exists rebuilds its level and rules, the same as an
            // update.
            Team ct;
            DateTime timenow = DateTime.Now;
            lock (Teams)
            {
                Teams.TryGetValue(m.Id, out ct);
                if (ct != null)
                {
                    Monitoring.Log(string.Format(A.NB.A(16415), m.Id), A.NB.A(212));
                    ct.SetLevel(m.Cost);
                    ct.SetRules(new List<ThresholdBonus>());
                    FillTeamRules(ct, m, timenow, 16526);
                    return;
                }
                ct = new Team(m.Id, m.Description, m.Cost);
                FillTeamRules(ct, m, timenow, 16526);
                Teams.Add(ct.Id, ct);
            }
        }

        // Removes a team.
        private void _AccessPoint_TeamDeletedEvent(ZalriRex.Admin.Team e)
        {
            // Removes the team from Teams only. Nothing here touches agent memberships or planning
            // gates.
            lock (Teams)
            {
                Team tmppl;
                Teams.TryGetValue(e.Id, out tmppl);
                if (tmppl != null)
                {
                    bool removed = Teams.Remove(e.Id);
                    return;
                }
                Monitoring.Log(string.Format(A.NB.A(16682), e.Id), A.NB.A(212));
            }
        }

        // Handles a new agent.
        private void _AccessPoint_AgentAddedEvent(ZalriRex.Admin.Agent m)
        {
            // Creates the agent's personal queue, keyed by the agent id. No agent record is
            // created here; records come from queued changes.
            lock (Queues)
            {
                Queue old;
                Queues.TryGetValue(m.Id, out old);
                if (old != null)
                {
                    old.Update(m);
                    return;
                }
                if (_UseSerialized)
                    old = Queue.Load(m.Id);
                if (old == null)
                    old = new Queue();
                // Voice medium, default service time 60, history 10 and 10, EWT limits 30 to 3600,
                // high priority, default distribution method, and true in the last flag, where
                // CreateQueue passes false.
                old.Init(m.Id, m.Account, MediaType.Voice, null, null, 60, 10, 10, 30, 3600, true, default(DistributionMethod), true);
                // Restored items are registered just as in CreateQueue.
                for (int counter = 0; counter < old.Items.Count; counter++)
                {
                    lock (Interactions)
                        Interactions.Add(old.Items[counter].Id, old.Items[counter]);
                }
                Queues.Add(m.Id, old);
            }
        }

        // Updates the state of the specified agent.
        private void _AccessPoint_AgentUpdatedEvent(ZalriRex.Admin.Agent e, ZalriRex.Admin.Agent n)
        {
            // Reloads a known record from the new admin data. Teams is passed without its lock.
            AgentRecord arg;
            lock (States)
                States.TryGetValue(n.Id, out arg);
            if (arg != null)
                arg.LoadFrom(Teams, n);
        }

        /// <summary>
        /// Trace flags come from two markers in the query. The call blocks, polling every 100 ms,
        /// until a Distribute pass has built the trace, then returns it with the step timings.
        /// </summary>
        public string TraceInfo(string queryUrl)
        {
            _VerboseTracing = queryUrl.Contains(A.NB.A(16795));
            _VerboseTracingShowCounters = queryUrl.Contains(A.NB.A(16822));
            _TraceInfoRequested = true;
            _TraceInfo = string.Empty;
            // While distribution is paused no pass runs, so this keeps waiting until it resumes.
            while (_TraceInfoRequested)
                System.Threading.Thread.Sleep(100);
            lock (this)
            {
                return _TraceInfo + _TraceInfoPresent;
            }
        }

        // Writes item data and raises the related triggers on the dispatcher.
        internal sealed class DispatcherNotifier
        {
            /// <summary>
            /// The client everything is sent through; TriggerAgentMessage checks it for null.
            /// </summary>
            private DispatcherClient _Client;

            internal DispatcherNotifier(DispatcherClient client)
            {
                _Client = client;
            }

            /// <summary>
            /// Writes the agent id and extra on the queue item first. Then it triggers either the
            /// queue item, passing the agent id, or the agent's user item, passing the item id. Any
            /// failed step returns false. Other item types only write the data.
            /// </summary>
            internal bool SetAndTriggerItem(DispatcherItemTypes itemType, string eventName, string itemId, string agentId, string extra)
            {
                // When the write fails, nothing is triggered.
                if (!_Client.SetItemData(DispatcherItemTypes.Queue, itemId, new string[] { A.NB.A(17433), A.NB.A(17448) }, new object[] { agentId, extra }))
                    return false;
                Monitoring.Log(string.Format(A.NB.A(155), eventName, itemId, agentId), A.NB.A(17461));
                // The trigger target depends on the type. For a User type the agent, not the item,
                // receives the event.
                if (itemType == DispatcherItemTypes.Queue)
                {
                    if (!_Client.TriggerItem(itemType, itemId, eventName, agentId))
                        return false;
                }
                else if (itemType == DispatcherItemTypes.User)
                {
                    if (!_Client.TriggerItem(itemType, agentId, eventName, itemId))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Writes the two numbers as strings on the queue item, then triggers it with the value
            /// text.
            /// </summary>
            internal void SetQueueCounters(string itemId, string value, int first, int second)
            {
                // A string array held as object[], so each element is a string.
                object[] values = new string[] { first.ToString(), second.ToString() };
                bool set = _Client.SetItemData(DispatcherItemTypes.Queue, itemId, new string[] { A.NB.A(17494), A.NB.A(17515) }, values);
                Monitoring.Log(string.Format(A.NB.A(17546), itemId, value), A.NB.A(17461));
                bool triggered = _Client.TriggerItem(DispatcherItemTypes.Queue, itemId, A.NB.A(17579), value);
            }

            /// <summary>
            /// Same pattern with four numbers and a different trigger.
            /// </summary>
            internal void SetAgentTimings(string itemId, string value, int first, int second, int third, int fourth)
            {
                object[] values = new string[] { first.ToString(), second.ToString(), third.ToString(), fourth.ToString() };
                _Client.SetItemData(DispatcherItemTypes.Queue, itemId, new string[] { A.NB.A(17494), A.NB.A(17515), A.NB.A(17600), A.NB.A(17633) }, values);
                Monitoring.Log(string.Format(A.NB.A(17676), itemId, value), A.NB.A(17461));
                bool triggered = _Client.TriggerItem(DispatcherItemTypes.Queue, itemId, A.NB.A(17709), value);
            }

            /// <summary>
            /// Same four-number write with its own trigger.
            /// </summary>
            internal void SetAgentTrends(string itemId, string value, int first, int second, int third, int fourth)
            {
                object[] values = new string[] { first.ToString(), second.ToString(), third.ToString(), fourth.ToString() };
                bool set = _Client.SetItemData(DispatcherItemTypes.Queue, itemId, new string[] { A.NB.A(17494), A.NB.A(17515), A.NB.A(17600), A.NB.A(17633) }, values);
                Monitoring.Log(string.Format(A.NB.A(17730), itemId, value), A.NB.A(17461));
                _Client.TriggerItem(DispatcherItemTypes.Queue, itemId, A.NB.A(17787), value);
            }

            /// <summary>
            /// CompleteQueues sends the accepted key here, or null to reject a key request.
            /// </summary>
            internal void TriggerAgentMessage(string agentId, string message)
            {
                if (_Client != null)
                {
                    bool triggered = _Client.TriggerItem(DispatcherItemTypes.User, agentId, A.NB.A(17832), message);
                }
            }
        }

        /// <summary>
        /// One agent's pickup summary: every reachable item by id, plus the ids of high-priority
        /// items, personal-queue items and items deferred to this agent.
        /// </summary>
        private sealed class AgentQueueInfo
        {
            internal Dictionary<string, QueueEntry> Entries = new Dictionary<string, QueueEntry>();
            internal List<string> FlaggedKeys = new List<string>();
            internal List<string> QueueIds = new List<string>();
            internal List<string> DeferredKeys = new List<string>();

            /// <summary>
            /// IsReady comes from the item's Pickable flag and Weight from its priority. The
            /// summary adds 1 plus Weight per item.
            /// </summary>
            internal sealed class QueueEntry
            {
                internal string QueueId;
                internal DateTime Since;
                internal bool IsReady;
                internal int Weight;

                internal QueueEntry(string queueId, DateTime since, bool isReady, int weight)
                {
                    QueueId = queueId;
                    Since = since;
                    IsReady = isReady;
                    Weight = weight;
                }
            }
        }

        /// <summary>
        /// One candidate pairing of agent and item. Reason is the team id for team offers and empty
        /// otherwise.
        /// </summary>
        private sealed class RankedOffer : IComparable<RankedOffer>
        {
            internal int Level;
            internal float Wait;
            internal float Bonus;
            internal float Penalty;
            internal AgentRecord Agent;
            internal Interaction Entry;
            /// <summary>
            /// Logged with the offer and written into the distribution traces.
            /// </summary>
            internal string Reason;

            internal RankedOffer(int level, float wait, float bonus, float penalty, AgentRecord agent, Interaction entry, string reason)
            {
                Level = level;
                Wait = wait;
                Bonus = bonus;
                Penalty = penalty;
                Agent = agent;
                Entry = entry;
                Reason = reason;
            }

            // Sorts in descending order.
            public int CompareTo(RankedOffer other)
            {
                // Compares Level first, then Wait, Bonus and Penalty, and negates the result.
                // Example: Level 2 against Level 1 returns -1, so level 2 sorts first.
                int result = Level.CompareTo(other.Level);
                if (result == 0)
                    result = Wait.CompareTo(other.Wait);
                if (result == 0)
                    result = Bonus.CompareTo(other.Bonus);
                if (result == 0)
                    result = Penalty.CompareTo(other.Penalty);
                // Negation turns List.Sort's ascending order into best-first.
                return -result;
            }
        }

        /// <summary>
        /// Which constructor built it decides its kind: a media update, a key request (Value set),
        /// or a state or command change.
        /// </summary>
        private sealed class AgentChange
        {
            internal string AgentId;
            internal AgentState Action;
            internal MediaType Media;
            internal string[] Skills;
            internal string Value;
            internal A.A Flags;
            internal bool IsMediaUpdate;
            internal string Details;

            /// <summary>
            /// State changes without a medium carry MediaType.All.
            /// </summary>
            internal AgentChange(string agentId, AgentState action) : this(agentId, action, MediaType.All, null)
            {
            }

            internal AgentChange(string agentId, AgentState action, A.A flags) : this(agentId, action, MediaType.All, null)
            {
                Flags = flags;
            }

            internal AgentChange(string agentId, AgentState action, A.A flags, string details) : this(agentId, action, flags)
            {
                Details = details;
            }

            internal AgentChange(string agentId, AgentState action, MediaType media) : this(agentId, action, media, null)
            {
            }

            internal AgentChange(string agentId, AgentState action, MediaType media, string[] skills)
            {
                AgentId = agentId;
                Action = action;
                Media = media;
                Skills = skills;
            }

            /// <summary>
            /// A non-null Value marks a key request, even when it is empty.
            /// </summary>
            internal AgentChange(string agentId, string value)
            {
                AgentId = agentId;
                Value = value;
            }

            /// <summary>
            /// Sets IsMediaUpdate, which CompleteQueues tests before anything else.
            /// </summary>
            internal AgentChange(string agentId, MediaType media)
            {
                AgentId = agentId;
                IsMediaUpdate = true;
                Media = media;
            }
        }

        /// <summary>
        /// One queued operation. Which fields are set decides how CompleteQueues treats it:
        /// priority delta, execution, unqueue, broadcast or new item.
        /// </summary>
        private sealed class QueueRequest
        {
            /// <summary>
            /// A value makes the request a pure priority change.
            /// </summary>
            internal int? Delta;
            internal string ItemId;
            internal string Target;
            internal MediaType Media;
            internal string Source;
            internal float WaitSeconds;
            internal float ServiceTime;
            internal List<A.D> Tiers;
            internal string Label;
            internal bool IsExclusive;
            internal string ExecutionTarget;
            internal bool BroadcastToAll;
            internal int Counter;
            internal int Limit;
            internal string AgentLabel;
            internal int PreferredTime;
            /// <summary>
            /// Both stay -1 unless the item data supplies a number. They pass unchanged to the new
            /// Interaction.
            /// </summary>
            internal int PrioritySetting = -1;
            internal int OtherPriority = -1;
            internal Dictionary<string, string> Attributes = new Dictionary<string, string>();

            /// <summary>
            /// Target stays null unless ReadWaitingItem fills it, so on its own this is an unqueue
            /// request.
            /// </summary>
            internal QueueRequest(string itemId)
            {
                Tiers = new List<A.D>();
                ItemId = itemId;
                Target = null;
            }

            /// <summary>
            /// Used for execution requests; Tiers stays null here.
            /// </summary>
            internal QueueRequest(string itemId, string executionTarget, int counter)
            {
                ItemId = itemId;
                ExecutionTarget = executionTarget;
                Counter = counter;
            }

            internal QueueRequest(string itemId, Dictionary<string, string> attributes)
            {
                Tiers = new List<A.D>();
                ItemId = itemId;
                Attributes = attributes;
            }

            internal QueueRequest(string itemId, string target, string source, float waitSeconds, float serviceTime, A.D[] tiers)
            {
                Tiers = new List<A.D>(tiers);
                ItemId = itemId;
                Target = target;
                Source = source;
                WaitSeconds = waitSeconds;
                ServiceTime = serviceTime;
            }

            /// <summary>
            /// Lists the fields and the tiers joined with a separator, for logging.
            /// </summary>
            public override string ToString()
            {
                string[] tiers = new string[Tiers.Count];
                for (int i = 0; i < tiers.Length; i++)
                    tiers[i] = Tiers[i].ToString();
                return string.Format(A.NB.A(17859), new object[] { ItemId, Target, Source, WaitSeconds, ServiceTime, string.Join(A.NB.A(17932), tiers), Label });
            }
        }

        /// <summary>
        /// Equality for location pairs used by _LocationsCache.
        /// </summary>
        public class LocComparer : IEqualityComparer<Tuple<string, string>>
        {
            /// <summary>
            /// Both locations are compared ordinally, ignoring case.
            /// </summary>
            public bool Equals(Tuple<string, string> x, Tuple<string, string> y)
            {
                return string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(Tuple<string, string> obj)
            {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// A list used as a stack. New items go on the end, Pop and Peek use the newest, and
        /// RemoveOldest drops index 0.
        /// </summary>
        private sealed class SlidingList<T0> : List<T0>
        {
            public void Push(T0 item)
            {
                Add(item);
            }

            public T0 Pop()
            {
                if (Count > 0)
                {
                    T0 item = this[Count - 1];
                    RemoveAt(Count - 1);
                    return item;
                }
                return default(T0);
            }

            public T0 Peek()
            {
                if (Count > 0)
                    return this[Count - 1];
                return default(T0);
            }

            /// <summary>
            /// Keeps the timing lists bounded by removing the oldest entry.
            /// </summary>
            public void RemoveOldest()
            {
                if (Count > 0)
                    RemoveAt(0);
            }
        }

        /// <summary>
        /// The manager moves Idle to Pending. The perf thread moves Pending to Computing and then
        /// to Idle.
        /// </summary>
        private enum ComputeState
        {
            Idle = 0,
            Pending = 1,
            Computing = 2,
        }
    }
}
