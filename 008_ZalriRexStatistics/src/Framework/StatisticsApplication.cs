using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;

namespace ZalriRex.Statistics
{
	/// <summary>
	/// Hosts the supervision state machine in the application server: Start builds it on the domain's
	/// dispatcher and AdminAccess with the state folder of the setting "stateFolder"; Unload disposes it.
	/// </summary>
	public class StatisticsApplication : BaseApplication
	{
		public StatisticsApplication(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings) { }

		public StateMachineSupervisor Supervisor { get; private set; }

		public override bool Start()
		{
			var client = new DispatcherClient(Domain["Dispatcher"] as IDispatcher, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Cache);
			Supervisor = new StateMachineSupervisor(client, Domain["AdminAccess"] as AdminAccess, Settings["stateFolder"]);
			Supervisor.Monitoring = Monitoring;
			Monitoring.Log("Statistics supervisor started (state folder " + Settings["stateFolder"] + ")", ApplicationID, MonitoringLevel.Information);
			return true;
		}

		public override bool Unload()
		{
			if (Supervisor != null)
				Supervisor.Dispose();
			Supervisor = null;
			return true;
		}
	}
}
