using System.Threading;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// Runs the dialer in the application server: on Load builds the DialerEngine with the domain's AdminAccess and
	/// dispatcher, the dialer settings read from its own settings (the IDialerSettings names) and, when the setting
	/// DBConnection is given, its connection; on Start starts it and dials every second; on Unload disposes it.
	/// </summary>
	public class DialerApplication : BaseApplication, IDialerSettings
	{
		private DialerEngine m_Engine;
		private Timer m_DialTimer;

		public DialerApplication(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings) { }

		public DialerEngine Engine { get { return m_Engine; } }

		public string ContactsProviderType { get { return Settings["ContactsProviderType"]; } }
		public int MinimumDurationBeforeCancel { get { return Settings.GetInt32("MinimumDurationBeforeCancel", 0); } }
		public int DBActionDelay { get { return Settings.GetInt32("DBActionDelay", 0); } }
		public int SupInfoDelay { get { return Settings.GetInt32("SupInfoDelay", 0); } }
		public int MaxConsecutiveCongestions { get { return Settings.GetInt32("MaxConsecutiveCongestions", 0); } }
		public int CongestionDelay { get { return Settings.GetInt32("CongestionDelay", 0); } }
		public int CongestionDelayDeviation { get { return Settings.GetInt32("CongestionDelayDeviation", 0); } }

		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
			base.Load(appID, appDefinition);
			AdminAccess admin = Domain["AdminAccess"] as AdminAccess;
			if (admin == null)
			{
				Monitoring.Log("The domain has no AdminAccess", appID, MonitoringLevel.Error);
				return false;
			}
			DialerEngine.Monitoring = Monitoring;
			DBConnectionProperties connection = string.IsNullOrEmpty(Settings["DBConnection"]) ? null : DBConnectionHelper.GetDBConnectionProperties(DomainSettings, appDefinition, "DBConnection");
			DispatcherClient dispatcher = new DispatcherClient(Domain["Dispatcher"] as IDispatcher, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Cache);
			m_Engine = new DialerEngine(admin, this, DomainSettings, dispatcher, connection);
			return true;
		}

		public override bool Start()
		{
			m_Engine.Start();
			m_DialTimer = new Timer(s => m_Engine.DialIdleActivities(), null, 1000, 1000);
			Monitoring.Log("Dialer started", ApplicationID, MonitoringLevel.Information);
			return true;
		}

		public override bool Unload()
		{
			if (m_DialTimer != null)
				m_DialTimer.Dispose();
			if (m_Engine != null)
				m_Engine.Dispose();
			return base.Unload();
		}
	}
}
