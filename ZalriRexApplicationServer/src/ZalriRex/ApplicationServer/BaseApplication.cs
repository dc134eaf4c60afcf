using System.Net;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// An application hosted by the server: built with (IDomain, HttpDomainSettings) or without
	/// arguments, then Load, Start, ProcessRequest for each request to its path, and Unload.
	/// </summary>
	public partial class BaseApplication
	{
		private static IMonitoring s_Monitoring = new ConsoleMonitoring();

		protected SettingsCollection m_Settings = new SettingsCollection();

		public BaseApplication() { }

		public BaseApplication(IDomain domain, HttpDomainSettings domainSettings)
		{
			Domain = domain;
			DomainSettings = domainSettings;
		}

		/// <summary>The server's monitor (the console unless the server sets another).</summary>
		public static IMonitoring Monitoring
		{
			get { return s_Monitoring; }
			set { s_Monitoring = value ?? new NullMonitoring(); }
		}

		public IDomain Domain { get; protected set; }
		public HttpDomainSettings DomainSettings { get; protected set; }
		public string ApplicationID { get; private set; }
		public IApplicationDefinition Definition { get; private set; }
		public SettingsCollection Settings { get { return m_Settings; } }

		public virtual bool Load(string appID, IApplicationDefinition appDefinition)
		{
			ApplicationID = appID;
			Definition = appDefinition;
			if (appDefinition != null)
			{
				if (appDefinition.Settings != null)
					m_Settings = appDefinition.Settings;
				if (Domain == null)
					Domain = appDefinition.Domain;
			}
			return true;
		}

		public virtual bool Start() { return true; }

		public virtual bool Unload() { return true; }

		/// <summary>Answers a request to the application's path; the base has nothing there.</summary>
		public virtual void ProcessRequest(IHttpRequest request)
		{
			request.Reject((int)HttpStatusCode.NotFound);
		}

		public virtual bool IsAuthorized(IHttpRequest request, IUserCredentials user)
		{
			return true;
		}
	}
}
