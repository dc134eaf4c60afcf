using System.Linq;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.Dispatcher;

namespace ZalriRex.ACD
{
    /// <summary>
    /// Runs the ACD in the application server. Start builds it from the application's settings
    /// (instanceName, useSerializedQueues, sendQueuePositionChanged, maxWaitOverflowUsesEWT; the
    /// whole collection is handed on) with the domain's AdminAccess and dispatcher; Unload stops it.
    /// </summary>
    public class AcdApplication : BaseApplication
    {
        private ACD _Acd;

        public override bool Start()
        {
            AdminAccess admin = Domain["AdminAccess"] as AdminAccess;
            IDispatcher dispatcher = Domain["Dispatcher"] as IDispatcher;
            if (admin == null || dispatcher == null)
                return false;
            ACD.Monitoring = Monitoring;
            _Acd = new ACD(Settings["instanceName"] ?? ApplicationID, admin, dispatcher, Settings.GetBoolean("useSerializedQueues", false),
                Settings.GetBoolean("sendQueuePositionChanged", false), Settings.GetBoolean("maxWaitOverflowUsesEWT", false), null, Settings);
            Monitoring.Log("ACD started with the queues " + string.Join(", ", admin.Queues.Select(q => q.Id)), ApplicationID);
            return true;
        }

        public override bool Unload()
        {
            if (_Acd != null)
                _Acd.Stop(5000);
            _Acd = null;
            return true;
        }
    }
}
