using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;

namespace ZalriRex.Statistics
{
	/// <summary>
	/// Hosts the supervision state machine in the application server: Start builds it on the domain's
	/// dispatcher and AdminAccess with the state folder of the setting "stateFolder", and hands it the
	/// contact events that the parts send as the trigger @@ContactEvent on a contact's item; Unload disposes it.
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
			// Belnolia.DispatcherWellKnown.Service.WellKnown.Contact.Event: its parameter is a ZalriRex.Data event object.
			client.RegisterTriggerTarget(DispatcherItemTypes.Contact, "@@ContactEvent", (type, id, trigger, parameters) => Supervisor?.ProcessEvent(parameters));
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
