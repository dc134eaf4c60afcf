/*
 * Acts as the SIP user-agent core. Requests enter through Process and are matched to, or create,
 * server and client transactions keyed by Via branch. Transaction events come back through
 * TransactionStarted, TransactionCompleted, TransactionTerminated and the ringing callbacks, and
 * are queued on four per-kind worker threads so each kind runs in arrival order. The handlers
 * answer methods, drive calls, dialogs, subscriptions and transfers, and resend after 401/407 or
 * 491. Every shared collection is guarded by the static lock helpers, which give up after 10
 * seconds. A cleaner thread and a static timer thread handle expiry, keep-alives, registration and
 * 2xx retransmission.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Text;
using System.Threading;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;
using ZalriRex.SipServer.Incoming.RTP.RTCP;
using ZalriRex.Tools;
using ZalriRex.Tools.Collections;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Tools.Threading;
using System.Linq;
using Belnolia;
using PerformanceCounter = ZalriRex.Tools.Diagnostics.PerformanceCounter;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// Implements ICtiCore over SIP. Each instance owns its transaction, dialog, call and
    /// conversation collections. The lock helpers and their profiling statistics are static and
    /// shared by every instance in the process.
    /// </summary>
    public class UACore : ICtiCore
    {
        /// <summary>
        /// Measures the whole profiling capture window. It is restarted when ProfileLocks turns on,
        /// stopped when it turns off, and printed as the capture duration in LockProfilingResults.
        /// </summary>
        private static Stopwatch m_ProfileLocksStopWatch = new Stopwatch();
        /// <summary>
        /// Global switch read by every lock helper. While it is false, locks are taken and released
        /// with no bookkeeping at all.
        /// </summary>
        private static bool m_ProfileLocks = false;
        /// <summary>
        /// Number of acquisitions per reason string. All the dictionaries from here to
        /// m_LockMaxDuration are keyed by the same reason and are filled together in
        /// IncrementLockCount, so a reason is present in all of them or in none.
        /// </summary>
        private static Dictionary<string, int> m_LockCount = new Dictionary<string, int>();
        /// <summary>
        /// Maps a reason to the category passed with its first acquisition; LockProfilingResults
        /// groups its rows by this value.
        /// </summary>
        private static Dictionary<string, string> m_LockMap = new Dictionary<string, string>();
        /// <summary>
        /// Sum and maximum, in milliseconds, of the time spent waiting to acquire the lock for each
        /// reason.
        /// </summary>
        private static Dictionary<string, long> m_LockAquireTotalDuration = new Dictionary<string, long>();
        private static Dictionary<string, long> m_LockAquireMaxDuration = new Dictionary<string, long>();
        /// <summary>
        /// One queue of running stopwatches per reason, one stopwatch per held lock. Acquiring
        /// enqueues and releasing dequeues the oldest, so two overlapping holds under the same
        /// reason are paired first-in first-out rather than by thread. The dictionary instance is
        /// also the monitor that guards all the profiling dictionaries.
        /// </summary>
        private static Dictionary<string, Queue<Stopwatch>> m_LockHelper = new Dictionary<string, Queue<Stopwatch>>();
        /// <summary>
        /// Sum and maximum, in milliseconds, of how long the lock was held for each reason, filled
        /// in by the unlock helpers when they stop a queued stopwatch.
        /// </summary>
        private static Dictionary<string, long> m_LockTotalDuration = new Dictionary<string, long>();
        private static Dictionary<string, long> m_LockMaxDuration = new Dictionary<string, long>();

        /// <summary>
        /// The constructor never assigns these counters itself; they hold whatever
        /// SipInstanceCounters.Bind assigns and stay null otherwise.
        /// </summary>
        public PerformanceCounter ActiveRegistrationCounter;
        public PerformanceCounter DevicesCounter;

        public PerformanceCounter SipCallsCounter;
        public PerformanceCounter SipConversationsCounter;
        public PerformanceCounter SipTransportReceiverCounter;
        public PerformanceCounter SipTransportSenderCounter;
        public PerformanceCounter SipTransportDelayedSenderCounter;

        public PerformanceCounter ActiveTransactionCounter;
        public PerformanceCounter ServerTransactionCounter;
        public PerformanceCounter ClientTransactionCounter;
        public PerformanceCounter ServerInviteTransactionCounter;
        public PerformanceCounter ClientInviteTransactionCounter;
        public PerformanceCounter ServerNonInviteTransactionCounter;
        public PerformanceCounter ClientNonInviteTransactionCounter;
        public PerformanceCounter ServerInviteTransactionsTimerCounter;
        public PerformanceCounter ServerNonInviteTransactionsTimerCounter;
        public PerformanceCounter ClientInviteTransactionsTimerCounter;
        public PerformanceCounter ClientNonInviteTransactionsTimerCounter;

        /// <summary>
        /// Shared logger read from the AppDomain data slot in the static constructor. Nearly every
        /// method here logs through it without a null check, so it has to be present before the
        /// first instance is built.
        /// </summary>
        public static IMonitoring Monitoring;
        /// <summary>
        /// Comma-joined names of the three event packages; sent in Allow-Events headers and
        /// searched by SupportsEventPackage.
        /// </summary>
        public static string SupportedEventPackages = string.Join(",", new string[] { MessageSummaryEventHandler.Name, ReferEventHandler.Name, PresenceEventHandler.Name });
        /// <summary>
        /// One timer thread shared by all instances, running at AboveNormal priority. Each queued
        /// item is a UACore whose 2xx retransmit list VerifyTimers then scans.
        /// </summary>
        static QueueProcessingThread m_TimerHandler = new QueueProcessingThread(VerifyTimers, "UACore timers verifier", ThreadPriority.AboveNormal);

        /// <summary>
        /// Reader/writer lock for m_Conversations only. Lookups take the read side and add/remove
        /// take the write side; every other collection uses the exclusive Lock helper on the
        /// collection object itself.
        /// </summary>
        private ReaderWriterLock m_ConversationsSyncObject = new ReaderWriterLock();

        /// <summary>
        /// 2xx responses to received INVITEs that are resent until their ACK arrives. VerifyTimers
        /// resends and expires entries; ProcessReceive removes one when its ACK comes in.
        /// </summary>
        private List<RetransmitInfo> m_2xx_Retransmits = new List<RetransmitInfo>();
        /// <summary>
        /// Client transactions keyed by m_Id. GetMatchingTransaction(SipResponse) rebuilds the key
        /// as top Via branch followed by the CSeq method, so m_Id has to be built in that same
        /// shape.
        /// </summary>
        private SortedList<string, SipClientTransaction> m_ClientTransactions = new SortedList<string, SipClientTransaction>();
        /// <summary>
        /// Server transactions whose top Via branch carries the z9hG4bK prefix, keyed by m_Id.
        /// GetMatchingTransaction(SipRequest) rebuilds the key from branch, sent-by and method.
        /// </summary>
        private SortedList<string, SipServerTransaction> m_ServerTransactions = new SortedList<string, SipServerTransaction>();
        /// <summary>
        /// Server transactions with a null m_Id, created for requests without the prefixed branch.
        /// They can only be found by a linear scan with Match or MatchCancel.
        /// </summary>
        private List<SipServerTransaction> m_NonMagicServerTransactions = new List<SipServerTransaction>();
        /// <summary>
        /// INVITE dialogs keyed by dialog id. The cleaner walks this list round-robin, one dialog
        /// per tick, for keep-alive checks.
        /// </summary>
        private SortedList<string, SipDialog> m_Dialogs = new SortedList<string, SipDialog>();
        /// <summary>
        /// Subscription dialogs created from SUBSCRIBE, REFER or an early NOTIFY, keyed by their
        /// own dialog id.
        /// </summary>
        private SortedList<string, SipSubscribeDialog> m_SubscribeDialogs = new SortedList<string, SipSubscribeDialog>();
        /// <summary>
        /// Conversation id to the REFER subscription that reports its transfer result. A null value
        /// marks a pending transfer whose subscription is not known yet.
        /// </summary>
        private SortedList<string, Subscription> m_Transfers = new SortedList<string, Subscription>();
        /// <summary>
        /// Source conversation id to the conversation id under which the transfer entry was opened;
        /// written by the two-id AddTransferAssociation and consumed when the subscription arrives.
        /// </summary>
        private SortedList<string, string> m_MutingTransfers = new SortedList<string, string>();

        /// <summary>
        /// Active calls; searched linearly by dialog reference, initial request, subscription
        /// dialog key or call id.
        /// </summary>
        private List<SipCall> m_Calls = new List<SipCall>();
        private List<SipConversation> m_Conversations = new List<SipConversation>();
        /// <summary>
        /// Response hash to the ACK built for that 2xx, so a retransmitted 2xx gets the same ACK
        /// again from Process(SipResponse). A null value reserves the hash for an ACK not sent yet.
        /// The cleaner drops entries older than 120 seconds.
        /// </summary>
        private SortedList<string, SipRequest> m_Acks = new SortedList<string, SipRequest>();

        /// <summary>
        /// Incoming INVITE transactions that carried an Expires value; the cleaner answers each
        /// with 487 once its request has expired.
        /// </summary>
        private List<SipServerInviteTransaction> m_ExpiringTransactions = new List<SipServerInviteTransaction>();

        private SipServerSettings m_Settings;
        private ControlledThread m_Cleaner;
        private Devices m_Devices;
        private ICtiControllerMaster m_ControllerMaster;
        public AsyncExecutionTimer m_AsyncServerInviteTransactionTimer;
        public AsyncExecutionTimer m_AsyncServerNonInviteTransactionTimer;
        public AsyncExecutionTimer m_AsyncClientNonInviteTransactionTimer;
        public AsyncExecutionTimer m_AsyncClientInviteTransactionTimer;
        private SipProcessor m_Transport;
        private SipRegistrar m_Registrar;
        private string m_ResourcesSettingsFile;
        private string m_DefaultOriginator;

        /// <summary>
        /// Time of the next registration check. It starts at construction time, so the first
        /// periodic pass of the cleaner already checks registration.
        /// </summary>
        private DateTime m_AskRegistration = DateTime.Now;

        /// <summary>
        /// Request URL to the last Authorization or Proxy-Authorization header built for it.
        /// HandleAuthentication fills it and ProcessSend pre-applies it when CacheCredentials is
        /// set.
        /// </summary>
        private SortedList<string, HttpHeader> m_CredentialCache = new SortedList<string, HttpHeader>();

        /// <summary>
        /// Four single-threaded queues, one per transaction kind. Every Started, Completed,
        /// Terminated and ringing event of a kind goes through the same queue, so the handlers for
        /// one kind never run concurrently with each other.
        /// </summary>
        public QueueProcessingThread m_ServerInviteTransactionHandler;
        private QueueProcessingThread m_ClientInviteTransactionHandler;
        private QueueProcessingThread m_ServerNonInviteTransactionHandler;
        private QueueProcessingThread m_ClientNonInviteTransactionHandler;

        /// <summary>
        /// Created only when the shared dispatcher is a MainDispatcher; used for contact property
        /// triggers and for publishing contact properties.
        /// </summary>
        private ZalriRex.Dispatcher.DispatcherClient m_DispatcherClient;

        /// <summary>
        /// Cached station validator, rebuilt by the Validator property whenever the configured type
        /// name no longer matches it.
        /// </summary>
        private ZalriRex.ApplicationServer.IAgentStationValidator m_validator;

        /// <summary>
        /// Runs once before the first instance is used: turns off stack capture in the lock helper,
        /// fetches the shared monitor and starts the shared timer thread.
        /// </summary>
        static UACore()
        {
            ZalriRex.Tools.Threading.Lock.KeepStackTrace = false;

            // Any failure while reading the data slot is ignored and leaves Monitoring null
            // instead of failing the type initializer.
            try
            {
                Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            }
            catch
            {
            }

            m_TimerHandler.Start();
        }

        /// <summary>
        /// Wires one core: binds counters, builds Devices and replays the existing admin phones and
        /// resources into it, starts the four transaction queues, creates the registrar and the
        /// controller master, then starts the cleaner and hooks the dispatcher trigger. m_Devices
        /// must exist before the admin replay, and the queue counters are read only after Bind has
        /// run.
        /// </summary>
        public UACore(SipProcessor transport, SipServerSettings settings)
        {
            // A binding failure is only traced, so the core still starts with whatever counters
            // Bind managed to set.
            try
            {
                SipInstanceCounters.Bind(this, settings.Key, true);

            }
            catch (Exception e)
            {
                // Traces the inner exception when there is one, otherwise the exception itself.
                Trace.WriteLine((e.InnerException ?? e).ToString());
            }
            m_Settings = settings;
            m_ResourcesSettingsFile = m_Settings.ResourcesConfig;

            // The admin access object comes from the shared domain settings; without it no phones,
            // resources or default originator are loaded.
            AdminAccess admin = m_Settings.Domain["AdminAccess"] as AdminAccess;
            m_Devices = new Devices(this);

            // Devices was already built above, so a missing AdminAccess still leaves an empty
            // Devices to work with.
            if (admin == null)
            {
                Monitoring.Log("No shared AdminAccess available, check configuration ...", "UACore");
            }
            else
            {
                // The default originator is cached here and refreshed later by the three setting
                // handlers.
                m_DefaultOriginator = admin.DefaultOriginator;

                // Later admin changes reach Devices through these handlers; setting changes only
                // refresh the default originator.
                admin.SettingAddedEvent += new SettingAddedDelegate(admin_SettingAddedEvent);
                admin.SettingDeletedEvent += new SettingDeletedDelegate(admin_SettingDeletedEvent);
                admin.SettingUpdatedEvent += new SettingUpdatedDelegate(admin_SettingUpdatedEvent);
                admin.PhoneAddedEvent += new PhoneAddedDelegate(adminAccess_PhoneAddedEvent);
                admin.PhoneDeletedEvent += new PhoneDeletedDelegate(adminAccess_PhoneDeletedEvent);
                admin.PhoneUpdatedEvent += new PhoneUpdatedDelegate(adminAccess_PhoneUpdatedEvent);
                admin.ResourceAddedEvent += new ResourceAddedDelegate(adminAccess_ResourceAddedEvent);
                admin.ResourceDeletedEvent += new ResourceDeletedDelegate(adminAccess_ResourceDeletedEvent);
                admin.ResourceUpdatedEvent += new ResourceUpdatedDelegate(adminAccess_ResourceUpdatedEvent);

                // Replays the phones and resources that already exist through the same added
                // handlers, so initial items and later additions take one path into Devices.
                foreach (Phone p in admin.Phones)
                {
                    adminAccess_PhoneAddedEvent(p);
                }

                foreach (Admin.Resource r in admin.Resources)
                {
                    adminAccess_ResourceAddedEvent(r);
                }
            }

            // Each queue is given the matching counter field as its queue counter before it
            // starts.
            m_ServerInviteTransactionHandler = new QueueProcessingThread("Server invite transaction processing queue");
            m_ServerInviteTransactionHandler.Priority = ThreadPriority.AboveNormal;
            m_ServerInviteTransactionHandler.QueueCounter = ServerInviteTransactionCounter;
            m_ServerInviteTransactionHandler.Start();

            m_ClientInviteTransactionHandler = new QueueProcessingThread("Client invite transaction processing queue");
            m_ClientInviteTransactionHandler.Priority = ThreadPriority.AboveNormal;
            m_ClientInviteTransactionHandler.QueueCounter = ClientInviteTransactionCounter;
            m_ClientInviteTransactionHandler.Start();

            m_ServerNonInviteTransactionHandler = new QueueProcessingThread("Server non invite transaction processing queue");
            m_ServerNonInviteTransactionHandler.Priority = ThreadPriority.AboveNormal;
            m_ServerNonInviteTransactionHandler.QueueCounter = ServerNonInviteTransactionCounter;
            m_ServerNonInviteTransactionHandler.Start();

            m_ClientNonInviteTransactionHandler = new QueueProcessingThread("Client non invite transaction processing queue");
            m_ClientNonInviteTransactionHandler.Priority = ThreadPriority.AboveNormal;
            m_ClientNonInviteTransactionHandler.QueueCounter = ClientNonInviteTransactionCounter;
            m_ClientNonInviteTransactionHandler.Start();

            m_AsyncServerInviteTransactionTimer = new AsyncExecutionTimer();
            m_AsyncServerNonInviteTransactionTimer = new AsyncExecutionTimer();
            m_AsyncClientInviteTransactionTimer = new AsyncExecutionTimer();
            m_AsyncClientNonInviteTransactionTimer = new AsyncExecutionTimer();
            // The registrar answers incoming REGISTER requests and is exposed as
            // RegistrationHandler.
            m_Registrar = new SipRegistrar(this);

            // The controller master type comes from configuration by name and is created by
            // reflection; an unresolved name is logged as an error.
            Type controllerMasterType = Type.GetType(m_Settings.ControllerType);
            if (controllerMasterType == null)
            {
                Monitoring.Log("Unknown controller master type specified: check config file!", "UACore", MonitoringLevel.Error);
            }
            m_ControllerMaster = (ICtiControllerMaster)(Activator.CreateInstance(controllerMasterType));
            // Settings and the core are set right after creation, before the cleaner or any
            // transaction can ask for a controller.
            m_ControllerMaster.Settings = m_Settings;
            m_ControllerMaster.Core = this;

            m_Transport = transport;

            // The cleaner loop first waits 10 seconds before any work.
            m_Cleaner = new ControlledThread(MakeClean, "Cleaner thread", ThreadPriority.AboveNormal);
            m_Cleaner.Start();

            // When the domain offers a dispatcher, a contact MergeProperties trigger is routed to
            // the conversation whose x-cr-con property equals the contact item id, and the trigger
            // parameters are applied to it as a conversation data change.
            IDispatcher dispatcher = Settings.Domain["Dispatcher"] as IDispatcher;
            if (dispatcher != null)
            {
                if (dispatcher is MainDispatcher)
                {
                    m_DispatcherClient = new ZalriRex.Dispatcher.DispatcherClient(dispatcher, DispatcherItemTypes.Conversation, DispatcherEventTypes.Custom, DispatcherDataModes.Memory);
                }

                m_DispatcherClient.RegisterTriggerTarget(DispatcherItemTypes.Contact, Belnolia.DispatcherWellKnown.Contact.Triggers.MergeProperties, (item, itemId, triggerId, parameters) =>
                {
                    ConversationProperties properties = new ConversationProperties();
                    properties.Add("x-cr-con", itemId);
                    // GetConversation scans under the read lock, using MatchProperties against
                    // this single property.
                    SipConversation sc = GetConversation(properties) as SipConversation;

                    if (sc != null)
                    {
                        sc.TriggerConversationDataChanged(parameters as System.Collections.Specialized.NameValueCollection);
                    }

                });
            }
        }
        /// <summary>
        /// Takes the reader side of a ReaderWriterLock with a 10 second limit. The loop body runs
        /// at most once: on timeout it logs the reason and the current call stack, then throws, so
        /// a caller never continues without the lock.
        /// </summary>
        public static void LockRead(ReaderWriterLock syncObject, string reason, string category)
        {
            while (!LockReadProfilingHelper(syncObject, reason, category))
            {
                Monitoring.Log("Long locking time detected!", MonitoringLevel.Important);
                Monitoring.Log(reason, MonitoringLevel.Important);
                Monitoring.Log(new TraceEventCache().Callstack.Replace('\n', ' ').Replace('\r', ' '), MonitoringLevel.Important);
                Monitoring.Log("---------------------------", MonitoringLevel.Important);
                Monitoring.Log("=======================================================================");
                throw new Exception("Potential deadlock detected!");
            }
        }
        /// <summary>
        /// Releases a reader lock taken with LockRead. With profiling on it first stops the oldest
        /// stopwatch queued for this reason and adds its elapsed time to the held totals; a reason
        /// with no entry is skipped.
        /// </summary>
        public static void UnlockRead(ReaderWriterLock syncObj, string reason)
        {
            if (m_ProfileLocks)
            {
                try
                {
                    lock (m_LockHelper)
                    {
                        if (m_LockHelper.ContainsKey(reason))
                        {
                            // The oldest stopwatch for this reason is stopped; its elapsed time is
                            // taken as the hold duration.
                            Stopwatch sw = m_LockHelper[reason].Dequeue();

                            if (sw != null)
                            {
                                sw.Stop();

                                long dur = sw.ElapsedMilliseconds;

                                m_LockTotalDuration[reason] += dur;

                                // Keeps the largest single hold per reason for the report.
                                if (dur > m_LockMaxDuration[reason])
                                {
                                    m_LockMaxDuration[reason] = dur;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e, "######################################");
                }
            }

            // The lock is released after the bookkeeping, and profiling errors are only logged, so
            // they never keep the lock held.
            syncObj.ReleaseReaderLock();
        }
        /// <summary>
        /// Upgrades a held reader lock to a writer lock with the same 10 second limit; on timeout
        /// it logs and throws like LockRead.
        /// </summary>
        public static void LockUpgradeToWrite(ReaderWriterLock syncObject, string reason, string category)
        {
            while (!LockUpgradeToWriteProfilingHelper(syncObject, reason, category))
            {
                Monitoring.Log("Long locking time detected!", MonitoringLevel.Important);
                Monitoring.Log(reason, MonitoringLevel.Important);
                Monitoring.Log(new TraceEventCache().Callstack.Replace('\n', ' ').Replace('\r', ' '), MonitoringLevel.Important);
                Monitoring.Log("---------------------------", MonitoringLevel.Important);
                Monitoring.Log("=======================================================================");
                throw new Exception("Potential deadlock detected!");
            }
        }
        /// <summary>
        /// Closes the profiling entry for an upgraded lock only; it never calls into the
        /// ReaderWriterLock itself.
        /// </summary>
        public static void UnlockUpgradedWrite(string reason)
        {
            if (m_ProfileLocks)
            {
                try
                {
                    lock (m_LockHelper)
                    {
                        if (m_LockHelper.ContainsKey(reason))
                        {
                            Stopwatch sw = m_LockHelper[reason].Dequeue();

                            if (sw != null)
                            {
                                sw.Stop();

                                long dur = sw.ElapsedMilliseconds;

                                m_LockTotalDuration[reason] += dur;

                                if (dur > m_LockMaxDuration[reason])
                                {
                                    m_LockMaxDuration[reason] = dur;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e, "######################################");
                }
            }
        }
        /// <summary>
        /// Writer side of a ReaderWriterLock with a 10 second limit; on timeout it logs the reason
        /// and stack, then throws.
        /// </summary>
        public static void LockWrite(ReaderWriterLock syncObject, string reason, string category)
        {
            while (!LockWriteProfilingHelper(syncObject, reason, category))
            {
                Monitoring.Log("Long locking time detected!", MonitoringLevel.Important);
                Monitoring.Log(reason, MonitoringLevel.Important);
                Monitoring.Log(new TraceEventCache().Callstack.Replace('\n', ' ').Replace('\r', ' '), MonitoringLevel.Important);
                Monitoring.Log("---------------------------", MonitoringLevel.Important);
                Monitoring.Log("=======================================================================");
                throw new Exception("Potential deadlock detected!");
            }
        }
        /// <summary>
        /// Releases a writer lock after recording its hold duration when profiling is on.
        /// </summary>
        public static void UnlockWrite(ReaderWriterLock syncObj, string reason)
        {
            if (m_ProfileLocks)
            {
                try
                {
                    lock (m_LockHelper)
                    {
                        if (m_LockHelper.ContainsKey(reason))
                        {
                            Stopwatch sw = m_LockHelper[reason].Dequeue();

                            if (sw != null)
                            {
                                sw.Stop();

                                long dur = sw.ElapsedMilliseconds;

                                m_LockTotalDuration[reason] += dur;

                                if (dur > m_LockMaxDuration[reason])
                                {
                                    m_LockMaxDuration[reason] = dur;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e, "######################################");
                }
            }

            syncObj.ReleaseWriterLock();
        }
        /// <summary>
        /// Returns false instead of throwing when the reader lock is not granted within 10 000 ms,
        /// leaving the logging and the throw to LockRead. With profiling on, the wait is recorded
        /// in finally, so timed-out attempts are counted as well.
        /// </summary>
        public static bool LockReadProfilingHelper(ReaderWriterLock syncObj, string reason, string category)
        {
            if (m_ProfileLocks)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                try
                {
                    // AcquireReaderLock throws when the 10 000 ms pass, and the catch turns that
                    // into false.
                    syncObj.AcquireReaderLock(10000);
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    sw.Stop();
                    IncrementLockCount(category, reason, sw.ElapsedMilliseconds);
                }
            }
            else
            {
                try
                {
                    syncObj.AcquireReaderLock(10000);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Writer-side twin of LockReadProfilingHelper with the same 10 000 ms limit and wait
        /// recording.
        /// </summary>
        public static bool LockWriteProfilingHelper(ReaderWriterLock syncObj, string reason, string category)
        {
            if (m_ProfileLocks)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                try
                {
                    syncObj.AcquireWriterLock(10000);
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    sw.Stop();
                    IncrementLockCount(category, reason, sw.ElapsedMilliseconds);
                }
            }
            else
            {
                try
                {
                    syncObj.AcquireWriterLock(10000);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Upgrade twin of the helpers above; the recorded wait covers the UpgradeToWriterLock
        /// call.
        /// </summary>
        public static bool LockUpgradeToWriteProfilingHelper(ReaderWriterLock syncObj, string reason, string category)
        {
            if (m_ProfileLocks)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                try
                {
                    syncObj.UpgradeToWriterLock(10000);
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    sw.Stop();
                    IncrementLockCount(category, reason, sw.ElapsedMilliseconds);
                }
            }
            else
            {
                try
                {
                    syncObj.UpgradeToWriterLock(10000);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Exclusive monitor-style lock on any object through the shared Lock helper. On timeout it
        /// logs the reason, the caller's stack, the owner stack string and the lock listing the
        /// helper returns for the object, then throws; the loop never runs twice.
        /// </summary>
        public static void Lock(object obj, string reason, string category)
        {
            while (!LockProfilingHelper(obj, reason, category))
            {
                Monitoring.Log("Long locking time detected!", MonitoringLevel.Important);
                Monitoring.Log(reason, MonitoringLevel.Important);
                Monitoring.Log(new TraceEventCache().Callstack.Replace('\n', ' ').Replace('\r', ' '), MonitoringLevel.Important);
                Monitoring.Log("---------------------------", MonitoringLevel.Important);
                Monitoring.Log(ZalriRex.Tools.Threading.Lock.GetLockOwnerStackString(obj).Replace('\n', ' ').Replace('\r', ' '), MonitoringLevel.Important);
                Monitoring.Log("***************************", MonitoringLevel.Important);
                Monitoring.Log("=======================================================================");
                Monitoring.Log(ZalriRex.Tools.Threading.Lock.GetAllLockString(obj));
                Monitoring.Log("=======================================================================");
                throw new Exception("Potential deadlock detected!");
            }
        }
        /// <summary>
        /// Releases an object taken with Lock after closing its profiling entry. It must get the
        /// same reason used when locking, or the hold time is booked under another reason's queue.
        /// </summary>
        public static void Unlock(object obj, string reason)
        {
            if (m_ProfileLocks)
            {
                try
                {
                    lock (m_LockHelper)
                    {
                        if (m_LockHelper.ContainsKey(reason))
                        {
                            Stopwatch sw = m_LockHelper[reason].Dequeue();

                            if (sw != null)
                            {
                                sw.Stop();

                                long dur = sw.ElapsedMilliseconds;

                                m_LockTotalDuration[reason] += dur;

                                if (dur > m_LockMaxDuration[reason])
                                {
                                    m_LockMaxDuration[reason] = dur;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e, "######################################");
                }
            }

            ZalriRex.Tools.Threading.Lock.Leave(obj);
        }
        /// <summary>
        /// Builds an HTML report of the profiling data: capture duration, a table of loaded
        /// assemblies whose company attribute starts with either of two fixed prefixes plus a hash
        /// of that list, then one summary row per category with a hidden, click-to-toggle body of
        /// per-reason rows.
        /// </summary>
        public static string LockProfilingResults
        {
            get
            {
                StringBuilder sb = new StringBuilder(512);
                sb.Append("<HTML><HEAD><TITLE>Sip locks profiling</TITLE>");
                sb.Append("<style type=\"text/css\"><!--h1{font-size: 20px}h2{font-size: 16px}");
                sb.Append("table {font-size:12px; border-width: 1px 1px 1px 1px;border-spacing: 2px;border-style: outset outset outset outset;border-color: gray gray gray gray;border-collapse: collapse;background-color: white;}");
                sb.Append("table th {border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}");
                sb.Append("table td {vertical-align: top;border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}--></style></HEAD><BODY>");

                sb.AppendFormat("<H1>Sip server diagnostic trace generated at {0}\n\n</H1>", DateTime.Now);

                // Only assemblies whose company attribute matches are listed, with their file
                // version when one is available.
                System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                List<String> modules = new List<string>();
                foreach (System.Reflection.Assembly assem in assemblies)
                {
                    object[] at = assem.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
                    if (at.Length > 0)
                    {
                        System.Reflection.AssemblyCompanyAttribute ct = at[0] as System.Reflection.AssemblyCompanyAttribute;
                        if (ct != null && (ct.Company.StartsWith("Belnolia", StringComparison.OrdinalIgnoreCase) || ct.Company.StartsWith("Ralvavik", StringComparison.OrdinalIgnoreCase)))
                        {
                            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assem.Location);
                            if (info != null && info.FileVersion != null)
                            {
                                modules.Add(assem.GetName().Name + " " + info.FileVersion);
                            }
                            else
                            {
                                modules.Add(assem.GetName().Name);
                            }
                        }
                    }
                }
                modules.Sort();
                string modulesAsString = string.Join(",", modules.ToArray());
                // The capture duration reads the clock that was restarted when profiling was
                // switched on.
                sb.AppendFormat("<P>Capture duration: {0}ms</P>", m_ProfileLocksStopWatch.ElapsedMilliseconds);
                sb.Append("<TABLE>");
                foreach (string module in modules)
                {
                    sb.AppendFormat("<TR><TD>{0}</TD></TR>", module);
                }
                // The last module row is an MD5 of the comma-joined sorted module list, turned
                // into text with the default encoding.
                sb.AppendFormat("<TR><TD>{0}</TD></TR>", Encoding.Default.GetString(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.Default.GetBytes(modulesAsString))));
                sb.Append("</TABLE>");

                sb.AppendLine("<H2>Trace</H2>");
                sb.Append("<TABLE>");
                sb.Append("<TR><TH>Object</TH><TH>Count</TH><TH>Total duration to aquire lock</TH><TH>Avg duration to aquire lock</TH><TH>Max duration to aquire lock</TH><TH>Total lock duration</TH><TH>Avg lock duration</TH><TH>Max lock duration</TH></TR>");
                // Running totals for the category being built; they are flushed into a row
                // whenever the category changes and once more after the loop.
                string lastCategory = null;
                long ctAquireDur = 0, maxAquireDur = 0, ctDur = 0, maxDur = 0;
                int count = 0;
                List<string> reasons = new List<string>();

                int idx = 0;
                // Reasons are visited sorted by category, so all reasons of one category are
                // contiguous and a change of p.Value marks the end of a group.
                foreach (KeyValuePair<string, string> p in from t in m_LockMap
                                                                                              orderby t.Value
                                                                                              select t)
                {
                    // Category boundary: emit the finished category's summary row and its hidden
                    // per-reason body with id A_idx, then reset the totals. The first pass skips
                    // this because lastCategory is still null.
                    if (lastCategory != p.Value && lastCategory != null)
                    {
                        // Averages divide long totals by the count, so the 0.0 format shows whole
                        // milliseconds; for example 7 ms over 2 acquisitions prints 3.0.
                        sb.Append(string.Format("<TR><TD><A href=\"#\" onclick=\"if(document.getElementById('A_{8}').style.display=='none') {{document.getElementById('A_{8}').style.display = 'table-row-group';}} else {{document.getElementById('A_{8}').style.display = 'none';}} return false;\">{0}</A></TD><TD>{1}</TD><TD>{2}</TD><TD>{3:0.0}</TD><TD>{4}</TD><TD>{5}</TD><TD>{6:0.0}</TD><TD>{7}</TD></TR>", lastCategory, count, ctAquireDur, ctAquireDur / count, maxAquireDur, ctDur, ctDur / count, maxDur, idx));

                        // idx is incremented only after the body tag is written, so the summary
                        // link and its body refer to the same A_ number.
                        sb.Append(string.Format("<TBODY style='display: none' Id='A_{0}'>", idx++));
                        foreach (string reason in reasons)
                        {
                            sb.Append(reason);
                        }
                        sb.Append("</TBODY>");

                        ctAquireDur = 0;
                        maxAquireDur = 0;
                        ctDur = 0;
                        maxDur = 0;
                        count = 0;
                        reasons.Clear();
                    }

                    // Scans every reason for the one equal to p.Key; since the dictionaries share
                    // keys exactly one matches, and its figures are added to the category totals
                    // and kept as a per-reason row.
                    foreach (KeyValuePair<string, int> reason in m_LockCount)
                    {
                        if (reason.Key.Equals(p.Key))
                        {
                            count += reason.Value;
                            long aquireDur = m_LockAquireTotalDuration[reason.Key];
                            ctAquireDur += aquireDur;
                            long aquireMaxDur = m_LockAquireMaxDuration[reason.Key];
                            if (aquireMaxDur > maxAquireDur)
                            {
                                maxAquireDur = aquireMaxDur;
                            }
                            long dur = m_LockTotalDuration[reason.Key];
                            ctDur += dur;
                            long durMax = m_LockMaxDuration[reason.Key];
                            if (durMax > maxDur)
                            {
                                maxDur = durMax;
                            }

                            reasons.Add(string.Format("<TR><TD style='padding-left:10px'>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3:0.0}</TD><TD>{4}</TD><TD>{5}</TD><TD>{6:0.0}</TD><TD>{7}</TD></TR>", reason.Key, reason.Value, aquireDur, aquireDur / reason.Value, aquireMaxDur, dur, dur / reason.Value, durMax));
                        }
                    }


                    lastCategory = p.Value;
                }

                // Flushes the last category, which no boundary closed; with no data nothing is
                // written.
                if (lastCategory != null)
                {
                    sb.Append(string.Format("<TR><TD><A href=\"#\" onclick=\"if(document.getElementById('A_{8}').style.display=='none') {{document.getElementById('A_{8}').style.display = 'table-row-group';}} else {{document.getElementById('A_{8}').style.display = 'none';}} return false;\">{0}</A></TD><TD>{1}</TD><TD>{2}</TD><TD>{3:0.0}</TD><TD>{4}</TD><TD>{5}</TD><TD>{6:0.0}</TD><TD>{7}</TD></TR>", lastCategory, count, ctAquireDur, ctAquireDur / count, maxAquireDur, ctDur, ctDur / count, maxDur, idx));

                    sb.Append(string.Format("<TBODY style='display: none' Id='A_{0}'>", idx++));
                    foreach (string reason in reasons)
                    {
                        sb.Append(reason);
                    }
                    sb.Append("</TBODY>");
                }

                sb.Append("</TABLE>");
                sb.Append("</BODY></HTML>");
                return sb.ToString();
            }
        }
        /// <summary>
        /// Turning profiling on clears all statistics and restarts the capture clock; turning it
        /// off only stops the clock and keeps the data for LockProfilingResults. Setting the
        /// current value again changes nothing.
        /// </summary>
        public static bool ProfileLocks
        {
            get
            {
                return m_ProfileLocks;
            }
            set
            {
                if (value && !m_ProfileLocks)
                {
                    m_LockMap.Clear();
                    m_LockCount.Clear();
                    m_LockAquireTotalDuration.Clear();
                    m_LockAquireMaxDuration.Clear();
                    m_LockMaxDuration.Clear();
                    m_LockHelper.Clear();
                    m_LockTotalDuration.Clear();
                    m_ProfileLocksStopWatch.Restart();
                }
                else if (!value && m_ProfileLocks)
                {
                    m_ProfileLocksStopWatch.Stop();
                }

                m_ProfileLocks = value;
            }
        }
        /// <summary>
        /// Records one acquisition: the wait goes into the acquire totals, and a freshly started
        /// stopwatch for the hold is queued under the reason for the matching unlock to stop. A
        /// null reason records nothing.
        /// </summary>
        private static void IncrementLockCount(string category, string reason, long dur)
        {
            try
            {
                if (reason != null)
                {
                    // This stopwatch measures the hold, not the wait; the wait was measured by the
                    // caller and arrives as dur.
                    Stopwatch sw = new Stopwatch();
                    sw.Start();

                    lock (m_LockHelper)
                    {
                        // First acquisition of a reason creates all seven entries, with count 1
                        // and the wait as both total and maximum; hold totals start at 0 until the
                        // first release.
                        if (!m_LockCount.ContainsKey(reason))
                        {
                            m_LockMap.Add(reason, category);
                            m_LockCount.Add(reason, 1);
                            m_LockAquireTotalDuration.Add(reason, dur);
                            m_LockAquireMaxDuration.Add(reason, dur);
                            m_LockTotalDuration.Add(reason, 0);
                            m_LockMaxDuration.Add(reason, 0);
                            m_LockHelper.Add(reason, new Queue<Stopwatch>());
                        }
                        else
                        {
                            m_LockCount[reason] += 1;
                            m_LockAquireTotalDuration[reason] += dur;
                            if (dur > m_LockAquireMaxDuration[reason])
                            {
                                m_LockAquireMaxDuration[reason] = dur;
                            }
                        }

                        // The hold stopwatch is queued on every acquisition, the first one
                        // included.
                        m_LockHelper[reason].Enqueue(sw);
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e, "######################################");
            }
        }
        /// <summary>
        /// Monitor-style counterpart of the ReaderWriterLock helpers; TryEnter gets the reason and
        /// a 10 000 ms limit, and its result tells Lock whether to throw.
        /// </summary>
        public static bool LockProfilingHelper(object obj, string reason, string category)
        {
            if (m_ProfileLocks)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                Boolean ret = false;

                try
                {
                    // TryEnter runs inside try/finally, so the wait is recorded even when it
                    // throws, and that exception still propagates to Lock.
                    ret = ZalriRex.Tools.Threading.Lock.TryEnter(obj, reason, 10000);
                }
                finally
                {
                    sw.Stop();
                    IncrementLockCount(category, reason, sw.ElapsedMilliseconds);
                }

                return ret;
            }
            else
            {
                return ZalriRex.Tools.Threading.Lock.TryEnter(obj, reason, 10000);
            }
        }

        /// <summary>
        /// Default originator copied from AdminAccess at construction and refreshed on any admin
        /// setting add, update or delete.
        /// </summary>
        public string DefaultOriginator
        {
            get
            {
                return m_DefaultOriginator;
            }
        }

        public SipServerSettings Settings
        {
            get { return m_Settings; }
        }

        public SipProcessor Transport
        {
            get { return m_Transport; }
        }

        public Devices Devices
        {
            get { return m_Devices; }
        }

        /// <summary>
        /// Any setting change re-reads the default originator from AdminAccess instead of
        /// inspecting the changed setting itself.
        /// </summary>
        void admin_SettingUpdatedEvent(Setting oldValue, Setting newValue)
        {
            AdminAccess admin = m_Settings.Domain["AdminAccess"] as AdminAccess;
            if (admin != null)
            {
                m_DefaultOriginator = admin.DefaultOriginator;
            }
        }

        void admin_SettingDeletedEvent(Setting deleted)
        {
            AdminAccess admin = m_Settings.Domain["AdminAccess"] as AdminAccess;
            if (admin != null)
            {
                m_DefaultOriginator = admin.DefaultOriginator;
            }
        }

        void admin_SettingAddedEvent(Setting added)
        {
            AdminAccess admin = m_Settings.Domain["AdminAccess"] as AdminAccess;
            if (admin != null)
            {
                m_DefaultOriginator = admin.DefaultOriginator;
            }
        }

        /// <summary>
        /// Resource and phone events are forwarded to Devices; updates pass only the new value.
        /// </summary>
        void adminAccess_ResourceUpdatedEvent(Admin.Resource oldValue, Admin.Resource added)
        {
            Devices.ResourceUpdated(added);
        }

        void adminAccess_ResourceDeletedEvent(Admin.Resource deleted)
        {
            Devices.ResourceDeleted(deleted);
        }

        void adminAccess_ResourceAddedEvent(Admin.Resource added)
        {
            Devices.ResourceAdded(added);
        }

        void adminAccess_PhoneUpdatedEvent(Phone oldValue, Phone newValue)
        {
            Devices.PhoneUpdated(newValue);
        }

        void adminAccess_PhoneDeletedEvent(Phone deleted)
        {
            Devices.PhoneDeleted(deleted);
        }

        void adminAccess_PhoneAddedEvent(Phone added)
        {
            Devices.PhoneAdded(added);
        }
        /// <summary>
        /// Handles a request received from the network. An ACK first looks for its INVITE server
        /// transaction (the ACK to a non-2xx answer); without one it is taken as the ACK for a 2xx
        /// being retransmitted and stops that retransmission. INVITE and other methods reuse a
        /// matching server transaction or create and register one, then pass the request to it
        /// outside the lock.
        /// </summary>
        private void ProcessReceive(object obj)
        {
            SipRequest request = obj as SipRequest;

            if (request.RequestLine.Method == SipRequest.Method.ACK)
            {
                SipServerInviteTransaction tr = null;

                // GetMatchingTransaction takes no lock of its own, so the server-transaction lock
                // is held around it.
                Lock(m_ServerTransactions, "86FF446A-A51A-495D-9AE3-C3CB41E83172", "ZalriRex.SipServer.UACore.m_ServerTransactions");
                try
                {
                    tr = GetMatchingTransaction(request) as SipServerInviteTransaction;
                }
                finally
                {
                    Unlock(m_ServerTransactions, "86FF446A-A51A-495D-9AE3-C3CB41E83172");
                }
                if (tr != null)
                {
                    tr.Process(request);
                    return;
                }
                else
                {
                    bool fnd = false;
                    Lock(m_2xx_Retransmits, "A6F6F184-530A-466B-95ED-936B271BF4D1", "ZalriRex.SipServer.UACore.m_2xx_Retransmits");
                    try
                    {
                        // Matches by CSeq number and Call-ID only. Removing inside the foreach is
                        // fine here because the loop breaks right after.
                        foreach (RetransmitInfo p in m_2xx_Retransmits)
                        {
                            if (p.Response.SipHeaders.CSeq.Sequence == request.SipHeaders.CSeq.Sequence && p.Response.SipHeaders.CallID.Value == request.SipHeaders.CallID.Value)
                            {
                                m_2xx_Retransmits.Remove(p);
                                fnd = true;
                                break;
                            }
                        }

                        if (!fnd)
                        {
                            // An ACK that matches neither a transaction nor a pending 2xx is only
                            // logged.
                            Monitoring.Log(String.Format("Received unmatched ACK ({0} - {1}): retransmit collection size:{2}", request.SipHeaders.CallID, request.SipHeaders.CSeq, m_2xx_Retransmits.Count), MonitoringLevel.Warning);
                        }
                    }
                    finally
                    {
                        Unlock(m_2xx_Retransmits, "A6F6F184-530A-466B-95ED-936B271BF4D1");
                    }

                    // No transaction took this ACK, so its hash is removed here.
                    request.RemoveHash();
                }
            }
            else if (request.RequestLine.Method == SipRequest.Method.INVITE)
            {
                SipServerInviteTransaction tr = null;

                Lock(m_ServerTransactions, "C1546C10-C508-49FA-AA8D-026797683A19", "ZalriRex.SipServer.UACore.m_ServerTransactions");
                try
                {
                    tr = GetMatchingTransaction(request) as SipServerInviteTransaction;

                    // Lookup, creation and registration share one lock hold, so two copies of the
                    // same INVITE cannot both create a transaction.
                    if (tr == null)
                    {
                        tr = new SipServerInviteTransaction(request, this);

                        // A null m_Id means the request had no prefixed branch; such a transaction
                        // can only be found by scanning m_NonMagicServerTransactions.
                        if (tr.m_Id != null)
                        {
                            m_ServerTransactions.Add(tr.m_Id, tr);
                        }
                        else
                        {
                            m_NonMagicServerTransactions.Add(tr);
                        }
                    }
                }
                finally
                {
                    Unlock(m_ServerTransactions, "C1546C10-C508-49FA-AA8D-026797683A19");
                }
                // Processing runs after the lock is released, so a transaction that reports back
                // into this core does not hold m_ServerTransactions.
                tr.Process(request);
            }
            else
            {
                SipServerNonInviteTransaction tr = null;

                Lock(m_ServerTransactions, "3FC9221F-CD3A-460E-9088-EDCEEBFB65D0", "ZalriRex.SipServer.UACore.m_ServerTransactions");
                try
                {
                    tr = GetMatchingTransaction(request) as SipServerNonInviteTransaction;

                    if (tr == null)
                    {
                        tr = new SipServerNonInviteTransaction(request, this);
                        if (tr.m_Id != null)
                        {
                            m_ServerTransactions.Add(tr.m_Id, tr);
                        }
                        else
                        {
                            m_NonMagicServerTransactions.Add(tr);
                        }
                    }
                }
                finally
                {
                    Unlock(m_ServerTransactions, "3FC9221F-CD3A-460E-9088-EDCEEBFB65D0");
                }
                tr.Process(request);
            }
        }
        /// <summary>
        /// Starts a client transaction for an outgoing request. The transaction is stored by m_Id
        /// before it processes the request, so a fast response can already find it.
        /// </summary>
        private void ProcessSend(object obj)
        {
            SipRequest request = obj as SipRequest;

            // With CacheCredentials, the authorization header last built for the same request URL
            // is applied before sending.
            if (Settings.CacheCredentials)
            {
                HttpHeader cachedHeader = null;
                m_CredentialCache.TryGetValue(request.RawURL, out cachedHeader);

                if (cachedHeader != null)
                {
                    if (request.Headers[cachedHeader.Name] == null)
                    {
                        // The cached header is added only when the request does not already carry
                        // a header of that name.
                        request.SipHeaders.AddHeader(cachedHeader.Name, cachedHeader.Value);
                    }
                }
            }

            if (request.RequestLine.Method == SipRequest.Method.INVITE)
            {
                SipClientInviteTransaction tr = new SipClientInviteTransaction(request, this);
                Lock(m_ClientTransactions, "805AF7DE-B364-4E53-A4EE-DA49474A2F10", "ZalriRex.SipServer.UACore.m_ClientTransactions");
                try
                {
                    // The indexer replaces a transaction with the same id instead of throwing.
                    m_ClientTransactions[tr.m_Id] = tr;
                }
                finally
                {
                    Unlock(m_ClientTransactions, "805AF7DE-B364-4E53-A4EE-DA49474A2F10");
                }
                tr.Process(request);
            }
            else
            {
                SipClientNonInviteTransaction tr = new SipClientNonInviteTransaction(request, this);
                Lock(m_ClientTransactions, "18EEDCF8-C47A-41FF-8926-F4E3C60D7CBE", "ZalriRex.SipServer.UACore.m_ClientTransactions");
                try
                {
                    m_ClientTransactions[tr.m_Id] = tr;
                }
                finally
                {
                    Unlock(m_ClientTransactions, "18EEDCF8-C47A-41FF-8926-F4E3C60D7CBE");
                }
                tr.Process(request);
            }
        }
        /// <summary>
        /// Single entry point for requests: received ones go to the server side, locally built ones
        /// to the client side.
        /// </summary>
        public void Process(SipRequest request)
        {
            if (request.IsReceived)
            {
                ProcessReceive(request);
            }
            else
            {
                ProcessSend(request);
            }
        }
        /// <summary>
        /// Resends the ACK cached under this response's hash through the transport, e.g. for a
        /// retransmitted 2xx. With no cached ACK (an unknown hash or a null placeholder) the
        /// response is only logged.
        /// </summary>
        public void Process(SipResponse response)
        {
            String hash = response.GetHashString();

            SipRequest request = null;

            Lock(m_Acks, "38CA3E8B-6C14-456A-8562-9A870CC1ABFB", "ZalriRex.SipServer.UACore.m_Acks");
            try
            {
                m_Acks.TryGetValue(hash, out request);
            }
            finally
            {
                Unlock(m_Acks, "38CA3E8B-6C14-456A-8562-9A870CC1ABFB");
            }
            if (request != null)
            {
                Transport.Process(request);
            }
            else
            {
                Monitoring.Log("UACore received unmatched response!", MonitoringLevel.Warning);
            }

            // RemoveHash runs in every case, after the lookup has used the hash.
            response.RemoveHash();
        }
        /// <summary>
        /// Builds an HTML page listing the relevant loaded modules and, for each shared collection,
        /// its item count and how long its lock took to acquire, measured with DateTime.Now around
        /// each lock call; the total report time closes the page.
        /// </summary>
        public string DiagnosticTrace()
        {
            int count;
            double diag = 0;
            DateTime st;

            DateTime startTime = DateTime.Now;

            StringBuilder sb = new StringBuilder(512);
            sb.AppendFormat("<H1>Sip server diagnostic trace generated at {0}\n\n</H1>", DateTime.Now);

            System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            List<String> modules = new List<string>();
            foreach (System.Reflection.Assembly assem in assemblies)
            {
                object[] at = assem.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
                if (at.Length > 0)
                {
                    System.Reflection.AssemblyCompanyAttribute ct = at[0] as System.Reflection.AssemblyCompanyAttribute;
                    if (ct != null && (ct.Company.StartsWith("Belnolia", StringComparison.OrdinalIgnoreCase) || ct.Company.StartsWith("Ralvavik", StringComparison.OrdinalIgnoreCase)))
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(assem.Location);
                        if (info != null && info.FileVersion != null)
                        {
                            modules.Add(assem.GetName().Name + " " + info.FileVersion);
                        }
                        else
                        {
                            modules.Add(assem.GetName().Name);
                        }
                    }
                }
            }
            modules.Sort();
            sb.Append("<TABLE>");
            foreach (string module in modules)
            {
                sb.AppendFormat("<TR><TD>{0}</TD></TR>", module);
            }
            sb.AppendFormat("<TR><TD>{0}</TD></TR>", Encoding.Default.GetString(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.Default.GetBytes(string.Join(",", modules.ToArray())))));
            sb.Append("</TABLE>");

            sb.AppendLine("<H2>Trace</H2>");
            sb.Append("<TABLE>");
            sb.Append("<TR><TH>Collection name</TH><TH>Objects count</TH><TH>Duration to aquire lock</TH></TR>");

            // Each block takes one lock and releases it before the next, so the report never holds
            // two collection locks together.
            st = DateTime.Now;
            Lock(m_2xx_Retransmits, "25BF1ECF-6352-4EDA-BA27-4FA6AC616E3C", "ZalriRex.SipServer.UACore.m_2xx_Retransmits");
            try
            {
                // The difference from st covers only the lock acquisition.
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_2xx_Retransmits.Count;
            }
            finally
            {
                Unlock(m_2xx_Retransmits, "25BF1ECF-6352-4EDA-BA27-4FA6AC616E3C");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "2xx retransmits", count, diag);

            st = DateTime.Now;
            Lock(m_Acks, "A847DF2A-C3F1-499B-B1E3-AC45F3E0028B", "ZalriRex.SipServer.UACore.m_Acks");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_Acks.Count;
            }
            finally
            {
                Unlock(m_Acks, "A847DF2A-C3F1-499B-B1E3-AC45F3E0028B");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Acks", count, diag);

            st = DateTime.Now;
            Lock(m_Calls, "72216438-A5EC-4780-9D01-69EBFA3799D8", "ZalriRex.SipServer.UACore.m_Calls");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_Calls.Count;
            }
            finally
            {
                Unlock(m_Calls, "72216438-A5EC-4780-9D01-69EBFA3799D8");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Calls", count, diag);

            st = DateTime.Now;
            // Conversations need only the read side to be counted.
            LockRead(m_ConversationsSyncObject, "C86970C9-3420-4C36-8194-3606A5290DA2", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_Conversations.Count;
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "C86970C9-3420-4C36-8194-3606A5290DA2");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Conversations", count, diag);

            st = DateTime.Now;
            Lock(m_Dialogs, "76F8B133-133B-487D-A440-FEDA0F5B67DB", "ZalriRex.SipServer.UACore.m_Dialogs");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_Dialogs.Count;
            }
            finally
            {
                Unlock(m_Dialogs, "76F8B133-133B-487D-A440-FEDA0F5B67DB");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Dialogs", count, diag);

            st = DateTime.Now;
            Lock(m_SubscribeDialogs, "4CABB38F-7DD3-44D5-9428-0553919B0644", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_SubscribeDialogs.Count;
            }
            finally
            {
                Unlock(m_SubscribeDialogs, "4CABB38F-7DD3-44D5-9428-0553919B0644");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Subscribe dialogs", count, diag);

            st = DateTime.Now;
            Lock(m_Transfers, "4F0F923A-E4F1-480B-8A5A-10B42062F6D9", "ZalriRex.SipServer.UACore.m_Transfers");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_Transfers.Count;
            }
            finally
            {
                Unlock(m_Transfers, "4F0F923A-E4F1-480B-8A5A-10B42062F6D9");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Transfers", count, diag);

            st = DateTime.Now;
            Lock(m_MutingTransfers, "EC7D44E4-BBAF-47FF-9E68-2AA18B9862C3", "ZalriRex.SipServer.UACore.m_MutingTransfers");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_MutingTransfers.Count;
            }
            finally
            {
                Unlock(m_MutingTransfers, "EC7D44E4-BBAF-47FF-9E68-2AA18B9862C3");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Muting transfers", count, diag);

            st = DateTime.Now;
            Lock(m_NonMagicServerTransactions, "E714685D-C80C-4521-BF82-91DFC9C1044A", "ZalriRex.SipServer.UACore.m_NonMagicServerTransactions");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_NonMagicServerTransactions.Count;
            }
            finally
            {
                Unlock(m_NonMagicServerTransactions, "E714685D-C80C-4521-BF82-91DFC9C1044A");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Non magic server transactions", count, diag);

            st = DateTime.Now;
            Lock(m_ClientTransactions, "CE540EA3-0996-4417-AB7D-241112DF1BEF", "ZalriRex.SipServer.UACore.m_ClientTransactions");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_ClientTransactions.Count;
            }
            finally
            {
                Unlock(m_ClientTransactions, "CE540EA3-0996-4417-AB7D-241112DF1BEF");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Client transactions", count, diag);

            st = DateTime.Now;
            Lock(m_ServerTransactions, "1BA490D9-D961-4AA2-AD50-777CF54B6CDC", "ZalriRex.SipServer.UACore.m_ServerTransactions");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_ServerTransactions.Count;
            }
            finally
            {
                Unlock(m_ServerTransactions, "1BA490D9-D961-4AA2-AD50-777CF54B6CDC");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Server transactions", count, diag);

            st = DateTime.Now;
            Lock(m_ExpiringTransactions, "D63ADC71-2310-41F0-823A-DAF7EB8E9F4A", "ZalriRex.SipServer.UACore.m_ExpiringTransactions");
            try
            {
                diag = DateTime.Now.Subtract(st).TotalMilliseconds;
                count = m_ExpiringTransactions.Count;
            }
            finally
            {
                Unlock(m_ExpiringTransactions, "D63ADC71-2310-41F0-823A-DAF7EB8E9F4A");
            }
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", "Expiring transactions", count, diag);
            sb.Append("</TABLE>");

            sb.AppendFormat("<p>Total diagnostic duration: {0}ms</p>", DateTime.Now.Subtract(startTime).TotalMilliseconds);

            return sb.ToString();
        }
        /// <summary>
        /// Runs CheckStillAlive on every dialog while holding m_Dialogs for the whole pass; the
        /// cleaner instead checks one dialog per tick outside the lock.
        /// </summary>
        public void VerifyDialogsValidity()
        {
            Monitoring.Log("Starting dialog verification procedure...", "UACore", MonitoringLevel.Info);
            Lock(m_Dialogs, "7F7C10E5-4EE6-4AA2-8D72-32451E080C38", "ZalriRex.SipServer.UACore.m_Dialogs");
            try
            {
                for (int i = 0; i < m_Dialogs.Count; i++)
                {
                    m_Dialogs.Values[i].CheckStillAlive();
                }
            }
            finally
            {
                Unlock(m_Dialogs, "7F7C10E5-4EE6-4AA2-8D72-32451E080C38");
            }
            Monitoring.Log("Dialog verification procedure completed.", "UACore", MonitoringLevel.Info);
        }

        /// <summary>
        /// Cleaner loop. After a 10 second start delay it ticks every 50 ms until its owner stops
        /// it. Every 20th tick, about once a second, it prunes old ACKs, answers expired INVITEs
        /// with 487 and renews registration when due; every tick it probes at most one idle dialog,
        /// checks mono-party conversations when configured and lets Devices clean up. Exceptions
        /// are swallowed so the loop keeps running.
        /// </summary>
        private void MakeClean(ControlledThread owner)
        {
            Int32 dlgIdx = 0;
            SipDialog toTest = null;
            DateTime now = DateTime.Now;

            Int32 lastForPeriodic = 0;
            owner.Wait(10000);
            // Each pass starts with a 50 ms wait; a false result from Wait ends the loop.
            while (owner.Wait(50))
            {
                try
                {
                    lastForPeriodic++;

                    // 20 ticks of 50 ms run this block about once per second. now is refreshed
                    // only here, so the dialog check below compares against a time up to a second
                    // old.
                    if (lastForPeriodic == 20)
                    {
                        lastForPeriodic = 0;

                        now = DateTime.Now;
                        Lock(m_Acks, "3EAE1323-7BC6-4A49-8B38-8E00A51F049D", "ZalriRex.SipServer.UACore.m_Acks");
                        try
                        {
                            // Positional removal on the sorted list plus i-- keeps the loop on the
                            // item that moved into slot i.
                            for (int i = 0; i < m_Acks.Count; i++)
                            {
                                SipRequest ackreq = m_Acks.Values[i];
                                if (ackreq != null)
                                {
                                    DateTime created = ackreq.CreatedAt;

                                    // Entries are aged by the ACK's creation time; after 120
                                    // seconds the entry is dropped.
                                    if (now.Subtract(created).TotalSeconds > 120)
                                    {
                                        m_Acks.RemoveAt(i);
                                        i--;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            Unlock(m_Acks, "3EAE1323-7BC6-4A49-8B38-8E00A51F049D");
                        }

                        Lock(m_ExpiringTransactions, "F317A3A9-7828-4ED9-824F-17C9A10168B4", "ZalriRex.SipServer.UACore.m_ExpiringTransactions");
                        try
                        {
                            for (int i = 0; i < m_ExpiringTransactions.Count; i++)
                            {
                                // An expired INVITE is taken out of the list and the lock released
                                // before answering, so the 487 is never processed under
                                // m_ExpiringTransactions. The lock is then retaken and i stepped
                                // back, and the scan continues from the same index.
                                if (m_ExpiringTransactions[i].InitialRequest.Expired)
                                {
                                    SipServerInviteTransaction tr = m_ExpiringTransactions[i];
                                    m_ExpiringTransactions.RemoveAt(i);
                                    Unlock(m_ExpiringTransactions, "F317A3A9-7828-4ED9-824F-17C9A10168B4");
                                    try
                                    {
                                        // Only an INVITE that is still unanswered gets the 487;
                                        // errors while processing it are ignored.
                                        if (!tr.IsCompleted)
                                        {
                                            tr.Process(new SipResponse(tr.InitialRequest, new SipResponse.ResponseStatus(487, "Request terminated")));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    Lock(m_ExpiringTransactions, "F317A3A9-7828-4ED9-824F-17C9A10168B4", "ZalriRex.SipServer.UACore.m_ExpiringTransactions");
                                    i--;
                                }
                            }
                        }
                        finally
                        {
                            Unlock(m_ExpiringTransactions, "F317A3A9-7828-4ED9-824F-17C9A10168B4");
                        }

                        // CheckRegistration and the REGISTER completion both push
                        // m_AskRegistration forward, so this fires once per registration cycle.
                        if (m_AskRegistration < now)
                        {
                            CheckRegistration();
                        }
                    }
                    // One dialog per tick, round-robin by index. A dialog idle longer than
                    // ValidDialogCheck seconds gets LastActivity reset to now, so it is not picked
                    // again at once, and is probed after the lock is released. Example: with
                    // ValidDialogCheck 30 and 100 dialogs, each is looked at every 5 seconds and
                    // probed at most every 30.
                    if (m_Settings.ValidDialogCheck > 0)
                    {
                        toTest = null;
                        Lock(m_Dialogs, "A2339B80-9D81-4B57-A955-F9C49A22EF04", "ZalriRex.SipServer.UACore.m_Dialogs");
                        try
                        {
                            // dlgIdx wraps to 0 when dialogs were removed or the end was passed.
                            if (dlgIdx >= m_Dialogs.Count)
                            {
                                dlgIdx = 0;
                            }
                            if (m_Dialogs.Count > 0)
                            {
                                toTest = m_Dialogs.Values[dlgIdx];
                                if (now.Subtract(toTest.LastActivity).TotalSeconds > m_Settings.ValidDialogCheck)
                                {
                                    toTest.LastActivity = now;
                                }
                                else
                                {
                                    toTest = null;
                                }
                            }
                        }
                        finally
                        {
                            // The index advances in finally, even when the dialog was not idle or
                            // the list was empty.
                            dlgIdx++;

                            Unlock(m_Dialogs, "A2339B80-9D81-4B57-A955-F9C49A22EF04");
                        }

                        if (toTest != null)
                        {
                            toTest.CheckStillAlive();
                        }
                    }

                    // Mono-party checks run over a snapshot, so VerifyMonoParty can change
                    // conversations without the read lock held; their failures do not stop the
                    // device cleanup below.
                    try
                    {
                        if (m_Settings.MaxMonoPartyDuration > 0)
                        {
                            List<SipConversation> convs = null;

                            LockRead(m_ConversationsSyncObject, "16380172-AA3A-45F7-902D-8AB8E29513A9", "ZalriRex.SipServer.UACore.m_Conversations");
                            try
                            {
                                convs = new List<SipConversation>(m_Conversations);
                            }
                            finally
                            {
                                UnlockRead(m_ConversationsSyncObject, "16380172-AA3A-45F7-902D-8AB8E29513A9");
                            }

                            for (int i = 0; i < convs.Count; i++)
                            {
                                convs[i].VerifyMonoParty();
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Devices is called on every 50 ms tick with the configured intervals and does
                    // its own interval bookkeeping.
                    m_Devices.MakeClean(m_Settings.DevicesCleanUpInterval, m_Settings.DevicesUnusedTime);
                    m_Devices.ResetDynamicCosts(m_Settings.DynamicCostResetInterval);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stops the four transaction queues, then the cleaner with the given timeout; the shared
        /// static timer thread keeps running.
        /// </summary>
        public void Stop(int timeout)
        {
            m_ServerInviteTransactionHandler.Stop();
            m_ClientInviteTransactionHandler.Stop();
            m_ServerNonInviteTransactionHandler.Stop();
            m_ClientNonInviteTransactionHandler.Stop();
            m_Cleaner.Stop(timeout);
        }
        /// <summary>
        /// Finds the client transaction a response belongs to by top Via branch plus CSeq method,
        /// the same shape as m_Id. Any exception, such as a response without a Via, yields null.
        /// </summary>
        public SipClientTransaction GetMatchingTransaction(SipResponse response)
        {
            try
            {
                Lock(m_ClientTransactions, "11457589-CD02-4D6A-B11E-D66D19526827", "ZalriRex.SipServer.UACore.m_ClientTransactions");
                try
                {
                    SipClientTransaction retval;
                    // Example: branch z9hG4bKa1 with CSeq 3 INVITE is looked up as
                    // z9hG4bKa1INVITE, full branch included.
                    m_ClientTransactions.TryGetValue(response.SipHeaders.Via[0].Parameters.Branch + response.SipHeaders.CSeq.Verb, out retval);
                    return retval;
                }
                finally
                {
                    Unlock(m_ClientTransactions, "11457589-CD02-4D6A-B11E-D66D19526827");
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Finds the server transaction for a request; callers must hold the m_ServerTransactions
        /// lock, as this method takes none. A top Via branch longer than 7 characters starting with
        /// z9hG4bK is looked up by key; other requests fall back to Match over the non-prefixed
        /// list. Any exception yields null.
        /// </summary>
        public SipServerTransaction GetMatchingTransaction(SipRequest request)
        {
            try
            {
                if (request.SipHeaders.Via[0].Parameters.Branch != null && request.SipHeaders.Via[0].Parameters.Branch.Length > 7 && request.SipHeaders.Via[0].Parameters.Branch[0] == 'z' && request.SipHeaders.Via[0].Parameters.Branch[1] == '9' && request.SipHeaders.Via[0].Parameters.Branch[2] == 'h' && request.SipHeaders.Via[0].Parameters.Branch[3] == 'G' && request.SipHeaders.Via[0].Parameters.Branch[4] == '4' && request.SipHeaders.Via[0].Parameters.Branch[5] == 'b' && request.SipHeaders.Via[0].Parameters.Branch[6] == 'K')
                {
                    SipServerTransaction retval;
                    // The key is the branch after the 7-character prefix, then the sent-by, then
                    // the method, with ACK looked up as INVITE so it lands on its INVITE
                    // transaction. Example: branch z9hG4bK77ab and method ACK give 77ab, the
                    // sent-by text, then INVITE.
                    m_ServerTransactions.TryGetValue(request.SipHeaders.Via[0].Parameters.Branch.Substring(7) + request.SipHeaders.Via[0].SentBy + (request.RequestLine.Method == SipRequest.Method.ACK ? SipRequest.Method.INVITE : request.RequestLine.Method), out retval);
                    return retval;
                }
                else
                {
                    // Linear scan; its cost grows with the number of non-prefixed transactions.
                    for (int i = 0; i < m_NonMagicServerTransactions.Count; i++)
                    {
                        if (m_NonMagicServerTransactions[i].Match(request))
                        {
                            return m_NonMagicServerTransactions[i];
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Finds the INVITE server transaction a CANCEL targets using MatchCancel. It takes no lock
        /// itself; the CANCEL handler holds m_ServerTransactions around the call.
        /// </summary>
        public SipServerTransaction GetServerTransactionMatchingCancelRequest(SipRequest cancelrequest)
        {
            try
            {
                if (cancelrequest.SipHeaders.Via[0].Parameters.Branch != null && cancelrequest.SipHeaders.Via[0].Parameters.Branch.Length > 7 && cancelrequest.SipHeaders.Via[0].Parameters.Branch[0] == 'z' && cancelrequest.SipHeaders.Via[0].Parameters.Branch[1] == '9' && cancelrequest.SipHeaders.Via[0].Parameters.Branch[2] == 'h' && cancelrequest.SipHeaders.Via[0].Parameters.Branch[3] == 'G' && cancelrequest.SipHeaders.Via[0].Parameters.Branch[4] == '4' && cancelrequest.SipHeaders.Via[0].Parameters.Branch[5] == 'b' && cancelrequest.SipHeaders.Via[0].Parameters.Branch[6] == 'K')
                {
                    // The keyed lookup cannot be used because the key includes the method and a
                    // CANCEL's method differs from its INVITE's, so all keyed transactions are
                    // scanned.
                    IList<SipServerTransaction> tlist = m_ServerTransactions.Values;
                    for (int i = 0; i < tlist.Count; i++)
                    {
                        if (tlist[i].MatchCancel(cancelrequest))
                        {
                            return tlist[i];
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < m_NonMagicServerTransactions.Count; i++)
                    {
                        if (m_NonMagicServerTransactions[i].MatchCancel(cancelrequest))
                        {
                            return m_NonMagicServerTransactions[i];
                        }
                    }
                }

            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Finds the client transaction a locally sent CANCEL refers to, scanning all client
        /// transactions under their lock.
        /// </summary>
        public SipClientTransaction GetClientTransactionMatchingCancelRequest(SipRequest cancelrequest)
        {
            Lock(m_ClientTransactions, "D064CAE7-9680-49AF-A191-B4AB0ABD209A", "ZalriRex.SipServer.UACore.m_ClientTransactions");
            try
            {
                IList<SipClientTransaction> tlist = m_ClientTransactions.Values;
                for (int i = 0; i < tlist.Count; i++)
                {
                    if (tlist[i].MatchCancel(cancelrequest))
                    {
                        return tlist[i];
                    }
                }
            }
            finally
            {
                Unlock(m_ClientTransactions, "D064CAE7-9680-49AF-A191-B4AB0ABD209A");
            }
            return null;
        }
        /// <summary>
        /// Reverse lookup: finds the client CANCEL transaction that targets the given INVITE, so it
        /// can be aborted when the INVITE ends.
        /// </summary>
        public SipClientTransaction GetCancelTransactionMatchingInvite(SipRequest inviterequest)
        {
            Lock(m_ClientTransactions, "C8BC2E20-CEE1-4DA6-BBC8-C7A156276235", "ZalriRex.SipServer.UACore.m_ClientTransactions");
            try
            {
                IList<SipClientTransaction> tlist = m_ClientTransactions.Values;
                for (int i = 0; i < tlist.Count; i++)
                {
                    if (tlist[i].MatchInvite(inviterequest))
                    {
                        return tlist[i];
                    }
                }
            }
            finally
            {
                Unlock(m_ClientTransactions, "C8BC2E20-CEE1-4DA6-BBC8-C7A156276235");
            }

            return null;
        }
        /// <summary>
        /// Runs on the server non-invite queue when a transaction for an incoming non-INVITE
        /// request starts, and sends the final answer for each method.
        /// </summary>
        private void SipServerNonInviteTransactionStarted(object obj)
        {
            SipServerNonInviteTransaction trans = (SipServerNonInviteTransaction)obj;
            SipResponse response = null;

            switch (trans.InitialRequest.RequestLine.Method)
            {
                // BYE gets 200 when its dialog exists and 481 otherwise; the dialog itself is torn
                // down later in the completed handler.
                case SipRequest.Method.BYE:
                    if (GetDialog(trans.InitialRequest) == null)
                    {
                        response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(481, "Dialog does not exist"));
                        trans.Process(response);
                    }
                    else
                    {
                        response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
                        trans.Process(response);
                    }
                    break;
                // CANCEL: the target lookup needs the server-transaction lock because
                // GetServerTransactionMatchingCancelRequest takes none.
                case SipRequest.Method.CANCEL:
                    SipServerTransaction toCancel = null;
                    Lock(m_ServerTransactions, "6B01724D-EF00-4851-984D-97767E395606", "ZalriRex.SipServer.UACore.m_ServerTransactions");
                    try
                    {
                        toCancel = GetServerTransactionMatchingCancelRequest(trans.InitialRequest);
                    }
                    finally
                    {
                        Unlock(m_ServerTransactions, "6B01724D-EF00-4851-984D-97767E395606");
                    }
                    if (toCancel != null)
                    {
                        trans.Process(new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(200, "OK")));
                        // The CANCEL gets its 200 before the cancelled INVITE gets 487; with no
                        // target the CANCEL gets 481.
                        toCancel.Process(new SipResponse(toCancel.InitialRequest, new SipResponse.ResponseStatus(487, "Request terminated")));
                    }
                    else
                    {
                        trans.Process(new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(481, "Transaction does not exist")));
                    }
                    break;
                // OPTIONS answers with the allowed methods, the event packages and the SDP MIME
                // type as accepted content.
                case SipRequest.Method.OPTIONS:
                    response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
                    if (!String.IsNullOrEmpty(UACore.SupportedEventPackages))
                    {
                        response.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
                    }
                    response.SipHeaders.Others.Add("Allow", "INVITE,ACK,CANCEL,OPTIONS,BYE,INFO,SUBSCRIBE,NOTIFY,MESSAGE");
                    response.SipHeaders.Others.Add("Accept", SessionDescription.MimeType);
                    response.SipHeaders.Others.Add("Accept-Encoding", "");
                    response.SipHeaders.Others.Add("Accept-Language", "en");
                    response.SipHeaders.Others.Add("Supported", "");
                    trans.Process(response);
                    break;
                // The registrar builds the REGISTER answer; this handler only sends it.
                case SipRequest.Method.REGISTER:
                    response = m_Registrar.ProcessRegistrationRequest(trans.InitialRequest);
                    trans.Process(response);
                    break;
                // INVITE and ACK never start a non-INVITE server transaction in ProcessReceive;
                // these cases are only logged.
                case SipRequest.Method.NONE:
                case SipRequest.Method.INVITE:
                case SipRequest.Method.ACK:
                    Monitoring.Log("Invalid initial request method while processing NonInviteServerTransactionStarted!", MonitoringLevel.Warning);
                    break;
                // INFO: 481 without a dialog; otherwise 200 right away, then a DTMF body is handed
                // to the call on that dialog and any error from it is ignored.
                case SipRequest.Method.INFO:

                    SipDialog dlgInfoServer = GetDialog(trans.InitialRequest);
                    if (dlgInfoServer == null)
                    {
                        response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(481, "Dialog does not exist"));
                        trans.Process(response);
                        break;
                    }

                    response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
                    trans.Process(response);

                    // Only DTMF content is forwarded; the 200 has already gone out either way.
                    if (trans.InitialRequest.SipHeaders.ContentType.IsDtmf)
                    {
                        SipCall sc = null;

                        Lock(m_Calls, "EEDA8434-88BC-4707-BD36-34E42D62C1E4", "ZalriRex.SipServer.UACore.m_Calls");
                        try
                        {
                            // Finds the call by dialog reference under the m_Calls lock.
                            for (int i = 0; i < m_Calls.Count; i++)
                            {
                                if (m_Calls[i].Dialog == dlgInfoServer)
                                {
                                    sc = m_Calls[i];
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            Unlock(m_Calls, "EEDA8434-88BC-4707-BD36-34E42D62C1E4");
                        }

                        if (sc != null)
                        {
                            try
                            {
                                sc.ProcessDtmf(trans.InitialRequest.Body);
                            }
                            catch
                            {
                            }
                            break;
                        }
                    }
                    break;
                // MESSAGE is always answered 200 first. The call is found through the dialog, or
                // by Call-ID when no dialog matches; a plain-text body is parsed as conversation
                // properties and applied as a data change, and the call's MonitorId is refreshed
                // from x-cr-mon. Other content types and missing call or conversation are only
                // logged.
                case SipRequest.Method.MESSAGE:
                    response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
                    trans.Process(response);

                    SipDialog dlgMsgServer = GetDialog(trans.InitialRequest);

                    if (dlgMsgServer != null)
                    {
                        SipCall sc = GetSipCall(dlgMsgServer);

                        if (sc != null)
                        {
                            SipConversation conv = sc.Conversation;

                            if (conv != null)
                            {
                                if (trans.InitialRequest.SipHeaders.ContentType.IsPlainText)
                                {
                                    byte[] content = trans.InitialRequest.Body;
                                    // The body is decoded with the process default encoding before
                                    // the property string is parsed.
                                    string strProperties = System.Text.Encoding.Default.GetString(content);
                                    conv.TriggerConversationDataChanged(ConversationProperties.PreprocessPropertyString(strProperties));
                                    sc.MonitorId = conv.Properties["x-cr-mon"];
                                }
                                else
                                {
                                    Monitoring.Log("Message with unknown content type", MonitoringLevel.Warning);
                                }
                            }
                            else
                            {
                                Monitoring.Log("Conversation is null while processing Message", MonitoringLevel.Warning);
                            }
                        }
                        else
                        {
                            Monitoring.Log("SipCall is null while processing Message", MonitoringLevel.Warning);
                        }
                    }
                    else
                    {
                        // Out-of-dialog MESSAGE: the Call-ID is compared with each call's ID.
                        SipCall sc = GetSipCall(trans.InitialRequest.SipHeaders.CallID.Value);
                        if (sc != null)
                        {
                            SipConversation conv = sc.Conversation;

                            if (conv != null)
                            {
                                if (trans.InitialRequest.SipHeaders.ContentType.IsPlainText)
                                {
                                    byte[] content = trans.InitialRequest.Body;
                                    string strProperties = System.Text.Encoding.Default.GetString(content);
                                    conv.TriggerConversationDataChanged(ConversationProperties.PreprocessPropertyString(strProperties));
                                    sc.MonitorId = conv.Properties["x-cr-mon"];
                                }
                                else
                                {
                                    Monitoring.Log("Message with unknown content type (no dialog)", MonitoringLevel.Warning);
                                }
                            }
                            else
                            {
                                Monitoring.Log("Conversation is null while processing Message (no dialog)", MonitoringLevel.Warning);
                            }
                        }
                        else
                        {
                            Monitoring.Log("SipCall is null while processing Message (no dialog)", MonitoringLevel.Warning);
                        }
                    }
                    break;
                // NOTIFY for an unsupported package gets 489 with Allow-Events. A known subscribe
                // dialog processes it and gets 200; with none, CreateSubscribeDialog tries to
                // match a pending SUBSCRIBE, answering 200 on success and 481 otherwise.
                case SipRequest.Method.NOTIFY:
                    if (!SupportsEventPackage(trans.InitialRequest.SipHeaders.Event.ParamterLessValue))
                    {
                        response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(489, "Bad Event"));
                        if (!String.IsNullOrEmpty(UACore.SupportedEventPackages))
                        {
                            response.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
                        }
                        trans.Process(response);
                    }
                    else
                    {
                        SipSubscribeDialog dlgSubNotify = GetSubscribeDialog(trans.InitialRequest);

                        if (dlgSubNotify == null)
                        {
                            dlgSubNotify = CreateSubscribeDialog(trans.InitialRequest);
                            if (dlgSubNotify == null)
                            {
                                response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(481, "Subscription does not exist"));
                                trans.Process(response);
                            }
                            else
                            {
                                response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
                                trans.Process(response);
                            }
                        }
                        else
                        {
                            dlgSubNotify.ProcessNotification(trans.InitialRequest);
                            response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
                            trans.Process(response);
                        }
                    }
                    break;
                // SUBSCRIBE is accepted only for supported packages; others get 489 with
                // Allow-Events.
                case SipRequest.Method.SUBSCRIBE:
                    if (SupportsEventPackage(trans.InitialRequest.SipHeaders.Event.ParamterLessValue))
                    {
                        // 423 only when Expires is positive, under 3600 and under
                        // MinSubscribeExpiration; Expires 0 and values of 3600 or more pass.
                        // Example: minimum 600 and Expires 300 give 423 with Min-Expires 600;
                        // Expires 900 is accepted.
                        if (trans.InitialRequest.SipHeaders.Expires > 0 && trans.InitialRequest.SipHeaders.Expires < 3600 && trans.InitialRequest.SipHeaders.Expires < m_Settings.MinSubscribeExpiration)
                        {
                            response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(423, "Interval too small"));
                            response.SipHeaders.Others.Add("Min-Expires", m_Settings.MinSubscribeExpiration.ToString());
                            trans.Process(response);
                        }
                        else
                        {
                            // The default controller decides: acceptance gives 200, refusal 500;
                            // both carry Allow-Events and Expires.
                            if (m_ControllerMaster.GetController(null).EvtSubscriptionRequested(trans.InitialRequest.RequestLine.URI.ToString(), trans.InitialRequest.SipHeaders.From.Uri.ToString(), trans.InitialRequest.SipHeaders.Event.ToString()))
                            {
                                response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
                            }
                            else
                            {
                                response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(500, "Controller rejected"));
                            }

                            if (!String.IsNullOrEmpty(UACore.SupportedEventPackages))
                            {
                                response.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
                            }

                            // A negative Expires is replaced by DefaultSubscribeExpiration in the
                            // answer; otherwise the requested value is echoed.
                            if (trans.InitialRequest.SipHeaders.Expires < 0)
                            {
                                response.SipHeaders.Expires = m_Settings.DefaultSubscribeExpiration;
                            }
                            else
                            {
                                response.SipHeaders.Expires = trans.InitialRequest.SipHeaders.Expires;
                            }

                            trans.Process(response);
                        }
                    }
                    else
                    {
                        response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(489, "Bad Event"));

                        if (!String.IsNullOrEmpty(UACore.SupportedEventPackages))
                        {
                            response.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
                        }
                        trans.Process(response);
                    }
                    break;
                // REFER without a Refer-To value gets 400. Otherwise the outcome sets success,
                // which maps to 202 or 500 at the end.
                case SipRequest.Method.REFER:
                    if (trans.InitialRequest.SipHeaders.ReferTo == null || string.IsNullOrEmpty(trans.InitialRequest.SipHeaders.ReferTo.Value))
                    {
                        response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(400, "Bad request"));
                        trans.Process(response);
                        break;
                    }
                    SipDialog referDlgServer = GetDialog(trans.InitialRequest);
                    bool success = false;
                    // IdentityHeader parses Refer-To; a null Uri means the value is not a SIP URI
                    // and it is treated as popup data.
                    IdentityHeader identity = new IdentityHeader(trans.InitialRequest.SipHeaders.ReferTo.Value);
                    if (referDlgServer == null)
                    {
                        if (identity.Uri == null)
                        {
                            // Outside a dialog the controller handles it, using the sender's first
                            // Contact as the requesting device: a popup for non-URI data, a new
                            // call for a URI.
                            success = m_ControllerMaster.GetController(null).EvtPopupRequested(trans.InitialRequest.SipHeaders.Contact[0].Uri.ToString(), trans.InitialRequest.SipHeaders.ReferTo.Value);
                        }
                        else
                        {
                            success = m_ControllerMaster.GetController(null).EvtMakeCallRequested(trans.InitialRequest.SipHeaders.Contact[0].Uri.ToString(), new Destination(identity.Uri.ToString(), String.Empty));
                        }
                    }
                    else
                    {
                        SipCall sc = GetSipCall(referDlgServer);

                        if (sc != null)
                        {
                            SipConversation conv = sc.Conversation;

                            if (conv != null)
                            {
                                if (identity.Uri == null)
                                {
                                    success = conv.EvtPopupRequested(sc, trans.InitialRequest.SipHeaders.ReferTo.Value);
                                }
                                else
                                {
                                    // A missing or unreadable Replaces header leaves replaces null
                                    // and selects a blind transfer.
                                    IHttpHeader replaces = null;
                                    try
                                    {
#pragma warning disable 612
                                        replaces = identity.Uri.Headers[ReplacesHeader.HeaderName];
#pragma warning restore 612
                                    }
                                    catch
                                    {
                                    }

                                    // Attended transfer: the URL-decoded Replaces value gives a
                                    // dialog key; the call on that dialog is found, and the other
                                    // call of its conversation is moved into the REFER sender's
                                    // conversation, reported as transferring, then transferred to
                                    // the sender's party. success stays true when later steps only
                                    // log, except when no related call exists.
                                    if (replaces != null)
                                    {
                                        success = true;
                                        ReplacesHeader rh = new ReplacesHeader(System.Web.HttpUtility.UrlDecode(replaces.Value));
                                        SipDialog dlgToReplace = GetDialog(rh.DialogKey);

                                        if (dlgToReplace != null)
                                        {
                                            SipCall scToReplace = GetSipCall(dlgToReplace);

                                            if (scToReplace != null)
                                            {
                                                SipCall scToMove = scToReplace.Conversation.GetRelatedSipCall(scToReplace);

                                                if (scToMove != null)
                                                {
                                                    SipParty partyToMove = scToMove.Conversation.SipParties[scToMove];

                                                    if (partyToMove != null)
                                                    {
                                                        ICtiConversation convOld = partyToMove.Conversation;
                                                        ICtiParty partyOld = partyToMove;
                                                        // ChangeConversation returns the party as it stands
                                                        // in the new conversation; the old party and
                                                        // conversation are kept for the transferring event.
                                                        partyToMove = partyToMove.ChangeConversation(sc.Conversation, false) as SipParty;
                                                        SipConversation.HandleEvtTransferring(convOld.Controller, convOld, new ICtiParty[] { partyOld }, partyToMove.Conversation, new ICtiParty[] { partyToMove });

                                                        ConversationResult result = partyToMove.Conversation.Transfer((partyToMove.Conversation as SipConversation).SipParties[sc]);
                                                        if(!result.IsSuccess)
                                                        {
                                                            Monitoring.Log("Attended transfer failed: " + result.Description, "UACore");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Monitoring.Log("Party to be moved is null!", "UACore");
                                                    }
                                                }
                                                else
                                                {
                                                    success = false;
                                                    Monitoring.Log("SipCall to move is null!", "UACore");
                                                }
                                            }
                                            else
                                            {
                                                Monitoring.Log("Call to replace is null!", "UACore");
                                            }
                                        }
                                        else
                                        {
                                            Monitoring.Log("Dialog to be replaced could not be found!", MonitoringLevel.Warning);
                                        }
                                    }
                                    else
                                    {
                                        // Blind transfer to the user part of the referred URI.
                                        success = conv.EvtTransferRequested(sc, identity.Uri.User);
                                    }
                                }
                            }
                            else
                            {
                                Monitoring.Log("Conversation is null while processing Refer", MonitoringLevel.Warning);
                            }
                        }
                        else
                        {
                            Monitoring.Log("SipCall is null while processing Refer", MonitoringLevel.Warning);
                        }
                    }

                    if (success)
                    {
                        trans.Process(response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(202, "Accepted")));
                    }
                    else
                    {
                        trans.Process(response = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(500, "Controller rejected")));
                    }
                    break;
            }
        }
        /// <summary>
        /// Runs on the server invite queue when an incoming INVITE transaction starts.
        /// </summary>
        private void SipServerInviteTransactionStarted(object obj)
        {
            SipServerInviteTransaction trans = (SipServerInviteTransaction)obj;

            switch (trans.InitialRequest.RequestLine.Method)
            {
                case SipRequest.Method.INVITE:
                    // An INVITE with an Expires value is tracked so the cleaner can answer 487
                    // once it expires.
                    if (trans.InitialRequest.SipHeaders.Expires >= 0)
                    {
                        Lock(m_ExpiringTransactions, "21BCED61-A25B-4AB3-93A6-6863EC2D1AE9", "ZalriRex.SipServer.UACore.m_ExpiringTransactions");
                        try
                        {
                            m_ExpiringTransactions.Add(trans);
                        }
                        finally
                        {
                            Unlock(m_ExpiringTransactions, "21BCED61-A25B-4AB3-93A6-6863EC2D1AE9");
                        }
                    }
                    // Re-INVITE inside an existing dialog, checked and applied under the dialog's
                    // own lock.
                    SipDialog dlg = GetDialog(trans.InitialRequest);
                    if (dlg != null)
                    {
                        Lock(dlg, "D6E07815-375E-4A85-BC18-5765EA10A805", "ZalriRex.SipServer.UACore.dlg");
                        try
                        {
                            // A negative RemoteSeq means none recorded yet and adopts this CSeq; a
                            // CSeq lower than the recorded one is refused with 500. Example:
                            // recorded 5, new INVITE with CSeq 4 gets 500, CSeq 6 proceeds.
                            if (dlg.RemoteSeq < 0)
                            {
                                dlg.RemoteSeq = trans.InitialRequest.SipHeaders.CSeq.Sequence;
                            }
                            else if (dlg.RemoteSeq > trans.InitialRequest.SipHeaders.CSeq.Sequence)
                            {
                                SipResponse oop = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(500, "Rejected due to CSeq value"));
                                trans.Process(oop);
                                break;
                            }

                            // Linking the request to the dialog lets later stages reach the dialog
                            // from the request.
                            trans.InitialRequest.Dialog = dlg;
                            // Only one transaction may own the dialog: a pending server INVITE
                            // gives 500 with Retry-After 10, any other pending transaction gives
                            // 491. break leaves the switch and finally still releases the dialog
                            // lock.
                            if (dlg.CurrentTransaction == null)
                            {
                                dlg.CurrentTransaction = trans;
                            }
                            else
                            {
                                if (dlg.CurrentTransaction.GetType() == typeof(SipServerInviteTransaction))
                                {
                                    SipResponse busyr = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(500, "Server internal error (already handling an invite transaction)"));
                                    busyr.SipHeaders.Others.Add("Retry-After", "10");
                                    trans.Process(busyr);
                                    break;
                                }
                                else
                                {
                                    trans.Process(new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(491, "Request pending")));
                                    break;
                                }
                            }

                            SipCall c = GetSipCall(dlg);

                            if (c != null)
                            {
                                string allow = null;

                                // The caller's Allow header updates what the device is known to
                                // support; a missing header throws and is ignored.
                                try
                                {
                                    allow = trans.InitialRequest.SipHeaders.Others["allow"].Value;
                                    c.Device.Allow = allow;
                                }
                                catch
                                {
                                }
                                // Recorded as the call's last INVITE; the 500 for unexpected
                                // states below answers this stored request.
                                c.LastInvite = trans.InitialRequest;
                                try
                                {
                                    // A body that fails to parse is logged and leaves the previous
                                    // RemoteSdp in place.
                                    c.RemoteSdp = new SessionDescription(trans.InitialRequest.Body);
                                }
                                catch (Exception e)
                                {
                                    Monitoring.Log(e, "TransactionStarted");
                                }

                                // For a connected call the offered voice direction decides:
                                // inactive or sendonly puts it on hold; sendrecv or no direction
                                // retrieves it if it is holding, otherwise it is a plain
                                // re-INVITE. A connecting call is black-holed and other states get
                                // 500.
                                if (c.State == PartyState.Connected)
                                {
                                    if (c.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.inactive ||
                                      c.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.sendonly)
                                    {
                                        c.Conversation.Hold(c, null, true);
                                    }
                                    else if (c.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.sendrecv ||
                                         c.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.notfound)
                                    {
                                        if (c.IsHoldingCalls)
                                        {
                                            c.Conversation.Retrieve(c.Conversation.SipParties[c]);
                                        }
                                        else
                                        {
                                            c.EvtReinvited();
                                        }
                                    }
                                    else
                                    {
                                        c.EvtReinvited();
                                    }
                                }
                                else if (c.State == PartyState.Connecting)
                                {
                                    c.BlackHole();
                                }
                                else
                                {
                                    Monitoring.Log(String.Format("Re-invite received while the party is {0}", c.State), MonitoringLevel.Warning);
                                    trans.Process(new SipResponse(c.LastInvite, new SipResponse.ResponseStatus(500)));
                                }
                            }
                            else
                            {
                                Monitoring.Log("Could not find a party related with dialog during re-invite", MonitoringLevel.Warning);
                            }
                        }
                        finally
                        {
                            Unlock(dlg, "D6E07815-375E-4A85-BC18-5765EA10A805");
                        }
                    }
                    else
                    {
                        // No dialog: an INVITE with a To tag refers to a dialog that does not
                        // exist and gets 481; otherwise a new SipCall is built from the request.
                        if (trans.InitialRequest.SipHeaders.To.Parameters.Tag != null)
                        {
                            SipResponse oop = new SipResponse(trans.InitialRequest, new SipResponse.ResponseStatus(481, "Dialog does not exist"));
                            trans.Process(oop);
                            // return ends the handler at once, skipping the new-call creation.
                            return;
                        }
                        new SipCall(trans.InitialRequest, this, String.Empty);
                    }
                    break;
                case SipRequest.Method.NONE:
                case SipRequest.Method.REGISTER:
                case SipRequest.Method.OPTIONS:
                case SipRequest.Method.ACK:
                case SipRequest.Method.BYE:
                case SipRequest.Method.CANCEL:
                    Monitoring.Log("Invalid initial request method while processing InviteServerTransactionStarted!", MonitoringLevel.Warning);
                    break;
            }
        }
        /// <summary>
        /// Runs on the client invite queue when an outgoing INVITE starts; a re-INVITE in a known
        /// dialog may become its current transaction and is recorded as the call's last INVITE.
        /// </summary>
        private void SipClientInviteTransactionStarted(object obj)
        {
            SipClientInviteTransaction trans = (SipClientInviteTransaction)obj;

            switch (trans.InitialRequest.RequestLine.Method)
            {
                case SipRequest.Method.INVITE:
                    SipDialog dlg = GetDialog(trans.InitialRequest);
                    if (dlg != null)
                    {
                        Lock(dlg, "5B7B3116-D781-468C-8F99-F182473D4AEB", "ZalriRex.SipServer.UACore.dlg");
                        try
                        {
                            // A transaction already pending on the dialog is left in place; only
                            // an idle dialog takes this one.
                            if (dlg.CurrentTransaction == null)
                            {
                                dlg.CurrentTransaction = trans;
                            }

                            SipCall c = GetSipCall(dlg);

                            if (c != null)
                            {
                                c.LastInvite = trans.InitialRequest;
                            }
                        }
                        finally
                        {
                            Unlock(dlg, "5B7B3116-D781-468C-8F99-F182473D4AEB");
                        }
                    }
                    break;
                case SipRequest.Method.NONE:
                case SipRequest.Method.REGISTER:
                case SipRequest.Method.OPTIONS:
                case SipRequest.Method.ACK:
                case SipRequest.Method.BYE:
                case SipRequest.Method.CANCEL:
                    Monitoring.Log("Invalid initial request method while processing InviteClientTransactionStarted!", MonitoringLevel.Warning);
                    break;
            }
        }
        private void SipClientNonInviteTransactionStarted(object obj)
        {
            SipClientNonInviteTransaction trans = (SipClientNonInviteTransaction)obj;
        }
        /// <summary>
        /// Runs after an incoming non-INVITE transaction has its final answer; the item is an
        /// object array of transaction and response, and the response may be null.
        /// </summary>
        private void SipServerNonInviteTransactionCompleted(object obj)
        {
            SipServerNonInviteTransaction trans = (SipServerNonInviteTransaction)((object[])obj)[0];
            SipResponse response = (SipResponse)((object[])obj)[1];

            switch (trans.InitialRequest.RequestLine.Method)
            {
                // After BYE the dialog is terminated whether or not the answer was 2xx; the
                // non-2xx case is additionally logged.
                case SipRequest.Method.BYE:
                    if (response != null && response.Is2xx)
                    {
                        SipDialog dlgInfo = GetDialog(trans.InitialRequest);
                        if (dlgInfo != null)
                        {
                            DialogTerminated(dlgInfo);
                        }
                        else
                        {
                            Monitoring.Log("Received Bye Transaction completed without dialog!", MonitoringLevel.Warning);
                        }
                    }
                    else
                    {
                        Monitoring.Log("Received Bye Transaction completed with a non 2xx response", MonitoringLevel.Warning);
                        SipDialog dlgInfo = GetDialog(trans.InitialRequest);
                        if (dlgInfo != null)
                        {
                            DialogTerminated(dlgInfo);
                        }
                    }
                    break;
                // A 2xx to SUBSCRIBE is tied to an existing subscribe dialog, or creates one when
                // request and answer match, and is then processed.
                case SipRequest.Method.SUBSCRIBE:
                    if (response != null && response.Is2xx)
                    {
                        SipSubscribeDialog dlgSub = GetSubscribeDialog(trans.InitialRequest, response);

                        if (dlgSub == null && SipSubscribeDialog.Match(trans.InitialRequest, response))
                        {
                            dlgSub = CreateSubscribeDialog(trans.InitialRequest, response);
                        }

                        if (dlgSub != null)
                        {
                            dlgSub.ProcessSubscription(trans.InitialRequest, response);
                        }
                    }
                    break;
                // A 2xx to a received REFER creates a subscribe dialog for the refer subscription.
                // With Replaces in the Refer-To URI, the subscription is marked successful,
                // notified and ended at once and the replaced dialog gets BYE; otherwise the
                // subscription is attached to the conversation's transfer entry for a later
                // outcome.
                case SipRequest.Method.REFER:
                    if (response != null && response.Is2xx)
                    {
                        SipSubscribeDialog dlgSub = null;

                        if (SipSubscribeDialog.Match(trans.InitialRequest, response))
                        {
                            dlgSub = CreateSubscribeDialog(trans.InitialRequest, response);
                        }

                        if (dlgSub != null)
                        {
                            dlgSub.ProcessSubscription(trans.InitialRequest, response);
                        }

                        SipDialog refDlg = GetDialog(trans.InitialRequest);

                        if (refDlg != null)
                        {
                            // Refer-To is parsed again here to read a possible Replaces header
                            // from its URI.
                            IdentityHeader identity = new IdentityHeader(trans.InitialRequest.SipHeaders.ReferTo.Value);
                            IHttpHeader replaces = null;

                            try
                            {
#pragma warning disable 612
                                replaces = identity.Uri.Headers[ReplacesHeader.HeaderName];
#pragma warning restore 612
                            }
                            catch
                            {
                            }
                            SipCall c = GetSipCall(refDlg);

                            if (c != null)
                            {
                                SipConversation conv = c.Conversation;

                                if (conv != null)
                                {
                                    if (identity.Uri != null)
                                    {
                                        Subscription sub = dlgSub.GetSubscription("refer");

                                        if (replaces != null)
                                        {
#pragma warning disable 612
                                            (sub.EventPackageHandler as ReferEventHandler).StateSuccessful = true;
#pragma warning restore 612
                                            sub.Notify();
                                            sub.Terminate();
                                            ReplacesHeader rh = new ReplacesHeader(System.Web.HttpUtility.UrlDecode(replaces.Value));
                                            SipDialog dlgToReplace = GetDialog(rh.DialogKey);
                                            if(dlgToReplace != null)
                                            {
                                                // The replaced dialog is ended from this side with
                                                // BYE.
                                                dlgToReplace.SendBye();
                                            }
                                        }
                                        else
                                        {
                                            AddTransferAssociation(conv.Id, sub);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Runs when an incoming INVITE transaction completes. A failure or missing answer
        /// disconnects the call created from that INVITE; success retransmits the 2xx until the ACK
        /// arrives, frees the dialog, marks the call connected and completes a pending ConnectTo.
        /// </summary>
        private void SipServerInviteTransactionCompleted(object obj)
        {
            SipServerInviteTransaction trans = (SipServerInviteTransaction)((object[])obj)[0];
            SipResponse response = (SipResponse)((object[])obj)[1];
            switch (trans.InitialRequest.RequestLine.Method)
            {
                case SipRequest.Method.INVITE:
                    if (response == null || response.IsFailure)
                    {
                        SipCall cx = null;

                        Lock(m_Calls, "D98FEF92-9AEF-4B22-9539-70AFC1137A6B", "ZalriRex.SipServer.UACore.m_Calls");
                        try
                        {
                            // Matches the call by identity of its initial request, so a failed
                            // re-INVITE never disconnects a call here.
                            for (int i = 0; i < m_Calls.Count; i++)
                            {
                                if (m_Calls[i].InitialRequest == trans.InitialRequest)
                                {
                                    cx = m_Calls[i];
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            Unlock(m_Calls, "D98FEF92-9AEF-4B22-9539-70AFC1137A6B");
                        }
                        if (cx != null)
                        {
                            cx.EvtDisconnected();
                        }
                    }
                    else
                    {
                        // Retransmission starts before the dialog lookup, so it runs even when no
                        // dialog is found.
                        StartRetry2xx(response);
                        SipDialog dlgL = GetDialog(trans.InitialRequest, response);

                        if (dlgL != null)
                        {
                            // Clearing the current transaction lets the dialog accept the next
                            // INVITE.
                            dlgL.CurrentTransaction = null;

                            SipCall c = GetSipCall(dlgL);

                            if (c != null)
                            {
                                c.EvtConnected();

                                // A call waiting to be joined to another is connected now and the
                                // link cleared.
                                if (c.WaitingConnectTo != null)
                                {
                                    c.WaitingConnectTo.ConnectTo(c);
                                    c.WaitingConnectTo = null;
                                }
                            }
                        }
                        else
                        {
                            Monitoring.Log("Could not find a dialog while processing ServerTransactionCompleted (with success)", MonitoringLevel.Warning);
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Runs when an outgoing INVITE completes or gives up. Provisional, failed or missing
        /// answers first try recovery: 401/407 resends an authenticated copy, 491 retries after a
        /// pause. Without recovery, the call whose initial INVITE this was is disconnected.
        /// Everything else, failed re-INVITEs included, goes through the dialog branch.
        /// </summary>
        private void SipClientInviteTransactionCompleted(object obj)
        {
            SipClientInviteTransaction trans = (SipClientInviteTransaction)((object[])obj)[0];
            SipResponse response = (SipResponse)((object[])obj)[1];
            SipDialog dlg = null;

            switch (trans.InitialRequest.RequestLine.Method)
            {
                case SipRequest.Method.INVITE:
                    if (response == null || response.IsFailure || response.Is1xx)
                    {

                        if (response != null)
                        {
                            // Only a still-valid transaction is retried, so an answer to a request
                            // already superseded cannot trigger a second resend.
                            if (response.StatusCode == 401 || response.StatusCode == 407)
                            {
                                if (trans.Valid)
                                {
                                    string authentication;
                                    string realm = String.Empty;
                                    string headerName = null;
                                    if (response.StatusCode == 401)
                                    {
                                        authentication = response.SipHeaders.WWWAuthenticate.Value;
                                        realm = response.SipHeaders.WWWAuthenticate.Realm;
                                        headerName = "Authorization";
                                    }
                                    else
                                    {
                                        authentication = response.SipHeaders.ProxyAuthenticate.Value;
                                        realm = response.SipHeaders.ProxyAuthenticate.Realm;
                                        headerName = "Proxy-Authorization";
                                    }

                                    // The copy must first replace the call's stored request; if no
                                    // call accepts it, SubstituteInitialRequest returns false and
                                    // nothing is resent.
                                    SipRequest request = SipRequest.FromOther(trans.InitialRequest);
                                    if (SubstituteInitialRequest(trans.InitialRequest, request))
                                    {
                                        // On success the old transaction is marked invalid and the
                                        // copy, with a raised CSeq and credentials, goes through
                                        // ProcessSend; break skips the disconnect below.
                                        if (HandleAuthentication(request, authentication, realm, headerName))
                                        {
                                            trans.Valid = false;
                                            ProcessSend(request);
                                            break;
                                        }
                                        else
                                        {
                                            Monitoring.Log("Authentication failed in invite transaction!", "UACore");
                                        }
                                    }
                                    else
                                    {
                                        Monitoring.Log(String.Format("Not resending authenticated invite because call with id {0} is dying", request.SipHeaders.CallID), "UACore");
                                    }
                                }
                            }
                        }

                        // 491: retried only while the count stays under MaxPendingRetries. In a
                        // dialog the wait is 2.5 s when the Call-ID is our own and 0.5 s
                        // otherwise, then the INVITE is resent through the dialog with the same
                        // SDP; without a dialog, a copy with the next CSeq goes out after 2.4 s.
                        // The sleeps block the client invite queue thread meanwhile.
                        if (response != null && response.StatusCode == 491 && trans.Valid)
                        {
                            if (m_Settings.MaxPendingRetries > 0)
                            {
                                // The dialog is looked up from INVITE and answer, so only a
                                // re-INVITE in an established dialog finds one.
                                dlg = GetDialog(trans.InitialRequest, response);
                                if (dlg != null)
                                {
                                    if (dlg.PendingRetries < m_Settings.MaxPendingRetries)
                                    {
                                        if (dlg.OwnCallId)
                                        {
                                            Monitoring.Log("Waiting 2.5 seconds due to 491 response!", MonitoringLevel.Warning);
                                            Thread.Sleep(2500);
                                        }
                                        else
                                        {
                                            Monitoring.Log("Waiting 0.5 seconds due to 491 response!", MonitoringLevel.Warning);
                                            Thread.Sleep(500);
                                        }
                                        byte[] sdp = trans.InitialRequest.Body;
                                        dlg.PendingRetries++;

                                        if (sdp == null || sdp.Length == 0)
                                        {
                                            // An empty body resends the INVITE without SDP.
                                            dlg.SendInvite(null, null);
                                        }
                                        else
                                        {
                                            try
                                            {
                                                dlg.SendInvite(new SessionDescription(sdp), null);
                                            }
                                            catch (Exception e)
                                            {
                                                Monitoring.Log(e, "Processing 491");
                                            }
                                        }
                                        break;
                                    }
                                }
                                else if (trans.InitialRequest.PendingRetries < m_Settings.MaxPendingRetries)
                                {
                                    Thread.Sleep(2400);
                                    SipRequest request = SipRequest.FromOther(trans.InitialRequest);
                                    request.PendingRetries++;
                                    // The copy carries its own retry count and the next CSeq
                                    // number.
                                    request.SipHeaders.CSeq.Increment();

                                    if (SubstituteInitialRequest(trans.InitialRequest, request))
                                    {
                                        trans.Valid = false;
                                        ProcessSend(request);
                                        break;
                                    }
                                    else
                                    {
                                        Monitoring.Log("Not resending on pending request because call is dying", "UACore");
                                    }
                                }
                            }
                        }

                        // Finds the call started by this INVITE, fills its device user agent from
                        // the answer when unknown and sets ClearInfo: the status code, plus 1 000
                        // 000 + cause × 1000 when the configured hangup-cause header holds a
                        // number; a missing or provisional answer gives 487. Example: 486 with
                        // cause 17 gives 1 017 486. A pending CANCEL for the INVITE is aborted.
                        SipCall cx = null;

                        Lock(m_Calls, "CA93A16F-F801-4500-8A25-A187BF532562", "ZalriRex.SipServer.UACore.m_Calls");
                        try
                        {
                            for (int i = 0; i < m_Calls.Count; i++)
                            {
                                SipCall sc = m_Calls[i];

                                if (sc.InitialRequest == trans.InitialRequest)
                                {
                                    if (String.IsNullOrEmpty(sc.Device.UserAgent))
                                    {
                                        string ua = null;

                                        try
                                        {
                                            // With no response this throws inside the try and ua
                                            // stays null.
                                            IHttpHeader header = response.SipHeaders.Others["user-agent"];

                                            if (header != null)
                                            {
                                                ua = header.Value;
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        if (!String.IsNullOrEmpty(ua))
                                        {
                                            sc.Device.UserAgent = ua;
                                        }
                                    }
                                    if (response != null && !response.Is1xx)
                                    {
                                        sc.ClearInfo = response.StatusCode;
                                        string hangupCause = null;
                                        try
                                        {
                                            if (!String.IsNullOrEmpty(Settings.HangupCauseCodeHeader))
                                            {
                                                if (response.SipHeaders != null && response.SipHeaders.Others[Settings.HangupCauseCodeHeader] != null)
                                                {
                                                    hangupCause = response.SipHeaders.Others[Settings.HangupCauseCodeHeader].Value;
                                                }
                                                if (!String.IsNullOrEmpty(hangupCause))
                                                {
                                                    // A cause that is not a number throws, is logged by
                                                    // the catch, and leaves the plain status code.
                                                    sc.ClearInfo += 1000000 + Int32.Parse(hangupCause) * 1000;
                                                }
                                                else
                                                {
                                                    if (Settings.TraceMissingHangupCauseCodeHeader && response.SipHeaders != null)
                                                    {
                                                        Monitoring.Log(String.Format("Could not find {0} in {1}", Settings.HangupCauseCodeHeader, response.SipHeaders.ToHttpHeaders().ToUriString()), "UACore");
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Monitoring.Log(e.ToString(), "UACore");
                                        }
                                    }
                                    else
                                    {
                                        sc.ClearInfo = 487;
                                    }
                                    cx = sc;
                                    SipClientTransaction cltrans = GetCancelTransactionMatchingInvite(trans.InitialRequest);
                                    if (cltrans != null)
                                    {
                                        cltrans.Abort();
                                    }
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            Unlock(m_Calls, "CA93A16F-F801-4500-8A25-A187BF532562");
                        }
                        // With a call found it is disconnected and handling ends; otherwise the
                        // flow reaches the dialog branch, which is how a failed re-INVITE is
                        // handled.
                        if (cx != null)
                        {
                            cx.EvtDisconnected();
                            break;
                        }
                    }
                    // A dialog matches 2xx answers and answers to re-INVITEs.
                    if ((dlg = GetDialog(trans.InitialRequest, response)) != null)
                    {
                        // A failed re-INVITE drops the call only when its raw status begins with
                        // ClearFailedReinvite, e.g. a setting of 5 matches every 5xx; otherwise
                        // the dialog keeps its current transaction.
                        if (response.IsFailure)
                        {
                            Monitoring.Log("Failed re-invite detected!", "TransactionCompleted");
                            if (!String.IsNullOrEmpty(m_Settings.ClearFailedReinvite))
                            {
                                if (response.Status.Rawstatus.StartsWith(m_Settings.ClearFailedReinvite))
                                {
                                    dlg.CurrentTransaction = null;
                                    SipCall sc = GetSipCall(dlg);

                                    if (sc != null)
                                    {
                                        sc.EvtDisconnected();
                                        SipClientTransaction cltrans = GetCancelTransactionMatchingInvite(trans.InitialRequest);
                                        if (cltrans != null)
                                        {
                                            cltrans.Abort();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Success frees the dialog for the next transaction and refreshes what
                            // the far device reports about itself.
                            dlg.CurrentTransaction = null;
                            SipCall sc = GetSipCall(dlg);

                            if (sc != null)
                            {
                                string ua = null;
                                if (String.IsNullOrEmpty(sc.Device.UserAgent))
                                {
                                    try
                                    {
                                        IHttpHeader header = response.SipHeaders.Others["user-agent"];

                                        if (header != null)
                                        {
                                            ua = header.Value;
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    if (!String.IsNullOrEmpty(ua))
                                    {
                                        sc.Device.UserAgent = ua;
                                    }
                                }

                                // ua is reused for the Allow header value, which updates the
                                // device's supported methods.
                                ua = null;

                                try
                                {
                                    ua = response.SipHeaders.Others["allow"].Value;
                                    sc.Device.Allow = ua;
                                }
                                catch
                                {
                                }
                            }

                            // If the INVITE carried an offer, the ACK is sent at once and cached
                            // under the response hash for 2xx retransmissions. Without a body the
                            // answer SDP has to go in the ACK, so only the CSeq and hash are
                            // stored on the call and a null placeholder reserves the entry.
                            if (trans.InitialRequest.Body != null)
                            {
                                // The ACK uses the INVITE's CSeq number.
                                SipRequest ackreq = dlg.SendAck(trans.InitialRequest.SipHeaders.CSeq.Sequence);

                                AddAckAssociation(response.GetHashString(), ackreq);
                            }
                            else if (sc != null)
                            {
                                sc.NeedCompletionSequence = trans.InitialRequest.SipHeaders.CSeq.Sequence;
                                sc.NeedCompletionHash = response.GetHashString();
                                AddAckAssociation(response.GetHashString(), null);
                            }
                            if (sc != null)
                            {
                                try
                                {
                                    sc.RemoteSdp = new SessionDescription(response.Body);
                                }
                                catch (Exception e)
                                {
                                    Monitoring.Log(e, "TransactionCompleted");
                                }

                                // ForceSendRcv, set by MakeCall when reusing an agent call,
                                // overrides the answered direction once so the call counts as
                                // connected rather than held.
                                if (sc.ForceSendRcv)
                                {
                                    sc.RemoteSdp.VoiceDirection = SessionDescription.SessionDirection.sendrecv;
                                    sc.ForceSendRcv = false;
                                }

                                // inactive or recvonly from the far side means the call is held;
                                // anything else connects it and completes a pending ConnectTo.
                                if (sc.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.inactive ||
                                  sc.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.recvonly)
                                {
                                    sc.EvtHeld();
                                }
                                else
                                {
                                    sc.EvtConnected();

                                    if (sc.WaitingConnectTo != null)
                                    {
                                        sc.WaitingConnectTo.ConnectTo(sc);
                                        sc.WaitingConnectTo = null;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Monitoring.Log(String.Format("Invite client transaction {0} completed without being able to find a dialog.", trans.m_Id), "TransactionCompleted");
                    }
                    break;
            }
        }
        /// <summary>
        /// Runs when an outgoing non-INVITE transaction ends. A 401/407 is answered with an
        /// authenticated copy and ends handling here; other outcomes are handled per method.
        /// </summary>
        private void SipClientNonInviteTransactionCompleted(object obj)
        {
            SipClientNonInviteTransaction trans = (SipClientNonInviteTransaction)((object[])obj)[0];
            SipResponse response = (SipResponse)((object[])obj)[1];
            if (response != null)
            {
                if (response.StatusCode == 401 || response.StatusCode == 407)
                {
                    // ACK and CANCEL are never re-sent with credentials and fall through to normal
                    // handling.
                    if (trans.InitialRequest.RequestLine.Method != SipRequest.Method.ACK && trans.InitialRequest.RequestLine.Method != SipRequest.Method.CANCEL)
                    {
                        string authentication;
                        string realm = String.Empty;
                        string headerName = null;
                        if (response.StatusCode == 401)
                        {
                            authentication = response.SipHeaders.WWWAuthenticate.Value;
                            realm = response.SipHeaders.WWWAuthenticate.Realm;
                            headerName = "Authorization";
                        }
                        else
                        {
                            authentication = response.SipHeaders.ProxyAuthenticate.Value;
                            realm = response.SipHeaders.ProxyAuthenticate.Realm;
                            headerName = "Proxy-Authorization";
                        }

                        // The copy goes out as a new client transaction through ProcessSend.
                        SipRequest request = SipRequest.FromOther(trans.InitialRequest);
                        if (HandleAuthentication(request, authentication, realm, headerName))
                        {
                            ProcessSend(request);
                        }
                        else
                        {
                            Monitoring.Log("Authentication failed in non invite transaction!", "UACore");
                        }
                        return;
                    }
                }
            }

            switch (trans.InitialRequest.RequestLine.Method)
            {
                // REGISTER success schedules renewal 20 seconds before the granted Expires;
                // failure retries after RegistrationFrequency. Example: Expires 3600 renews after
                // 3580 s. If reading Expires throws, 3600 is used.
                case SipRequest.Method.REGISTER:
                    if (response != null && response.Is2xx)
                    {
                        int expires = 3600;

                        try
                        {
                            expires = response.SipHeaders.Expires;
                        }
                        catch
                        {
                        }

                        expires -= 20;
                        m_AskRegistration = DateTime.Now.AddSeconds(expires);

                    }
                    else
                    {
                        m_AskRegistration = DateTime.Now.AddSeconds(m_Settings.RegistrationFrequency);
                    }
                    break;
                // For an INFO sent in a dialog the dialog's still-alive flag is cleared. A missing
                // answer or 481/489 kills and disconnects the call on that dialog or, with no
                // call, removes the dialog.
                case SipRequest.Method.INFO:

                    SipDialog dlgInfoClient = trans.InitialRequest.Dialog;
                    SipCall toTermInfo = null;

                    if (dlgInfoClient != null)
                    {
                        dlgInfoClient.m_CheckingStillAlive = false;

                        if (response == null)
                        {
                            Monitoring.Log(String.Format("Terminating dialog {0} due to no response on INFO!", dlgInfoClient.Key), "UACore");
                            toTermInfo = GetSipCall(dlgInfoClient);
                            if (toTermInfo != null)
                            {
                                toTermInfo.Kill();
                                toTermInfo.EvtDisconnected();
                            }
                            else
                            {
                                Lock(m_Dialogs, "C01C4318-FFE9-4ECA-B083-CD1AE2F62FB1", "ZalriRex.SipServer.UACore.m_Dialogs");
                                try
                                {
                                    m_Dialogs.Remove(dlgInfoClient.Key);
                                }
                                finally
                                {
                                    Unlock(m_Dialogs, "C01C4318-FFE9-4ECA-B083-CD1AE2F62FB1");
                                }

                                Monitoring.Log(String.Format("Dialog {0} removed because it is not associated to a call", dlgInfoClient.Key), "UACore");
                            }
                        }
                        else if (response.StatusCode == 481 || response.StatusCode == 489)
                        {
                            Monitoring.Log(String.Format("Terminating dialog {0} due to 481 response on INFO!", dlgInfoClient.Key), "UACore");
                            toTermInfo = GetSipCall(dlgInfoClient);
                            if (toTermInfo != null)
                            {
                                toTermInfo.Kill();
                                toTermInfo.EvtDisconnected();
                            }
                            else
                            {
                                Lock(m_Dialogs, "16858376-A642-4936-97B9-C83B4F7EA4AC", "ZalriRex.SipServer.UACore.m_Dialogs");
                                try
                                {
                                    m_Dialogs.Remove(dlgInfoClient.Key);
                                }
                                finally
                                {
                                    Unlock(m_Dialogs, "16858376-A642-4936-97B9-C83B4F7EA4AC");
                                }

                                Monitoring.Log(String.Format("Dialog {0} removed because it is not associated to a call", dlgInfoClient.Key), "UACore");
                            }
                        }
                    }
                    break;
                // BYE ends the dialog on any outcome; non-2xx is logged as well.
                case SipRequest.Method.BYE:
                    if (response != null && response.Is2xx)
                    {
                        if (trans.InitialRequest.Dialog != null)
                        {
                            DialogTerminated(trans.InitialRequest.Dialog);
                        }
                        else
                        {
                            Monitoring.Log("Received Bye Transaction completed without dialog!", MonitoringLevel.Warning);
                        }

                    }
                    else
                    {
                        Monitoring.Log("Received Bye Transaction completed with a non 2xx response", MonitoringLevel.Warning);
                        if (trans.InitialRequest.Dialog != null)
                        {
                            DialogTerminated(trans.InitialRequest.Dialog);
                        }
                    }
                    break;
                // A CANCEL that timed out without being aborted, or got 481, aborts the INVITE
                // client transaction it refers to, but only while that INVITE has seen provisional
                // answers alone.
                case SipRequest.Method.CANCEL:
                    if ((response == null && !trans.Aborted) || (response != null && response.StatusCode == 481))
                    {
                        SipClientTransaction _trans = null;

                        _trans = GetClientTransactionMatchingCancelRequest(trans.InitialRequest);
                        if (_trans != null && _trans.LastReceived != null)
                        {
                            if (_trans.LastReceived.Is1xx)
                            {
                                Monitoring.Log("Terminating Client Invite Transaction due to no answer or 481 on Cancel transaction", "UACore", MonitoringLevel.Warning);
                                _trans.Abort();
                            }
                        }
                    }
                    break;
                // A failed NOTIFY is reported to its subscribe dialog as a failed notification.
                case SipRequest.Method.NOTIFY:
                    if (response == null || !response.Is2xx)
                    {
                        SipSubscribeDialog dlgSub = GetSubscribeDialog(trans.InitialRequest);

                        if (dlgSub != null)
                        {
                            dlgSub.NotificationFailed(trans.InitialRequest, response);
                        }
                    }
                    break;
                // A failed SUBSCRIBE or REFER is reported as a failed subscription; a 2xx finds or
                // creates the subscribe dialog and processes it.
                case SipRequest.Method.SUBSCRIBE:
                    if (response == null || !response.Is2xx)
                    {
                        SipSubscribeDialog dlgSub = GetSubscribeDialog(trans.InitialRequest);

                        if (dlgSub != null)
                        {
                            dlgSub.SubscribeFailed(trans.InitialRequest, response);
                        }
                    }
                    else
                    {
                        SipSubscribeDialog dlgSub = GetSubscribeDialog(trans.InitialRequest, response);

                        if (dlgSub == null && SipSubscribeDialog.Match(trans.InitialRequest, response))
                        {
                            dlgSub = CreateSubscribeDialog(trans.InitialRequest, response);
                        }

                        if (dlgSub != null)
                        {
                            dlgSub.ProcessSubscription(trans.InitialRequest, response);
                        }
                    }
                    break;
                case SipRequest.Method.REFER:
                    if (response == null || !response.Is2xx)
                    {
                        SipSubscribeDialog dlgSub = GetSubscribeDialog(trans.InitialRequest);

                        if (dlgSub != null)
                        {
                            dlgSub.SubscribeFailed(trans.InitialRequest, response);
                        }
                    }
                    else
                    {
                        SipSubscribeDialog dlgSub = null;

                        if ((dlgSub = GetSubscribeDialog(trans.InitialRequest, response)) == null && SipSubscribeDialog.Match(trans.InitialRequest, response))
                        {
                            dlgSub = CreateSubscribeDialog(trans.InitialRequest, response);
                        }

                        if (dlgSub != null)
                        {
                            dlgSub.ProcessSubscription(trans.InitialRequest, response);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The Started, Completed and Terminated entry points only enqueue; the work runs on the
        /// per-kind queue thread, so the caller is not blocked and all events of one kind run in
        /// arrival order.
        /// </summary>
        public void TransactionStarted(SipServerInviteTransaction transaction)
        {
            m_ServerInviteTransactionHandler.Enqueue(transaction, SipServerInviteTransactionStarted);
        }
        public void TransactionStarted(SipServerNonInviteTransaction transaction)
        {
            m_ServerNonInviteTransactionHandler.Enqueue(transaction, SipServerNonInviteTransactionStarted);
        }
        public void TransactionStarted(SipClientInviteTransaction transaction)
        {
            m_ClientInviteTransactionHandler.Enqueue(transaction, SipClientInviteTransactionStarted);
        }
        public void TransactionStarted(SipClientNonInviteTransaction transaction)
        {
            m_ClientNonInviteTransactionHandler.Enqueue(transaction, SipClientNonInviteTransactionStarted);
        }
        /// <summary>
        /// Completed events travel as an object array of transaction and result, which the handler
        /// unpacks.
        /// </summary>
        public void TransactionCompleted(SipServerInviteTransaction transaction, SipResponse result)
        {
            m_ServerInviteTransactionHandler.Enqueue(new object[] { transaction, result }, SipServerInviteTransactionCompleted);
        }
        public void TransactionCompleted(SipServerNonInviteTransaction transaction, SipResponse result)
        {
            m_ServerNonInviteTransactionHandler.Enqueue(new object[] { transaction, result }, SipServerNonInviteTransactionCompleted);
        }
        public void TransactionCompleted(SipClientInviteTransaction transaction, SipResponse result)
        {
            m_ClientInviteTransactionHandler.Enqueue(new object[] { transaction, result }, SipClientInviteTransactionCompleted);
        }
        public void TransactionCompleted(SipClientNonInviteTransaction transaction, SipResponse result)
        {
            m_ClientNonInviteTransactionHandler.Enqueue(new object[] { transaction, result }, SipClientNonInviteTransactionCompleted);
        }
        /// <summary>
        /// Removes an ended transaction from its collection: client ones by m_Id, server ones by
        /// m_Id or from the non-prefixed list. It shares the kind's queue, so removal runs after
        /// any earlier queued handler for that kind.
        /// </summary>
        private void TransactionTerminated(object obj)
        {
            try
            {
                object[] oarr = (object[])obj;
                SipTransaction trans = oarr[0] as SipTransaction;
                SipResponse response = oarr[1] as SipResponse;

                // IsSubclassOf decides the side; anything that is not a client transaction is
                // treated as a server one.
                if (trans.GetType().IsSubclassOf(typeof(SipClientTransaction)))
                {
                    // Destroy related infos (if any)
                    Lock(m_ClientTransactions, "A0FFB196-A91B-4C24-A842-18E63217DE92", "ZalriRex.SipServer.UACore.m_ClientTransactions");
                    try
                    {
                        m_ClientTransactions.Remove((trans as SipClientTransaction).m_Id);
                    }
                    finally
                    {
                        Unlock(m_ClientTransactions, "A0FFB196-A91B-4C24-A842-18E63217DE92");
                    }
                }
                else
                {
                    // Destroy related infos (if any)
                    Lock(m_ServerTransactions, "33B0A1FC-289A-47EE-8860-52E312341745", "ZalriRex.SipServer.UACore.m_ServerTransactions");
                    try
                    {
                        SipServerTransaction tr = trans as SipServerTransaction;
                        if (tr.m_Id != null)
                        {
                            m_ServerTransactions.Remove(tr.m_Id);
                        }
                        else
                        {
                            m_NonMagicServerTransactions.Remove(tr);
                        }
                    }
                    finally
                    {
                        Unlock(m_ServerTransactions, "33B0A1FC-289A-47EE-8860-52E312341745");
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
            }
        }
        public void TransactionTerminated(SipServerInviteTransaction transaction, SipResponse result)
        {
            m_ServerInviteTransactionHandler.Enqueue(new object[] { transaction, result }, TransactionTerminated);
        }
        public void TransactionTerminated(SipServerNonInviteTransaction transaction, SipResponse result)
        {
            m_ServerNonInviteTransactionHandler.Enqueue(new object[] { transaction, result }, TransactionTerminated);
        }
        public void TransactionTerminated(SipClientInviteTransaction transaction, SipResponse result)
        {
            m_ClientInviteTransactionHandler.Enqueue(new object[] { transaction, result }, TransactionTerminated);
        }
        public void TransactionTerminated(SipClientNonInviteTransaction transaction, SipResponse result)
        {
            m_ClientNonInviteTransactionHandler.Enqueue(new object[] { transaction, result }, TransactionTerminated);
        }

        /// <summary>
        /// Passes a provisional answer to the call on the dialog; sp tells the call whether it was
        /// session progress rather than ringing.
        /// </summary>
        private void TransactionRinging(object obj)
        {
            try
            {
                object[] oarr = (object[])obj;
                SipDialog dlg = oarr[0] as SipDialog;
                bool sp = (bool)oarr[1];

                if (dlg != null)
                {
                    SipCall c = GetSipCall(dlg);

                    if (c != null)
                    {
                        c.EvtRinging(sp);
                    }
                }
                else
                {
                    Monitoring.Log("Could not find a dialog while processing TransactionRinging", MonitoringLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
            }
        }

        /// <summary>
        /// Ringing events use the invite queue of their side, keeping them ordered with that side's
        /// INVITE completions.
        /// </summary>
        public void ServerTransactionRinging(SipDialog dlg, bool isSessionProgress)
        {
            m_ServerInviteTransactionHandler.Enqueue(new object[] { dlg, isSessionProgress }, TransactionRinging);
        }
        public void ClientTransactionRinging(SipDialog dlg, bool isSessionProgress)
        {
            m_ClientInviteTransactionHandler.Enqueue(new object[] { dlg, isSessionProgress }, TransactionRinging);
        }

        /// <summary>
        /// Swaps a resent request into the call that owns the original, working on a snapshot of
        /// m_Calls so the substitution runs without that lock. If the original is the call's
        /// initial request both stored requests are replaced, otherwise only the last INVITE.
        /// Returns the call's answer, or false when no call holds the request.
        /// </summary>
        private bool SubstituteInitialRequest(SipRequest original, SipRequest replaced)
        {
            List<SipCall> convs = null;

            Lock(m_Calls, "C9EE9367-805B-4CE9-9A13-14407C85270D", "ZalriRex.SipServer.UACore.m_Calls");
            try
            {
                convs = new List<SipCall>(m_Calls);
            }
            finally
            {
                Unlock(m_Calls, "C9EE9367-805B-4CE9-9A13-14407C85270D");
            }

            for (int i = 0; i < convs.Count; i++)
            {
                if (convs[i].LastInvite == original)
                {
                    if (convs[i].InitialRequest == original)
                    {
                        return convs[i].SubstituteRequests(replaced);
                    }
                    else
                    {
                        return convs[i].SubstituteLastInvite(replaced);
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Adds credentials for a 401/407 challenge. The configuration key is user@realm, with the
        /// user taken from To for REGISTER and from the first Contact otherwise. If adding fails,
        /// an existing header of that name is removed and it is tried once more. With
        /// CacheCredentials the new header is cached under the request URL.
        /// </summary>
        private bool HandleAuthentication(SipRequest request, string authentication, string realm, string headerName)
        {
            string name;

            SipAuthenticationSettings[] cfg = m_Settings.AuthenticationSettings;

            System.Net.NetworkCredential cred = null;

            if (request.RequestLine.Method == SipRequest.Method.REGISTER)
            {
                name = request.SipHeaders.To.Uri.User + "@" + realm;
            }
            else
            {
                name = request.SipHeaders.Contact[0].Uri.User + "@" + realm;
            }

            // The CSeq is raised before anything else, so even a failed attempt leaves it raised;
            // e.g. 12 INVITE becomes 13 INVITE.
            request.SipHeaders.CSeq = new CSeqHeader(string.Format("{0} {1}", request.SipHeaders.CSeq.Sequence + 1, request.SipHeaders.CSeq.Verb));

            // The loop does not stop at a match, so the last matching entry wins.
            for (int i = 0; i < cfg.Length; i++)
            {
                if (cfg[i].Key.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    cred = new System.Net.NetworkCredential(cfg[i].User, cfg[i].Password);
                }
            }

            // With no configured credentials the challenge cannot be answered and false is
            // returned.
            if (cred == null)
            {
                Monitoring.Log(String.Format("Could not find authentication settings for {0}", name), "UACore");
                return false;
            }

            if (!request.AddAuthorization(authentication, cred, headerName))
            {
                request.Headers.Remove(headerName);
                if (!request.AddAuthorization(authentication, cred, headerName))
                {
                    return false;
                }
            }

            if (m_Settings.CacheCredentials)
            {
                HttpHeader newHeader = null;

                if (headerName.Equals("Authorization"))
                {
                    newHeader = new HttpHeader(headerName, request.SipHeaders.Authorization.ToString());
                }
                else if (headerName.Equals("Proxy-Authorization"))
                {
                    newHeader = new HttpHeader(headerName, request.SipHeaders.ProxyAuthorization.ToString());
                }

                if (m_CredentialCache.ContainsKey(request.RawURL))
                {
                    m_CredentialCache[request.RawURL] = newHeader;
                }
                else
                {
                    m_CredentialCache.Add(request.RawURL, newHeader);
                }
            }
            request.UnPrepare();
            return true;
        }
        /// <summary>
        /// Delivers a message to its server transaction: an exact SipRequest goes to ProcessRequest
        /// and then has its hash removed, anything else is treated as a SipResponse. Messages whose
        /// Transaction is not a server transaction are not processed.
        /// </summary>
        internal void ProcessServerTransaction(object obj)
        {
            if (obj.GetType() == typeof(SipRequest))
            {
                SipRequest req = obj as SipRequest;
                SipServerTransaction t = req.Transaction as SipServerTransaction;

                if (t != null)
                {
                    t.ProcessRequest(req);
                }

                req.RemoveHash();
            }
            else
            {
                SipResponse resp = obj as SipResponse;
                SipServerTransaction t = resp.Transaction as SipServerTransaction;

                if (t != null)
                {
                    t.ProcessResponse(resp);
                }
            }
        }
        /// <summary>
        /// Client-side twin; here the response has its hash removed after processing.
        /// </summary>
        internal void ProcessClientTransaction(object obj)
        {
            if (obj.GetType() == typeof(SipRequest))
            {
                SipRequest req = obj as SipRequest;
                SipClientTransaction t = req.Transaction as SipClientTransaction;

                if (t != null)
                {
                    t.ProcessRequest(req);
                }
            }
            else
            {
                SipResponse resp = obj as SipResponse;
                SipClientTransaction t = resp.Transaction as SipClientTransaction;

                if (t != null)
                {
                    t.ProcessResponse(resp);
                }

                resp.RemoveHash();
            }
        }
        /// <summary>
        /// GetSipCall overloads scan m_Calls under its lock: by dialog reference, by the dialog key
        /// of a subscription, or by call id.
        /// </summary>
        private SipCall GetSipCall(SipDialog dialog)
        {
            Lock(m_Calls, "D5441342-B27E-4CA5-BFAE-F4379057F295", "ZalriRex.SipServer.UACore.m_Calls");
            try
            {
                for (int i = 0; i < m_Calls.Count; i++)
                {
                    if (m_Calls[i].Dialog == dialog)
                    {
                        return m_Calls[i];
                    }
                }

                return null;
            }
            finally
            {
                Unlock(m_Calls, "D5441342-B27E-4CA5-BFAE-F4379057F295");
            }
        }
        private SipCall GetSipCall(Subscription subs)
        {
            Lock(m_Calls, "A4BA0F9D-F93D-45AD-9BDC-E2BD03891C2D", "ZalriRex.SipServer.UACore.m_Calls");
            try
            {
                for (int i = 0; i < m_Calls.Count; i++)
                {
                    // Compares dialog keys and skips calls without a dialog.
                    if (m_Calls[i] != null && m_Calls[i].Dialog != null && m_Calls[i].Dialog.Key.Equals(subs.Dialog.Key))
                    {
                        return m_Calls[i];
                    }
                }

                return null;
            }
            finally
            {
                Unlock(m_Calls, "A4BA0F9D-F93D-45AD-9BDC-E2BD03891C2D");
            }
        }
        private SipCall GetSipCall(string callId)
        {
            Lock(m_Calls, "0B418E18-18E2-4954-9CBC-D912758B7ED6", "ZalriRex.SipServer.UACore.m_Calls");
            try
            {
                for (int i = 0; i < m_Calls.Count; i++)
                {
                    if (m_Calls[i].ID.Equals(callId))
                    {
                        return m_Calls[i];
                    }
                }

                return null;
            }
            finally
            {
                Unlock(m_Calls, "0B418E18-18E2-4954-9CBC-D912758B7ED6");
            }
        }
        /// <summary>
        /// Creates and registers a dialog for an INVITE and its answer and hands it to the call
        /// owning that INVITE. m_Calls is taken while m_Dialogs is held, so code taking both must
        /// use this order. With no owning call the dialog is removed again and null returned.
        /// </summary>
        public SipDialog CreateDialog(SipRequest InviteRequest, SipResponse InviteResponse)
        {

            Lock(m_Dialogs, "B7E0239B-0225-47BB-B767-EF0234292EB9", "ZalriRex.SipServer.UACore.m_Dialogs");
            try
            {
                SipDialog dlg = new SipDialog(this, InviteRequest, InviteResponse);
                // Add throws on an existing key; finally still releases m_Dialogs.
                m_Dialogs.Add(dlg.Key, dlg);

                Lock(m_Calls, "3D3FCE58-C53C-4701-85FD-0DDBDCBF735B", "ZalriRex.SipServer.UACore.m_Calls");
                try
                {
                    for (int i = 0; i < m_Calls.Count; i++)
                    {
                        if (m_Calls[i].InitialRequest == InviteRequest)
                        {
                            m_Calls[i].DialogCreated(dlg);
                            return dlg;
                        }
                    }
                }
                finally
                {
                    Unlock(m_Calls, "3D3FCE58-C53C-4701-85FD-0DDBDCBF735B");
                }

                Monitoring.Log("Dialog created without call!", "UACore");
                m_Dialogs.Remove(dlg.Key);

                return null;
            }
            finally
            {
                Unlock(m_Dialogs, "B7E0239B-0225-47BB-B767-EF0234292EB9");
            }
        }
        /// <summary>
        /// Dialog lookups compute the dialog id from the message, or from INVITE and answer, and
        /// return null when no id can be formed.
        /// </summary>
        public SipDialog GetDialog(SipRequest InviteRequest, SipResponse InviteResponse)
        {

            Lock(m_Dialogs, "F2B7359C-C809-421C-9242-E37E7B852CC0", "ZalriRex.SipServer.UACore.m_Dialogs");
            try
            {
                string hash = SipDialog.GetDialogId(InviteRequest, InviteResponse);

                if (hash == null)
                {
                    return null;
                }

                SipDialog retval = null;

                m_Dialogs.TryGetValue(hash, out retval);

                return retval;

            }
            finally
            {
                Unlock(m_Dialogs, "F2B7359C-C809-421C-9242-E37E7B852CC0");
            }
        }
        public SipDialog GetDialog(SipMessage message)
        {

            Lock(m_Dialogs, "24CE2DE3-48E0-4695-9A48-56198389B449", "ZalriRex.SipServer.UACore.m_Dialogs");
            try
            {
                string hash = SipDialog.GetDialogId(message);

                if (hash == null)
                {
                    return null;
                }

                SipDialog retval = null;

                m_Dialogs.TryGetValue(hash, out retval);

                return retval;
            }
            finally
            {
                Unlock(m_Dialogs, "24CE2DE3-48E0-4695-9A48-56198389B449");
            }
        }
        public SipDialog GetDialog(string key)
        {

            Lock(m_Dialogs, "9691FDE8-BC14-43C3-BE3C-06CD819937F6", "ZalriRex.SipServer.UACore.m_Dialogs");
            try
            {

                if (key == null)
                {
                    return null;
                }

                SipDialog retval = null;

                m_Dialogs.TryGetValue(key, out retval);

                return retval;
            }
            finally
            {
                Unlock(m_Dialogs, "9691FDE8-BC14-43C3-BE3C-06CD819937F6");
            }
        }
        /// <summary>
        /// Removes the dialog and tells its call only if it was still registered; the two locks are
        /// taken one after the other, never nested. A second termination of the same dialog only
        /// logs.
        /// </summary>
        public void DialogTerminated(SipDialog dialog, int reason)
        {
            bool removed = false;

            Lock(m_Dialogs, "419E3B7A-6C4B-4F07-A17F-2E00A059CB3F", "ZalriRex.SipServer.UACore.m_Dialogs");
            try
            {
                if (m_Dialogs.ContainsKey(dialog.Key))
                {
                    m_Dialogs.Remove(dialog.Key);
                    removed = true;
                }
                else
                {
                    Monitoring.Log(String.Format("Could not find dialog {0} in dialogs collection while handling DialogTerminated", dialog.Key), MonitoringLevel.Warning);
                }
            }
            finally
            {
                Unlock(m_Dialogs, "419E3B7A-6C4B-4F07-A17F-2E00A059CB3F");
            }

            SipCall c = null;

            if (removed)
            {
                Lock(m_Calls, "C88E9ACB-1F9A-42CB-BF2A-7242DB3D828E", "ZalriRex.SipServer.UACore.m_Calls");
                try
                {
                    for (int i = 0; i < m_Calls.Count; i++)
                    {
                        if (m_Calls[i].Dialog == dialog)
                        {
                            c = m_Calls[i];
                            break;
                        }
                    }
                }
                finally
                {
                    Unlock(m_Calls, "C88E9ACB-1F9A-42CB-BF2A-7242DB3D828E");
                }
            }

            if (c != null)
            {
                c.DialogDestroyed(dialog, reason);
            }
        }
        /// <summary>
        /// Same as the overload above, without a reason code for the call.
        /// </summary>
        public void DialogTerminated(SipDialog dialog)
        {
            bool removed = false;

            Lock(m_Dialogs, "4E2F09ED-9EEC-4978-83EF-2ADFBE04FD67", "ZalriRex.SipServer.UACore.m_Dialogs");
            try
            {
                if (m_Dialogs.ContainsKey(dialog.Key))
                {
                    m_Dialogs.Remove(dialog.Key);
                    removed = true;
                }
                else
                {
                    Monitoring.Log(String.Format("Could not find dialog {0} in dialogs collection while handling DialogTerminated", dialog.Key), MonitoringLevel.Warning);
                }
            }
            finally
            {
                Unlock(m_Dialogs, "4E2F09ED-9EEC-4978-83EF-2ADFBE04FD67");
            }

            SipCall c = null;

            if (removed)
            {
                Lock(m_Calls, "CE2309ED-6A04-4B38-9EF4-2609B978A2D9", "ZalriRex.SipServer.UACore.m_Calls");
                try
                {
                    for (int i = 0; i < m_Calls.Count; i++)
                    {
                        if (m_Calls[i].Dialog == dialog)
                        {
                            c = m_Calls[i];
                            break;
                        }
                    }
                }
                finally
                {
                    Unlock(m_Calls, "CE2309ED-6A04-4B38-9EF4-2609B978A2D9");
                }
            }

            if (c != null)
            {
                c.DialogDestroyed(dialog);
            }
        }
        /// <summary>
        /// Stores or replaces the ACK for a response hash; a null ackreq reserves the hash until
        /// the ACK exists.
        /// </summary>
        public void AddAckAssociation(string hash, SipRequest ackreq)
        {
            Lock(m_Acks, "8BC87157-528A-430C-8730-9700FFF69A2D", "ZalriRex.SipServer.UACore.m_Calls");
            try
            {
                m_Acks[hash] = ackreq;
            }
            finally
            {
                Unlock(m_Acks, "8BC87157-528A-430C-8730-9700FFF69A2D");
            }
        }

        /// <summary>
        /// Adds a call and raises both the instance and the server-wide call counters.
        /// </summary>
        public void AddSipCall(SipCall call)
        {
            Lock(m_Calls, "FA795ADD-3E15-4FBE-869A-876307C91C55", "ZalriRex.SipServer.UACore.m_Calls");
            try
            {
                m_Calls.Add(call);
                SipCallsCounter.Increment();
                ZalriRex.SipServer.SipServer.SipCallsCounter.Increment();
            }
            finally
            {
                Unlock(m_Calls, "FA795ADD-3E15-4FBE-869A-876307C91C55");
            }
        }
        /// <summary>
        /// Removes the call under the lock, then detaches it from its conversation outside that
        /// lock.
        /// </summary>
        public void RemoveSipCall(SipCall call)
        {
            Lock(m_Calls, "618A6A17-1916-4B56-A146-CD95924DA1FF", "ZalriRex.SipServer.UACore.m_Calls");
            try
            {
                m_Calls.Remove(call);
                SipCallsCounter.Decrement();
                ZalriRex.SipServer.SipServer.SipCallsCounter.Decrement();
            }
            finally
            {
                Unlock(m_Calls, "618A6A17-1916-4B56-A146-CD95924DA1FF");
            }

            call.Conversation.RemoveCall(call);
        }
        /// <summary>
        /// Adds under the write lock and raises both conversation counters.
        /// </summary>
        public void AddConversation(SipConversation conversation)
        {
            LockWrite(m_ConversationsSyncObject, "0DA27C66-2EE4-4DE6-8C08-EF343ADBAA2E", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                m_Conversations.Add(conversation);
                SipConversationsCounter.Increment();
                ZalriRex.SipServer.SipServer.SipConversationsCounter.Increment();
            }
            finally
            {
                UnlockWrite(m_ConversationsSyncObject, "0DA27C66-2EE4-4DE6-8C08-EF343ADBAA2E");
            }
        }
        /// <summary>
        /// Counters are lowered only when the conversation was actually removed, so a repeated
        /// removal changes nothing.
        /// </summary>
        public void RemoveConversation(SipConversation conversation)
        {
            LockWrite(m_ConversationsSyncObject, "E51C1FC4-E925-4465-932D-0306FD97818B", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                if (m_Conversations.Remove(conversation))
                {
                    SipConversationsCounter.Decrement();
                    ZalriRex.SipServer.SipServer.SipConversationsCounter.Decrement();
                }
            }
            finally
            {
                UnlockWrite(m_ConversationsSyncObject, "E51C1FC4-E925-4465-932D-0306FD97818B");
            }
        }
        /// <summary>
        /// Finds the call for a device address by asking each conversation, on a snapshot taken
        /// under the read lock so conversation code runs without it.
        /// </summary>
        public SipCall GetSipCallByDeviceAddress(string deviceAddress)
        {
            SipCall sc = null;

            List<SipConversation> convs = null;

            LockRead(m_ConversationsSyncObject, "53F837C9-E700-405F-9095-33B95CA7945D", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                convs = new List<SipConversation>(m_Conversations);
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "53F837C9-E700-405F-9095-33B95CA7945D");
            }

            for (int i = 0; i < convs.Count; i++)
            {
                if (convs[i] != null)
                {
                    sc = convs[i].GetSipCallByAddress(deviceAddress);
                    if (sc != null)
                    {
                        return sc;
                    }
                }
            }

            return sc;
        }

        /// <summary>
        /// Returns the first conversation linked to the Call-ID, searching a snapshot outside the
        /// lock.
        /// </summary>
        public ICtiConversation GetConversationByCallId(string callid)
        {
            List<SipConversation> convs = null;

            LockRead(m_ConversationsSyncObject, "D35D7784-860C-430F-9954-7B1DC0B4FFDE", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                convs = new List<SipConversation>(m_Conversations);
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "D35D7784-860C-430F-9954-7B1DC0B4FFDE");
            }

            for (int i = 0; i < convs.Count; i++)
            {
                if (convs[i] != null && convs[i].IsLinkedToCallId(callid))
                {
                    return convs[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first conversation in insertion order, or null when there is none.
        /// </summary>
        public ICtiConversation GetFirstConversation()
        {
            LockRead(m_ConversationsSyncObject, "88227642-AF52-46FD-8Z1C-10060B0B51A3", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                return m_Conversations.FirstOrDefault();
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "88227642-AF52-46FD-8Z1C-10060B0B51A3");
            }
        }

        /// <summary>
        /// Exact, case-sensitive id match under the read lock; returning from inside try still
        /// releases the lock.
        /// </summary>
        public ICtiConversation GetConversation(string conversationId)
        {
            LockRead(m_ConversationsSyncObject, "88227642-AF52-46FD-8C1C-10060B0B51A3", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                for (int i = 0; i < m_Conversations.Count; i++)
                {
                    if (m_Conversations[i].Id.Equals(conversationId))
                    {
                        return m_Conversations[i];
                    }
                }
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "88227642-AF52-46FD-8C1C-10060B0B51A3");
            }

            return null;
        }

        /// <summary>
        /// The first conversation whose properties match wins; properties that are not
        /// ConversationProperties reach MatchProperties as null.
        /// </summary>
        public ICtiConversation GetConversation(IConversationProperties properties)
        {
            LockRead(m_ConversationsSyncObject, "9F1A908C-FA3D-4623-A0C7-8C9D1DB6B326", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                for (int i = 0; i < m_Conversations.Count; i++)
                {
                    if (m_Conversations[i].MatchProperties(properties as ConversationProperties))
                    {
                        return m_Conversations[i];
                    }
                }
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "9F1A908C-FA3D-4623-A0C7-8C9D1DB6B326");
            }

            return null;
        }
        /// <summary>
        /// Collects conversations whose user data for the key is non-null and Equals the given
        /// value.
        /// </summary>
        public ICtiConversation[] GetConversations(ConversationExtraData userDataKey, object userDataValue)
        {
            List<ICtiConversation> ret = new List<ICtiConversation>();

            LockRead(m_ConversationsSyncObject, "D8FBE3C8-B5ED-48B3-84CA-C884B657B9BF", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                for (int i = 0; i < m_Conversations.Count; i++)
                {
                    if (m_Conversations[i] != null && m_Conversations[i].GetUserData(userDataKey) != null && m_Conversations[i].GetUserData(userDataKey).Equals(userDataValue))
                    {
                        ret.Add(m_Conversations[i]);
                    }
                }
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "D8FBE3C8-B5ED-48B3-84CA-C884B657B9BF");
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Conversations with an agent that may be listened to: CanBeListenedTo unset or true. A
        /// value that is not a bool makes the cast throw and that conversation is skipped.
        /// </summary>
        public ICtiConversation[] GetPotentialConversationsToListen()
        {
            List<SipConversation> ret = new List<SipConversation>();

            LockRead(m_ConversationsSyncObject, "D8FBE3C8-Z5ED-48B3-84CA-C884B657B9BF", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                for (int i = 0; i < m_Conversations.Count; i++)
                {
                    try
                    {
                        if (m_Conversations[i] != null && m_Conversations[i].Agent != null)
                        {
                            if (m_Conversations[i].GetUserData(ConversationExtraData.CanBeListenedTo) == null || ((bool)m_Conversations[i].GetUserData(ConversationExtraData.CanBeListenedTo)))
                            {
                                ret.Add(m_Conversations[i]);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "D8FBE3C8-Z5ED-48B3-84CA-C884B657B9BF");
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Returns the first conversation that has a call whose address is the association id,
        /// searching a snapshot.
        /// </summary>
        public ICtiConversation GetConversationByAssociationId(string associationId)
        {
            List<SipConversation> convs = null;

            LockRead(m_ConversationsSyncObject, "C60B8B18-A4C1-47CB-A8FA-0D739772F52D", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                convs = new List<SipConversation>(m_Conversations);
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "C60B8B18-A4C1-47CB-A8FA-0D739772F52D");
            }

            for (int i = 0; i < convs.Count; i++)
            {
                if (convs[i].GetSipCallByAddress(associationId) != null)
                {
                    return convs[i];
                }
            }

            return null;
        }
        /// <summary>
        /// One timer pass over a core's 2xx retransmits on the shared timer thread. Each entry
        /// gives up after 64 × T1 since its creation and sends BYE on its dialog, or is resent when
        /// due with its interval doubled up to T2. While any entry is pending the core is queued
        /// again, and the 5 ms sleep paces those passes.
        /// </summary>
        private static void VerifyTimers(object obj)
        {
            UACore _this = obj as UACore;
            bool retryagain = false;
            DateTime now = DateTime.UtcNow;

            // The whole scan runs under the retransmit lock, including BYE sending and resending
            // through the transport.
            Lock(_this.m_2xx_Retransmits, "74B9A9A9-43CE-495A-BFF8-C56AC66F6554", "ZalriRex.SipServer.UACore.m_2xx_Retransmits");
            try
            {
                for (int i = 0; i < _this.m_2xx_Retransmits.Count; i++)
                {
                    RetransmitInfo inf = _this.m_2xx_Retransmits[i];

                    // Entries whose Expires is DateTime.MaxValue are skipped and do not count as
                    // pending.
                    if (inf.Expires == DateTime.MaxValue)
                    {
                        continue;
                    }

                    // Example with T1 500 ms and T2 4000 ms: resends at about 500, 1500, 3500,
                    // 7500, 11 500 ms and then every 4000 ms; after 32 000 ms without ACK the
                    // dialog gets BYE and the entry is removed.
                    if (now.Subtract(inf.FirstRetransmit).TotalMilliseconds >= 64 * _this.Settings.T1)
                    {
                        SipDialog dlg = _this.GetDialog(inf.Response);
                        if (dlg != null)
                        {
                            Monitoring.Log(String.Format("Sending BYE to terminate dialog as no ACK is received for call {0}", inf.Response.SipHeaders.CallID), MonitoringLevel.Warning);
                            dlg.SendBye();
                        }
                        else
                        {
                            Monitoring.Log(String.Format("Could not find a dialog while trying to send BYE in order to terminate it as no ACK is received for call {0}", inf.Response.SipHeaders.CallID), MonitoringLevel.Warning);

                        }
                        _this.m_2xx_Retransmits.RemoveAt(i);
                        i--;
                    }
                    else if (inf.Expires < now)
                    {
                        _this.Transport.Process(inf.Response);
                        inf.Expires = now.AddMilliseconds(inf.TimerIncrement);
                        inf.TimerIncrement *= 2;
                        if (inf.TimerIncrement > _this.Settings.T2)
                        {
                            inf.TimerIncrement = _this.Settings.T2;
                        }
                        retryagain = true;
                    }
                    else
                    {
                        retryagain = true;
                    }
                }
            }
            finally
            {
                Unlock(_this.m_2xx_Retransmits, "74B9A9A9-43CE-495A-BFF8-C56AC66F6554");
            }

            if (retryagain)
            {
                m_TimerHandler.Enqueue(_this);
            }

            Thread.Sleep(5);
        }

        /// <summary>
        /// Retransmission state for one 2xx: next send time, creation time for the give-up limit,
        /// the message and the next interval.
        /// </summary>
        private class RetransmitInfo
        {
            public DateTime Expires;
            /// <summary>
            /// Set when the entry is created in StartRetry2xx.
            /// </summary>
            public DateTime FirstRetransmit = DateTime.UtcNow;
            public SipMessage Response;
            public int TimerIncrement;
        }

        /// <summary>
        /// Queues a 2xx for retransmission: first resend T1 after now, next interval 2 × T1 capped
        /// at T2, then queues this core on the timer thread.
        /// </summary>
        public void StartRetry2xx(SipMessage response)
        {
            RetransmitInfo inf = new RetransmitInfo();
            inf.Response = response;

            inf.TimerIncrement = Settings.T1;
            inf.Expires = DateTime.UtcNow.AddMilliseconds(Settings.T1);
            inf.TimerIncrement *= 2;
            if (inf.TimerIncrement > Settings.T2)
            {
                inf.TimerIncrement = Settings.T2;
            }

            Lock(m_2xx_Retransmits, "0C7311B3-072F-4AEF-80A1-FDDEEF53EC82", "ZalriRex.SipServer.UACore.m_2xx_Retransmits");
            try
            {
                m_2xx_Retransmits.Add(inf);
            }
            finally
            {
                Unlock(m_2xx_Retransmits, "0C7311B3-072F-4AEF-80A1-FDDEEF53EC82");
            }

            m_TimerHandler.Enqueue(this);
        }

        /// <summary>
        /// MakeCall without permission to reuse an agent conversation.
        /// </summary>
        public ConversationResult MakeCall(Destination destination, ICtiController controller, NameValueCollection properties, SortedList<ConversationExtraData, Object> userData)
        {
            return MakeCall(destination, controller, properties, userData, false);
        }

        /// <summary>
        /// Places a call. For an agent destination whose address is not the literal customer, an
        /// existing call on that device may be reused by moving it into a new conversation and
        /// sending a re-INVITE; otherwise a new SipCall is made from the raw URI. Errors return a
        /// failure result, and dialer requests give back their counted channel.
        /// </summary>
        public ConversationResult MakeCall(Destination destination, ICtiController controller, NameValueCollection properties, SortedList<ConversationExtraData, Object> userData, bool allowConversationReuse)
        {
            SipCall sipcall = null;

            try
            {
                try
                {
                    Monitoring.Log(string.Format("Makecall to {0} with address {1} for {2} role", destination.RawValue, destination.Address, destination.Role), "UACore");
                }
                catch
                {
                }

                // Role is a bit set; only the Agent bit matters here.
                if (((Int32)destination.Role & (Int32)ResourceRole.Agent) == (Int32)ResourceRole.Agent)
                {
                    if (destination.Address == null || destination.Address != "customer")
                    {
                        sipcall = GetSipCallByDeviceAddress(destination.Address);

                        if (sipcall != null)
                        {
                            SipConversation conv = sipcall.Conversation;

                            bool emptyMonoParty = false;

                            // A conversation with no parties left is always reusable.
                            if(conv != null && conv.Parties.Length == 0)
                            {
                                emptyMonoParty = true;
                            }

                            // Refusal rules by DisableAgentConversationReuse: 2 refuses always, 1
                            // unless the caller allows reuse, 0 or below only a dying call; a
                            // monitoring conversation is never refused. Example: setting 1, reuse
                            // not allowed, agent already in a call: the
                            // already-an-agent-connection error.
                            if (!emptyMonoParty && (
                                m_Settings.DisableAgentConversationReuse == 2
                                || (m_Settings.DisableAgentConversationReuse == 1 && !allowConversationReuse)
                                || (m_Settings.DisableAgentConversationReuse <= 0 && sipcall.Dying)
                            ))
                            {
                                if (!sipcall.Conversation.IsMonitoringConversation)
                                {
                                    // The dialer had counted a channel for this request; it is
                                    // given back because no call is made.
                                    if (destination.DialerRequest && !String.IsNullOrEmpty(destination.ResourceId))
                                    {
                                        Monitoring.Log(String.Format("{0} {1} ({2})-D", destination.ResourceId, -1, sipcall.ID), "LinesCounter");
                                        m_Devices.ModifyOutboundChannelCounter(destination.ResourceId, -1, 0);
                                    }

                                    return new ConversationResult(ResultCode.Error, "There is already an agent connection");
                                }
                            }

                            // Reuse: the call becomes visible and alive again. If the old
                            // conversation still has other parties not all on hold, the agent
                            // party is cleared from a monitoring conversation or put on system
                            // hold otherwise, before a new conversation starts on the same call.
                            if (emptyMonoParty | allowConversationReuse || m_Settings.DisableAgentConversationReuse <= 0 || sipcall.Conversation.IsMonitoringConversation)
                            {
                                sipcall.Hidden = false;
                                sipcall.Dying = false;

                                SipConversation oldconv = sipcall.Conversation;
                                SipParty oldparty = oldconv.SipParties[sipcall];

                                if (oldconv.Parties.Length > 1 && !oldconv.IsHoldingEveryone(oldparty))
                                {
                                    if (oldconv.IsMonitoringConversation)
                                    {
                                        oldconv.Clear(oldparty);
                                    }
                                    else
                                    {
                                        oldconv.SystemHold(oldparty);
                                    }
                                }

                                SipConversation nconv = sipcall.InitNewConversation(controller, false) as SipConversation;
                                // The new conversation gets exactly the requested properties and,
                                // when userData is given, exactly that user data.
                                nconv.Properties.Clear();

                                for (int i = 0; i < properties.Count; i++)
                                {
                                    nconv.Properties.Add(properties.GetKey(i), properties.Get(i));
                                }

                                if (userData != null)
                                {
                                    nconv.ClearUserData();
                                    foreach (KeyValuePair<ConversationExtraData, Object> p in userData)
                                    {
                                        nconv.SetUserData(p.Key, p.Value);
                                    }
                                }

                                // The answer to this re-INVITE will count as sendrecv, so the
                                // reused call ends connected rather than held.
                                sipcall.ForceSendRcv = true;
                                // The re-INVITE carries the new conversation's properties and no
                                // SDP.
                                sipcall.Dialog.SendInvite(null, nconv.Properties);

                                return new ConversationResult(nconv);
                            }
                        }
                    }
                }
                //Here: new call
                SipURI uri = new SipURI(destination.RawValue);
                // New-call path, also reached when reuse did not apply or no call exists on the
                // device.
                if (uri.IsValid)
                {
                    sipcall = new SipCall(uri, destination.Role, this, controller, destination.Address, properties, userData, destination.ExternalLine, destination.DialerRequest, destination.AutoAnswer, destination.DialerRequestFlagged);
                }
                else
                {
                    // An invalid URI gives back the dialer's counted channel and returns
                    // InvalidParameter.
                    if (destination.DialerRequest && !String.IsNullOrEmpty(destination.ResourceId))
                    {
                        Monitoring.Log(String.Format("{0} {1} ({2})-E", destination.ResourceId, -1, destination.RawValue), "LinesCounter");
                        m_Devices.ModifyOutboundChannelCounter(destination.ResourceId, -1, 0);
                    }
                    return new ConversationResult(ResultCode.InvalidParameter, "Invalid uri");
                }
            }
            catch (Exception ex)
            {
                return new ConversationResult(ex);
            }
            // Reached only after a new SipCall was built.
            return new ConversationResult(sipcall.Conversation);
        }

        /// <summary>
        /// Appends URI headers: the first non-empty one gets ? unless the base already contains
        /// one, the rest get &amp;. Example: sip:a@b with x=1 and y=2 gives sip:a@b?x=1&amp;y=2;
        /// empty entries are skipped.
        /// </summary>
        public static string IncludeHeaders(string strBase, params string[] headers)
        {
            bool first = (strBase.IndexOf('?') >= 0);
            for (int i = 0; i < headers.Length; i++)
            {
                if (!String.IsNullOrEmpty(headers[i]))
                {
                    if (first)
                    {
                        strBase += "&" + headers[i];
                    }
                    else
                    {
                        strBase += "?" + headers[i];
                        first = true;
                    }
                }
            }
            return strBase;
        }

        public ICtiController GetController(ICtiConversation conversation)
        {
            return m_ControllerMaster.GetController(conversation);
        }

        public IRegistrationHandler RegistrationHandler
        {
            get { return m_Registrar; }
        }
        public ICtiController[] Controllers
        {
            get { return m_ControllerMaster.Controllers; }
        }

        /// <summary>
        /// Returns the user part when the destination is for this server: the host is one of its
        /// domains and the port is absent or equals a channel's public or private port. Invalid or
        /// foreign URIs give null.
        /// </summary>
        public string InternalDestination(string destination)
        {
            try
            {
                SipURI uri = new SipURI(destination);

                if (!uri.IsValid)
                {
                    return null;
                }

                if (m_Settings.IsValidDomain(uri.Host))
                {
                    for (int i = 0; i < m_Settings.Channels.Length; i++)
                    {
                        // A port of 0 or less matches the first channel, so any port-less URI of a
                        // valid domain passes as long as one channel exists.
                        if (uri.Port <= 0 || m_Settings.Channels[i].PublicPort == uri.Port || m_Settings.Channels[i].PrivatePort == uri.Port)
                        {
                            return uri.User;
                        }
                    }

                    return null;
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        public bool IsGatewayRelated(string address)
        {
            return m_Devices.IsGatewayRelated(address);
        }

        /// <summary>
        /// Treats the party as a SipParty; Devices decides from its resource id.
        /// </summary>
        public bool IsInboundAllowed(ICtiParty party)
        {
            string resourceId = null;

            resourceId = (party as SipParty).ResourceId;

            return m_Devices.IsInboundAllowed(resourceId);
        }

        /// <summary>
        /// Resolves a registration id to its current binding. An unknown canonical form is retried
        /// without the default port, :5060 for plain SIP and :5061 for secure, so an id written
        /// with the default port also finds a binding stored without it. Still unknown is logged
        /// and null or empty is returned.
        /// </summary>
        public string UriByRegistrationId(string registrationId)
        {
            SipURI uri = new SipURI(registrationId);

            string retval = m_Registrar.BindingFromRegisteredDestination(uri.CanonicalForm);

            if (string.IsNullOrEmpty(retval))
            {
                if (uri.Port == 5060 && !uri.Secure)
                {
                    retval = m_Registrar.BindingFromRegisteredDestination(uri.CanonicalForm.Replace(":5060", string.Empty));
                }
                else if (uri.Port == 5061 && uri.Secure)
                {
                    retval = m_Registrar.BindingFromRegisteredDestination(uri.CanonicalForm.Replace(":5061", string.Empty));
                }
                if (string.IsNullOrEmpty(retval))
                {
                    Monitoring.Log(string.Format("Could not find a device with registrationId = {0}, used canonical form is {1}", registrationId, uri.CanonicalForm), "UACore");

                    try
                    {
                        List<string> bindings = new List<string>();

                        for (int i = 0; i < m_Registrar.Count; i++)
                        {
                            bindings.Add(m_Registrar[i].AddressOfRecord);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return retval;
        }
        public string RegistrationIdByUri(string binding)
        {
            return m_Registrar.RegisteredDestinationFromBinding(binding);
        }
        /// <summary>
        /// A device without a registration id is addressed by its own id; otherwise its
        /// registration id is resolved through the registrar.
        /// </summary>
        public string UriByAssociationId(string associationId)
        {
            Device dv = m_Devices.GetDeviceFromAssociationId(associationId);
            if (dv != null)
            {
                if (String.IsNullOrEmpty(dv.RegistrationId))
                {
                    return dv.ID;
                }
                else
                {
                    return UriByRegistrationId(dv.RegistrationId);
                }
            }
            else
            {
                Monitoring.Log(String.Format("Could not find a device with associationId = {0}", associationId), "UACore");
                return null;
            }
        }
        /// <summary>
        /// Returns the id itself when it names a phone, otherwise the user part of it read as a SIP
        /// URI, and null when parsing throws.
        /// </summary>
        public string PhoneExists(string stationShortId)
        {
            try
            {
                Phone ph = m_Devices.GetPhone(stationShortId);

                if (ph != null)
                {
                    return stationShortId;
                }
                else
                {
                    SipURI k = new SipURI(stationShortId);
                    return k.User;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Keeps the validator while its assembly-qualified name starts with the configured
        /// setting; otherwise builds one by reflection and calls Init with the settings. An unknown
        /// type or any failure leaves null and is logged.
        /// </summary>
        private ZalriRex.ApplicationServer.IAgentStationValidator Validator
        {
            get
            {
                if(m_validator != null && m_validator.GetType().AssemblyQualifiedName.StartsWith(m_Settings.DynamicAgentStationValidator, StringComparison.InvariantCultureIgnoreCase))
                {
                    return m_validator;
                }

                try
                {
                    Type t = Type.GetType(m_Settings.DynamicAgentStationValidator);
                    if(t != null)
                    {
                        m_validator = Activator.CreateInstance(t) as IAgentStationValidator;
                        m_validator.Init(Settings);

                        return m_validator;
                    }
                    else
                    {
                        m_validator = null;
                        Monitoring.Log(String.Format("{0} type is incorrect", m_Settings.DynamicAgentStationValidator), "UACore");
                    }
                }
                catch(Exception ex)
                {
                    m_validator = null;
                    Monitoring.Log(ex.ToString(), "UACore");
                }
                return null;
            }
        }

        /// <summary>
        /// Binds an association id to a station. A configured phone is matched to a device by its
        /// address as registration id, then canonical registration id, then device id, then
        /// canonical device id; the first hit gets the dynamic association, index update, phone
        /// location, keep-open flag and the phone's user agent. Without a device, wasFound is false
        /// and the phone location is returned.
        /// </summary>
        public string SetAssociationId(string stationShortId, string associationId, out bool wasFound, bool ignoreValidation)
        {
            Monitoring.Log(String.Format("Setting association id {0} -> {1}", associationId, stationShortId), "UACore");
            Phone p = m_Devices.GetPhone(stationShortId);

            Device dv = null;
            if (p != null)
            {
                Monitoring.Log(String.Format("Phone {0} is located at {1}", p.ShortCode, p.ComputedLocationId), "UACore");
                dv = m_Devices.GetDeviceFromRegistrationId(p.Address);

                if (dv != null)
                {
                    dv.AssociationIdIsDynamic = true;
                    dv.AssociationId = associationId;
                    m_Devices.UpdateAssociationIdIndex(dv);
                    dv.Location = p.ComputedLocationId;
                    // The connection is kept open only for phones marked KeepConnected that are
                    // not integrated softphones.
                    dv.KeepConnectionOpened = p.KeepConnected && !p.IntegratedSoftphone;
                    // The configured user agent is applied only for phones that do not register
                    // and only when the device has none yet.
                    if (!p.Register && !String.IsNullOrEmpty(p.UserAgent) && String.IsNullOrEmpty(dv.UserAgent))
                    {
                        dv.UserAgent = p.UserAgent;
                    }
                }
                else
                {
                    dv = m_Devices.GetDeviceFromRegistrationId(InternalGetCanonicalSipUri(p.Address));
                    if (dv != null)
                    {
                        dv.AssociationIdIsDynamic = true;
                        dv.AssociationId = associationId;
                        m_Devices.UpdateAssociationIdIndex(dv);
                        dv.Location = p.ComputedLocationId;
                        dv.KeepConnectionOpened = p.KeepConnected && !p.IntegratedSoftphone;
                        if (!p.Register && !String.IsNullOrEmpty(p.UserAgent) && String.IsNullOrEmpty(dv.UserAgent))
                        {
                            dv.UserAgent = p.UserAgent;
                        }
                    }
                    else
                    {
                        dv = m_Devices.GetDeviceById(p.Address);
                        if (dv != null)
                        {
                            dv.AssociationIdIsDynamic = true;
                            dv.AssociationId = associationId;
                            m_Devices.UpdateAssociationIdIndex(dv);
                            dv.Location = p.ComputedLocationId;
                            dv.KeepConnectionOpened = p.KeepConnected && !p.IntegratedSoftphone;
                            if (!p.Register && !String.IsNullOrEmpty(p.UserAgent) && String.IsNullOrEmpty(dv.UserAgent))
                            {
                                dv.UserAgent = p.UserAgent;
                            }
                        }
                        else
                        {
                            dv = m_Devices.GetDeviceById(InternalGetCanonicalSipUri(p.Address));
                            if (dv != null)
                            {
                                dv.AssociationIdIsDynamic = true;
                                dv.AssociationId = associationId;
                                m_Devices.UpdateAssociationIdIndex(dv);
                                dv.Location = p.ComputedLocationId;
                                dv.KeepConnectionOpened = p.KeepConnected && !p.IntegratedSoftphone;
                                if (!p.Register && !String.IsNullOrEmpty(p.UserAgent) && String.IsNullOrEmpty(dv.UserAgent))
                                {
                                    dv.UserAgent = p.UserAgent;
                                }
                            }
                            else
                            {
                                // The association is kept on the phone through
                                // AddPhoneAssociationId since no device exists for it.
                                m_Devices.AddPhoneAssociationId(p, associationId);
                                Monitoring.Log(String.Format("Device with addresss {0} could not be found!", p.Address), "UACore");
                                wasFound = false;
                                return p.ComputedLocationId;
                            }
                        }
                    }
                }
            }
            else
            {
                // No configured phone: the id itself is tried as registration id, then as device
                // id.
                dv = m_Devices.GetDeviceFromRegistrationId(stationShortId);
                if (dv != null)
                {
                    dv.AssociationIdIsDynamic = true;
                    dv.AssociationId = associationId;
                    m_Devices.UpdateAssociationIdIndex(dv);
                }
                else
                {
                    dv = m_Devices.GetDeviceById(stationShortId);
                    if (dv != null)
                    {
                        dv.AssociationIdIsDynamic = true;
                        dv.AssociationId = associationId;
                        m_Devices.UpdateAssociationIdIndex(dv);
                    }
                    else if (ignoreValidation)
                    {
                        // With ignoreValidation an external gateway device is created: the gateway
                        // URI format for the fixed default location gets the station id as {0}, a
                        // request toward it is built over the best UDP channel, and Devices
                        // returns or creates the matching device.
                        SipURI u = new SipURI(String.Format(GetResourceUri(ResourceRole.Gateway, "defaultlocation+++++++++++++++++"), stationShortId));
                        dv = m_Devices.GetOrCreate(SipRequest.FromUri(u, Settings, GetBestChannel(u, true), DefaultOriginator));
                        dv.AssociationIdIsDynamic = true;
                        dv.AssociationId = associationId;
                        m_Devices.UpdateAssociationIdIndex(dv);
                        dv.ExternalLine = true;
                        dv.AdminExternal = true;
                        dv.Location = "defaultlocation+++++++++++++++++";
                    }
                    else if(!string.IsNullOrEmpty(m_Settings.DynamicAgentStationValidator))
                    {
                        // Otherwise a configured validator may approve the station and the same
                        // external device is created; a refusal or an exception is only logged.
                        if(Validator != null)
                        {
                            try
                            {
                                if(Validator.Validate(stationShortId))
                                {
                                    SipURI u = new SipURI(String.Format(GetResourceUri(ResourceRole.Gateway, "defaultlocation+++++++++++++++++"), stationShortId));
                                    dv = m_Devices.GetOrCreate(SipRequest.FromUri(u, Settings, GetBestChannel(u, true), DefaultOriginator));
                                    dv.AssociationIdIsDynamic = true;
                                    dv.AssociationId = associationId;
                                    m_Devices.UpdateAssociationIdIndex(dv);
                                    dv.ExternalLine = true;
                                    dv.AdminExternal = true;
                                    dv.Location = "defaultlocation+++++++++++++++++";
                                }
                                else
                                {
                                    Monitoring.Log(string.Format("Validation failed for {0}!", stationShortId), "UACore");
                                }
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(ex.ToString(), "UACore");
                            }
                        }
                    }
                    else
                    {
                        Monitoring.Log(String.Format("Device with registration {0} could not be found!", stationShortId), "UACore");
                    }
                }
            }

            // Any device found or created yields wasFound true and its location.
            if (dv != null)
            {
                wasFound = true;
                return dv.Location;
            }
            else
            {
                wasFound = false;
                return null;
            }
        }
        /// <summary>
        /// Undoes an association: kills a hidden call on that address, drops any association kept
        /// on a phone, cleans the device's association and clears its dynamic flag.
        /// </summary>
        public void RemoveAssociationId(string associationId)
        {
            SipCall sc = GetSipCallByDeviceAddress(associationId);
            if (sc != null)
            {
                // Only a hidden call is killed; a visible one stays.
                if (sc.Hidden)
                {
                    sc.Kill();
                }
            }
            m_Devices.RemovePhoneAssociationId(associationId);

            Device dv = m_Devices.GetDeviceFromAssociationId(associationId);
            if (dv != null)
            {
                try
                {
                    // Cleaning errors are ignored so the dynamic flag is still cleared.
                    Devices.CleanAssociation(dv);
                }
                catch
                {
                }

                if (dv.AssociationIdIsDynamic)
                {
                    dv.AssociationIdIsDynamic = false;
                }
            }
        }

        /// <summary>
        /// Lets the party adopt the agent identity; when that changes its device id, Devices
        /// re-indexes the party from the old id.
        /// </summary>
        public void EnsureAgent(ICtiParty party, string associationId, string monitoringUniqueId)
        {
            SipParty sp = party as SipParty;

            string old = sp.DeviceId;

            string retDeviceId = sp.EnsureAgent(associationId, monitoringUniqueId);

            if (retDeviceId != null)
            {
                m_Devices.UpdateDeviceId(old, retDeviceId, sp);
            }
        }

        public string GetAssociationId(string registrationId)
        {
            return GetAssociationId(registrationId, false);
        }

        /// <summary>
        /// Same fallbacks as UriByRegistrationId: canonical form, then without the default port,
        /// then, when asked, as device id.
        /// </summary>
        public string GetAssociationId(string registrationId, bool searchByDeviceId)
        {
            SipURI uri = new SipURI(registrationId);
            Device dv = m_Devices.GetDeviceFromRegistrationId(uri.CanonicalForm);
            if (dv != null)
            {
                return dv.AssociationId;
            }
            else
            {
                if (uri.Port == 5060 && !uri.Secure)
                {
                    dv = m_Devices.GetDeviceFromRegistrationId(uri.CanonicalForm.Replace(":5060", string.Empty));
                }
                else if (uri.Port == 5061 && uri.Secure)
                {
                    dv = m_Devices.GetDeviceFromRegistrationId(uri.CanonicalForm.Replace(":5061", string.Empty));
                }
                if (dv != null)
                {
                    return dv.AssociationId;
                }
                else
                {
                    if (searchByDeviceId && dv == null)
                    {
                        dv = m_Devices.GetDeviceById(uri.CanonicalForm);
                        if (dv != null)
                        {
                            return dv.AssociationId;
                        }
                    }
                }
            }

            return null;
        }

        public int GetOutboundPrivateLines(string locationId)
        {
            return m_Devices.GetOutboundPrivateLines(locationId);
        }

        public int GetPrivateLines(string locationId)
        {
            return m_Devices.GetPrivateLines(locationId);
        }

        /// <summary>
        /// Empty results are logged; SetAssociationId uses the value as a format string.
        /// </summary>
        public string GetResourceUri(ResourceRole role, string location)
        {
            string retval = m_Devices.GetResourceUri(role, location);

            if (String.IsNullOrEmpty(retval))
            {
                Monitoring.Log(String.Format("GetResourceUri returned null value for {0} at {1}", role, location), "UACore");
            }

            return retval;
        }

        /// <summary>
        /// Picks an outbound gateway URI for location and carrier and returns its resource id;
        /// empty results are logged.
        /// </summary>
        public string GetOutboundGateway(string location, string carrier, out string resourceId)
        {
            string retval = m_Devices.GetOutboundGatewayUri(location, carrier, out resourceId);

            if (String.IsNullOrEmpty(retval))
            {
                Monitoring.Log(String.Format("GetOutboundGatewayUri returned null value on {0} - {1}", location, carrier), "UACore");
            }

            return retval;
        }

        public int CurrentResourceFailed(ResourceRole role, string location, string deviceId)
        {
            return m_Devices.CurrentResourceFailed(role, location, deviceId);
        }

        public int IncrementDialingCounter(string resourceId)
        {
            // Counts one more outbound channel in use for the resource.
            return Devices.ModifyOutboundChannelCounter(resourceId, 1, 0);
        }

        /// <summary>
        /// Builds a SUBSCRIBE for the resource and sends it through Process, which starts a client
        /// transaction.
        /// </summary>
        public void InitiateSubscription(string subscriptionId, string resource, string eventType, int validity)
        {
            SipRequest req = Subscription.GetSubscriptionInitiatorRequest(subscriptionId, new SipURI(resource), m_Settings, eventType, validity, this);
            Process(req);
        }

        /// <summary>
        /// Substring search over the comma-joined SupportedEventPackages text.
        /// </summary>
        private bool SupportsEventPackage(string eventName)
        {
            return UACore.SupportedEventPackages.Contains(eventName);
        }

        /// <summary>
        /// A subscription inside an INVITE dialog shares that dialog; otherwise it forms its own
        /// from request and answer. A duplicate key is logged, the stored entry stays and the new
        /// object is still returned.
        /// </summary>
        public SipSubscribeDialog CreateSubscribeDialog(SipRequest subscribeRequest, SipResponse subscribeResponse)
        {
            SipDialog easydlg = GetDialog(subscribeRequest, subscribeResponse);
            SipSubscribeDialog p = null;

            if (easydlg != null)
            {
                p = new SipSubscribeDialog(easydlg);
            }
            else
            {
                p = new SipSubscribeDialog(this, subscribeRequest, subscribeResponse);
            }

            Lock(m_SubscribeDialogs, "A69DD110-C859-4C99-B4FF-6774B7302980", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
            try
            {
                if (m_SubscribeDialogs.ContainsKey(p.Key))
                {
                    Monitoring.Log(String.Format("Subscribe dialog {0} already in  collection while handling CreateSubscribeDialog", p.Key), MonitoringLevel.Warning);
                }
                else
                {
                    m_SubscribeDialogs.Add(p.Key, p);
                }
            }
            finally
            {
                Unlock(m_SubscribeDialogs, "A69DD110-C859-4C99-B4FF-6774B7302980");
            }

            return p;
        }

        /// <summary>
        /// Handles a NOTIFY that arrives before the SUBSCRIBE answer: searches unfinished client
        /// SUBSCRIBE transactions for one matching it, builds the subscribe dialog from that pair,
        /// registers it and processes the notification. Returns null when none matches.
        /// </summary>
        public SipSubscribeDialog CreateSubscribeDialog(SipRequest notifyRequest)
        {
            SipClientNonInviteTransaction rtrans = null;
            SipSubscribeDialog sub = null;

            Lock(m_ClientTransactions, "B0432BAA-5B64-4E0E-9258-50F00F33A614", "ZalriRex.SipServer.UACore.m_ClientTransactions");
            try
            {
                for (int i = 0; i < m_ClientTransactions.Count; i++)
                {
                    rtrans = m_ClientTransactions.Values[i] as SipClientNonInviteTransaction;
                    if (rtrans != null)
                    {
                        if (!rtrans.IsCompleted)
                        {
                            if (rtrans.InitialRequest.RequestLine.Method == SipRequest.Method.SUBSCRIBE)
                            {
                                if (SipSubscribeDialog.Match(rtrans.InitialRequest, notifyRequest))
                                {
                                    sub = new SipSubscribeDialog(this, rtrans.InitialRequest, notifyRequest);
                                    break;
                                }
                            }
                        }
                    }

                }
            }
            finally
            {
                Unlock(m_ClientTransactions, "B0432BAA-5B64-4E0E-9258-50F00F33A614");
            }

            if (sub != null)
            {
                Lock(m_SubscribeDialogs, "29036017-3BCB-4497-95C2-B0E98DB9C97F", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
                try
                {
                    if (m_SubscribeDialogs.ContainsKey(sub.Key))
                    {
                        Monitoring.Log(String.Format("Subscribe dialog {0} already in  collection while handling CreateSubscribeDialog", sub.Key), MonitoringLevel.Warning);
                    }
                    else
                    {
                        m_SubscribeDialogs.Add(sub.Key, sub);
                    }
                }
                finally
                {
                    Unlock(m_SubscribeDialogs, "29036017-3BCB-4497-95C2-B0E98DB9C97F");
                }
            }

            if (sub != null)
            {
                // rtrans still points at the matching transaction because the loop broke on it.
                sub.ProcessNotification(rtrans.InitialRequest, notifyRequest);
            }

            return sub;
        }

        /// <summary>
        /// Subscribe dialog lookups compute the id from the message, or from request and answer,
        /// and return null when none can be formed.
        /// </summary>
        public SipSubscribeDialog GetSubscribeDialog(SipRequest subscribeRequest, SipResponse subscribeResponse)
        {
            Lock(m_SubscribeDialogs, "8CE9F063-184C-4BE2-81CA-89DBF5D3494C", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
            try
            {
                string hash = SipSubscribeDialog.GetDialogId(subscribeRequest, subscribeResponse);

                if (hash == null)
                {
                    return null;
                }

                SipSubscribeDialog retval = null;

                m_SubscribeDialogs.TryGetValue(hash, out retval);

                return retval;
            }
            finally
            {
                Unlock(m_SubscribeDialogs, "8CE9F063-184C-4BE2-81CA-89DBF5D3494C");
            }
        }
        public SipSubscribeDialog GetSubscribeDialog(SipRequest notifyRequest)
        {
            Lock(m_SubscribeDialogs, "FE66AD1F-90D8-48B6-B49C-B35765FE9D94", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
            try
            {
                string hash = SipSubscribeDialog.GetDialogId(notifyRequest);

                if (hash == null)
                {
                    return null;
                }

                SipSubscribeDialog retval = null;

                m_SubscribeDialogs.TryGetValue(hash, out retval);

                return retval;
            }
            finally
            {
                Unlock(m_SubscribeDialogs, "FE66AD1F-90D8-48B6-B49C-B35765FE9D94");
            }
        }

        /// <summary>
        /// Removes a subscribe dialog; an unknown key is only logged.
        /// </summary>
        public void SubscribeDialogTerminated(SipSubscribeDialog dialog)
        {
            Lock(m_SubscribeDialogs, "6CF2FBA9-11B2-461C-8954-88C9046A38BC", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
            try
            {
                if (m_SubscribeDialogs.ContainsKey(dialog.Key))
                {
                    m_SubscribeDialogs.Remove(dialog.Key);
                }
                else
                {
                    Monitoring.Log(String.Format("Could not find subscribe dialog {0} in  collection while handling DialogTerminated", dialog.Key), MonitoringLevel.Warning);
                }
            }
            finally
            {
                Unlock(m_SubscribeDialogs, "6CF2FBA9-11B2-461C-8954-88C9046A38BC");
            }
        }
        /// <summary>
        /// Subscription start and end are reported to the default controller.
        /// </summary>
        public void SubscriptionAdded(Subscription sub)
        {
            m_ControllerMaster.GetController(null).EvtSubscriptionInitiated(sub);
        }
        public void SubscriptionTerminated(Subscription sub)
        {
            m_ControllerMaster.GetController(null).EvtSubscriptionTerminated(sub);
        }

        /// <summary>
        /// For refer subscriptions: a non-SIP Refer-To ends the subscription; otherwise a
        /// successful, failed or denied state reports the transfer outcome for the call on the
        /// subscription's dialog. Every notification is then passed to the controller.
        /// </summary>
        public void NotificationReceived(Subscription sub)
        {
#pragma warning disable 612
            if (sub.EventPackageHandler is ReferEventHandler)
            {
                ReferEventHandler eventhandler = (sub.EventPackageHandler as ReferEventHandler);

                if (!eventhandler.IsReferingToSip)
                {
                    sub.Terminate();
                }
                else
                {
                    SipCall c = GetSipCall(sub);

                    if (c != null)
                    {
                        if (c.Conversation != null)
                        {
                            if (eventhandler.StateSuccessful)
                            {
                                TransferSucceeded(c);
                            }
                            else if (eventhandler.StateFailed || eventhandler.StateDenied)
                            {
                                TransferFailed(c);
                            }
                        }
                    }
                }
            }
#pragma warning restore 612
            m_ControllerMaster.GetController(null).EvtNotificationReceived(sub);
        }

        /// <summary>
        /// Completes a transfer registered for the call's conversation. A hold-server party is
        /// cleared with 409 first. Muting and monitoring calls stop there and leave the entry;
        /// otherwise the subscription is notified as successful and ended, the transfer and muting
        /// entries are removed, and the conversation is told.
        /// </summary>
        public void TransferSucceeded(SipCall call)
        {
            Subscription sub = null;

            Lock(m_Transfers, "845E1B63-6CC1-4277-A0B6-6C624689C56F", "ZalriRex.SipServer.UACore.m_Transfers");
            try
            {
                if (m_Transfers.TryGetValue(call.Conversation.Id, out sub))
                {
                    Monitoring.Log(String.Format("In transfer succeeded from call {0} with state {1}, partystate {2} and role {3}", call.ID, call.State, call.PartyState, call.Type), "CRDefaultController", MonitoringLevel.Important);

                    ICtiParty partyToClear = null;
                    // If several parties are hold servers, the last one found is cleared.
                    foreach (ICtiParty p in call.Conversation.AllParties)
                    {
                        if (p.IsRoleHoldServer)
                        {
                            partyToClear = p;
                        }
                    }

                    if (partyToClear != null)
                    {
                        call.Conversation.Clear(partyToClear, 409);
                    }

                    if ((call.Type & CallType.Muting) == CallType.Muting || (call.Type & CallType.Monitoring) == CallType.Monitoring)
                    {
                        return;
                    }

                    if (sub != null)
                    {
#pragma warning disable 612
                        (sub.EventPackageHandler as ReferEventHandler).StateSuccessful = true;
#pragma warning restore 612
                        sub.Notify();
                        sub.Terminate();
                    }

                    m_Transfers.Remove(call.Conversation.Id);

                    // m_MutingTransfers maps source to target; this removes an entry keyed by this
                    // conversation, then one whose value is it.
                    m_MutingTransfers.Remove(call.Conversation.Id);
                    int idx = m_MutingTransfers.IndexOfValue(call.Conversation.Id);
                    if (idx >= 0)
                    {
                        m_MutingTransfers.RemoveAt(idx);
                    }

                    call.Conversation.EvtTransferSucceeded();
                }
            }
            finally
            {
                Unlock(m_Transfers, "845E1B63-6CC1-4277-A0B6-6C624689C56F");
            }
        }
        /// <summary>
        /// Failure path: notifies the subscription as failed, removes the transfer and muting
        /// entries and tells the conversation. A conversation without a transfer entry is left
        /// untouched.
        /// </summary>
        public void TransferFailed(SipCall call)
        {
            Subscription sub = null;

            string id = call.Conversation.Id;

            Lock(m_Transfers, "13AA5D3F-95F6-4AF0-8391-4C70B60576AA", "ZalriRex.SipServer.UACore.m_Transfers");
            try
            {
                if (m_Transfers.TryGetValue(id, out sub))
                {
                    if (sub != null)
                    {
#pragma warning disable 612
                        (sub.EventPackageHandler as ReferEventHandler).StateFailed = true;
#pragma warning restore 612
                        sub.Notify();
                        sub.Terminate();
                    }

                    m_Transfers.Remove(id);

                    m_MutingTransfers.Remove(id);
                    int idx = m_MutingTransfers.IndexOfValue(id);
                    if (idx >= 0)
                    {
                        m_MutingTransfers.RemoveAt(idx);
                    }
                    call.Conversation.EvtTransferFailed();
                }
            }
            finally
            {
                Unlock(m_Transfers, "13AA5D3F-95F6-4AF0-8391-4C70B60576AA");
            }
        }
        /// <summary>
        /// Opens a pending transfer with no subscription yet; a repeat is ignored.
        /// </summary>
        public void AddTransferAssociation(string conversationId)
        {
            Lock(m_Transfers, "16DAA30A-535D-4293-B981-A2D43C373E05", "ZalriRex.SipServer.UACore.m_Transfers");
            try
            {
                if (!m_Transfers.ContainsKey(conversationId))
                {
                    m_Transfers.Add(conversationId, null);
                }
            }
            finally
            {
                Unlock(m_Transfers, "16DAA30A-535D-4293-B981-A2D43C373E05");
            }
        }
        /// <summary>
        /// Links a source conversation to a target and opens a pending entry for the target; Add
        /// throws when either id is already present.
        /// </summary>
        public void AddTransferAssociation(string fromConversationId, string toConversationId)
        {
            Lock(m_Transfers, "A347C38F-6AF3-4356-B757-466113B3542F", "ZalriRex.SipServer.UACore.m_Transfers");
            try
            {
                m_MutingTransfers.Add(fromConversationId, toConversationId);

                m_Transfers.Add(toConversationId, null);
            }
            finally
            {
                Unlock(m_Transfers, "A347C38F-6AF3-4356-B757-466113B3542F");
            }
        }
        /// <summary>
        /// Attaches the REFER subscription: to a known entry directly, or through m_MutingTransfers
        /// to the target of a muting transfer; an unknown conversation fails and ends the
        /// subscription at once. With UseSimpleRefer the subscription reports success and ends
        /// right away instead of waiting for the transfer.
        /// </summary>
        public void AddTransferAssociation(string conversationId, Subscription subscription)
        {
            bool terminatenow = false;

            Lock(m_Transfers, "5EF0FA81-D6F6-4888-A7A3-9BFAEAF4B27E", "ZalriRex.SipServer.UACore.m_Transfers");
            try
            {
                if (m_Transfers.ContainsKey(conversationId))
                {
                    if (subscription != null)
                    {
                        m_Transfers[conversationId] = subscription;
                    }
                }
                else
                {
                    string convId;
                    m_MutingTransfers.TryGetValue(conversationId, out convId);
                    if (!String.IsNullOrEmpty(convId))
                    {
                        m_Transfers[convId] = subscription;
                        m_MutingTransfers.Remove(conversationId);
                    }
                    else
                    {
                        terminatenow = true;
#pragma warning disable 612
                        (subscription.EventPackageHandler as ReferEventHandler).StateFailed = true;
#pragma warning restore 612
                        subscription.Terminate();
                    }
                }

                if (!terminatenow && m_Settings.UseSimpleRefer)
                {
#pragma warning disable 612
                    (subscription.EventPackageHandler as ReferEventHandler).StateSuccessful = true;
#pragma warning restore 612
                    subscription.Terminate();
                }
            }
            finally
            {
                Unlock(m_Transfers, "5EF0FA81-D6F6-4888-A7A3-9BFAEAF4B27E");
            }
        }
        /// <summary>
        /// Sends a REGISTER to the configured address and postpones the next check by 64 × T1, 32 s
        /// with T1 = 500 ms, until the answer reschedules it; with no address it only reschedules
        /// after RegistrationFrequency.
        /// </summary>
        private void CheckRegistration()
        {
            string registrationAddress = m_Settings.RegistrationAddress;
            if (String.IsNullOrEmpty(registrationAddress))
            {
                m_AskRegistration = DateTime.Now.AddSeconds(m_Settings.RegistrationFrequency);
                return;
            }
            SipRequest request = SipRegistrar.GetRegistrationRequest(new SipURI(registrationAddress), m_Settings, this);
            m_AskRegistration = DateTime.Now.AddMilliseconds(64 * m_Settings.T1);
            Process(request);
        }
        /// <summary>
        /// Chooses a channel with the wanted transport. With no destination, the first such
        /// channel. Otherwise a known device's own channel when its transport fits; failing that,
        /// the channel whose public address is closest by IpDistance to the destination host.
        /// </summary>
        public ChannelSettings GetBestChannel(SipURI destination, bool udp)
        {
            if (destination == null)
            {
                for (int i = 0; i < m_Settings.Channels.Length; i++)
                {
                    if (m_Settings.Channels[i].Udp == udp)
                    {
                        return m_Settings.Channels[i];
                    }
                }
            }
            // Reached with a null destination only when no channel of that transport exists.
            if (destination == null)
            {
                Monitoring.Log("Could not find a channel for sip!", "SipServer");
                return null;
            }
            else
            {
                Device dev = Devices.GetDeviceById(destination.CanonicalForm);
                if (dev != null && dev.ChannelId != null)
                {
                    ChannelSettings chan = m_Settings.GetChannel(dev.ChannelId);

                    if (chan.Udp == udp)
                    {
                        return chan;
                    }
                }
            }

            ChannelSettings retval = null;
            System.Net.IPAddress refip = System.Net.IPAddress.None;
            try
            {
                // A host name is resolved by DNS. If that fails, refip ends null, since TryParse
                // clears it, and the first channel of the transport is kept.
                if (!System.Net.IPAddress.TryParse(destination.Host, out refip))
                {
                    refip = System.Net.Dns.GetHostAddresses(destination.Host)[0];
                }
            }
            catch
            {
            }

            for (int i = 0; i < m_Settings.Channels.Length; i++)
            {
                if (m_Settings.Channels[i].Udp == udp)
                {
                    if (retval == null || (refip != null && SipServerSettings.IpDistance(retval.PublicAddress, refip) > SipServerSettings.IpDistance(m_Settings.Channels[i].PublicAddress, refip)))
                    {
                        retval = m_Settings.Channels[i];
                    }
                }
            }

            return retval;
        }
        /// <summary>
        /// Builds a browsable HTML trace: the module list and hash, then, by query, client
        /// transactions, server transactions, device info, or the main page with counts, registrar,
        /// transport, line usage, current conversations and the controller's trace. Variable text
        /// goes through HtmlText.
        /// </summary>
        public string TraceInfo(string query)
        {
            StringBuilder sb = new StringBuilder(512);
            sb.AppendFormat("<H1>Sip server trace information generated at {0}\n\n</H1>", DateTime.Now);

            System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            List<String> modules = new List<string>();
            foreach (System.Reflection.Assembly assem in assemblies)
            {
                object[] at = assem.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
                if (at.Length > 0)
                {
                    System.Reflection.AssemblyCompanyAttribute ct = at[0] as System.Reflection.AssemblyCompanyAttribute;
                    if (ct != null && (ct.Company.StartsWith("Belnolia", StringComparison.OrdinalIgnoreCase) || ct.Company.StartsWith("Ralvavik", StringComparison.OrdinalIgnoreCase)))
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(assem.Location);
                        if (info != null && info.FileVersion != null)
                        {
                            modules.Add(assem.GetName().Name + " " + info.FileVersion);
                        }
                        else
                        {
                            modules.Add(assem.GetName().Name);
                        }
                    }
                }
            }
            modules.Sort();
            sb.Append("<TABLE>");
            foreach (string module in modules)
            {
                sb.AppendFormat("<TR><TD>{0}</TD></TR>", module);
            }
            // Here the module hash is shown in Base64.
            sb.AppendFormat("<TR><TD>{0}</TD></TR>", Convert.ToBase64String(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.Default.GetBytes(string.Join(",", modules.ToArray())))));
            sb.Append("</TABLE>");

            // Query words are matched by substring, in this order.
            if (query.Contains("ClientTransactions"))
            {
                sb.AppendLine("<H2>Active client transactions</H2>");
                sb.Append("<TABLE>");

                List<SipClientTransaction> transitems = null;

                Lock(m_ClientTransactions, "7446B2AE-C8D8-4E00-97BE-06EC7E3D7637", "ZalriRex.SipServer.UACore.m_ClientTransactions");
                try
                {
                    // Transactions are copied under the lock and rendered from the copy.
                    transitems = new List<SipClientTransaction>(m_ClientTransactions.Values);
                }
                finally
                {
                    Unlock(m_ClientTransactions, "7446B2AE-C8D8-4E00-97BE-06EC7E3D7637");
                }

                sb.Append("<TR><TH>Date</TH><TH>Id</TH><TH>Initial</TH><TH>State</TH><TH>LastReceived</TH><TH>Valid</TH></TR>");
                for (int i = 0; i < transitems.Count; i++)
                {
                    sb.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}</TD><TD>{5}</TD></TR>", HtmlText(transitems[i].CreationTime), HtmlText(transitems[i].m_Id), HtmlText(transitems[i].InitialRequest.RequestLine), HtmlText(transitems[i].StateDescription), transitems[i].LastReceived != null ? HtmlText(transitems[i].LastReceived.Status) : String.Empty, HtmlText(transitems[i].Valid));
                }
                sb.Append("</TABLE>");

                sb.AppendLine("<A href=\"?ServerTransactions\">Server transactions</A>");
                sb.AppendLine("<A href=\"?\">Main page</A>");
                return sb.ToString();
            }
            else if (query.Contains("ServerTransactions"))
            {
                sb.AppendLine("<H2>Active server transactions</H2>");
                sb.Append("<TABLE>");

                List<SipServerTransaction> transitems = null;

                Lock(m_ServerTransactions, "DA65DC72-1389-4BEC-BE3F-59D2975E34D5", "ZalriRex.SipServer.UACore.m_ServerTransactions");
                try
                {
                    transitems = new List<SipServerTransaction>(m_ServerTransactions.Values);
                }
                finally
                {
                    Unlock(m_ServerTransactions, "DA65DC72-1389-4BEC-BE3F-59D2975E34D5");
                }

                sb.Append("<TR><TH>Date</TH><TH>Id</TH><TH>Initial</TH><TH>State</TH><TH>Valid</TH></TR>");
                for (int i = 0; i < transitems.Count; i++)
                {
                    sb.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}</TD></TR>", HtmlText(transitems[i].CreationTime), HtmlText(transitems[i].m_Id), HtmlText(transitems[i].InitialRequest.RequestLine), HtmlText(transitems[i].StateDescription), HtmlText(transitems[i].Valid));
                }
                sb.Append("</TABLE>");

                sb.AppendLine("<A href=\"?ClientTransactions\">Client transactions</A>");
                sb.AppendLine("<A href=\"?\">Main page</A>");
                return sb.ToString();
            }
            else if (query.Contains("Devices"))
            {
                sb.AppendLine("<H2>Devices</H2>");
                sb.Append(m_Devices.TraceInfo);
                sb.AppendLine("<A href=\"?\">Main page</A>");
                return sb.ToString();
            }
            else
            {
                sb.AppendLine("<H2>Active transactions</H2>");
                sb.Append("<TABLE>");
                sb.AppendFormat("<TR><TD>Client transactions</TD><TD><A href=\"?ClientTransactions\">{0}</A></TD></TR>", m_ClientTransactions.Count);
                sb.AppendFormat("<TR><TD>Server transactions</TD><TD><A href=\"?ServerTransactions\">{0}</A></TD></TR>", m_ServerTransactions.Count);
                sb.Append("</TABLE>");

                sb.AppendLine("<BR/><A href=\"?Devices\">Devices information</A>");

                sb.AppendLine("<H2>Registrar information</H2>");
                sb.Append(m_Registrar.TraceInfo);

                sb.Append(m_Transport.TraceInfo);

                sb.AppendLine("<H2>Lines in use</H2>");
                sb.Append(m_Devices.LinesUsageTraceInfo);


                sb.AppendLine("<H2>Current conversations</H2>");
                List<SipConversation> convs = null;

                LockRead(m_ConversationsSyncObject, "9DF88D37-4D66-4701-8B34-0B08D312B692", "ZalriRex.SipServer.UACore.m_Conversations");
                try
                {
                    convs = new List<SipConversation>(m_Conversations);
                }
                finally
                {
                    UnlockRead(m_ConversationsSyncObject, "9DF88D37-4D66-4701-8B34-0B08D312B692");
                }

                sb.Append("<TABLE>");
                sb.Append("<TR><TH>Date</TH><TH>ConversationId</TH><TH>Device</TH><TH>ANI</TH><TH>DNIS</TH><TH>Address</TH><TH>Location</TH><TH>Role</TH><TH>State</TH><TH>MonId</TH></TR>");
                try
                {
                    for (int c = 0; c < convs.Count; c++)
                    {
                        List<ICtiParty> parties = new List<ICtiParty>(convs[c].Parties);
                        // The conversation id is URL-encoded in the link and HTML-encoded in the
                        // page.
                        sb.AppendFormat("<TR><TD>{0} {1}</TD><TD colspan=9> <A href='?action=getConversation&id={2}'>{3}</A></TD></TR>", c, HtmlText(convs[c].CreationTime), HtmlText(System.Web.HttpUtility.UrlEncode(convs[c].Id)), HtmlText(convs[c].Id));
                        for (int p = 0; p < parties.Count; p++)
                        {
                            sb.AppendFormat("<TR><TD></TD><TD></TD><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}</TD><TD>{5}</TD><TD>{6}</TD><TD>{7}</TD></TR>",
                                HtmlText(parties[p].DeviceDescription),
                                HtmlText(parties[p].ANI),
                                HtmlText(parties[p].DNIS),
                                HtmlText(parties[p].Address),
                                HtmlText(parties[p].Location),
                                HtmlText(parties[p].Role),
                                HtmlText(parties[p].State),
                                HtmlText(parties[p].MonitorId)
                                );
                        }
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine(HtmlText(ex));
                }

                sb.Append("</TABLE>");


                sb.Append(m_ControllerMaster.GetController(null).TraceInfo);

                return sb.ToString();
            }
        }

        /// <summary>
        /// null becomes empty; anything else is HTML-encoded from its ToString.
        /// </summary>
        private static string HtmlText(object value)
        {
            return value == null ? String.Empty : System.Web.HttpUtility.HtmlEncode(value.ToString());
        }

        public bool IsDestinationValid(string destination)
        {
            try
            {
                SipURI uri = new SipURI(destination);
                if (uri != null && uri.IsValid)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Removes the first party's call up to 10 times, then drops the conversation even if
        /// parties remain.
        /// </summary>
        public void KillConversation(string id)
        {
            SipConversation conv = GetConversation(id) as SipConversation;

            if (conv != null)
            {
                int loops = 0;
                while (conv.Parties.Length > 0 && loops < 10)
                {
                    loops++;
                    conv.RemoveCall(conv.GetSipCall(conv.Parties[0]));
                }

                RemoveConversation(conv);
            }
        }

        public string GetCanonicalSipUri(string strUri)
        {
            return InternalGetCanonicalSipUri(strUri);
        }
        /// <summary>
        /// Canonical form of a valid SIP URI; otherwise the input unchanged, also when parsing
        /// throws.
        /// </summary>
        internal static string InternalGetCanonicalSipUri(string strUri)
        {
            try
            {
                SipURI uri = new SipURI(strUri);
                if (uri != null && uri.IsValid)
                {
                    return uri.CanonicalForm;
                }
            }
            catch
            {
            }

            return strUri;
        }

        /// <summary>
        /// Publishes the conversation properties as the contact's properties on the dispatcher; a
        /// null contact id is ignored.
        /// </summary>
        public void PublishContactPropertiesOnDispatcher(string contactId, System.Collections.Specialized.NameValueCollection convProperties)
        {
            if(contactId != null)
            {
                m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, contactId, Belnolia.DispatcherWellKnown.Contact.Data.Properties, convProperties);
            }
        }
    }
}
