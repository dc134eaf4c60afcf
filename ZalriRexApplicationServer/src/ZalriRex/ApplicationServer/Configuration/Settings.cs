using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriRex.ApplicationServer.Configuration
{
	public delegate void SettingsChangedDelegate(BaseSettings settings);

	/// <summary>A settings object of the server; tells when its settings were added, changed or removed.</summary>
	public partial class BaseSettings
	{
		public event SettingsChangedDelegate SettingsAdded;
		public event SettingsChangedDelegate SettingsChanged;
		public event SettingsChangedDelegate SettingsRemoved;

		public int Revision { get; protected set; }

		protected void OnSettingsAdded() { Revision++; SettingsAdded?.Invoke(this); }
		protected void OnSettingsChanged() { Revision++; SettingsChanged?.Invoke(this); }
		protected void OnSettingsRemoved() { Revision++; SettingsRemoved?.Invoke(this); }
	}

	/// <summary>The settings of one domain: its id and its shared objects.</summary>
	public partial class DomainSettings : BaseSettings
	{
		public DomainSettings(IDomain domain)
		{
			Domain = domain;
		}

		public string DomainId { get { return Domain.DomainId; } }
		public IDomain Domain { get; private set; }
	}

	/// <summary>The settings of one application: its id, type and settings.</summary>
	public partial class BaseApplicationSettings : BaseSettings, IApplicationDefinition
	{
		private readonly SettingsCollection m_Settings = new SettingsCollection();

		public BaseApplicationSettings(string applicationId, IDomain domain)
		{
			ApplicationID = applicationId;
			Domain = domain;
		}

		public string ApplicationID { get; private set; }
		public string TypeName { get; set; }
		public SettingsCollection Settings { get { return m_Settings; } }
		public IDomain Domain { get; private set; }
		public int DebugLevel { get; set; }
		public bool DebugMode { get { return DebugLevel > 0; } }

		/// <summary>The application object built from these settings, once loaded.</summary>
		public object Application { get; set; }

		/// <summary>Sets one setting and tells the listeners.</summary>
		public void SetSetting(string name, string value)
		{
			bool added = m_Settings[name] == null;
			m_Settings[name] = value;
			if (added) OnSettingsAdded(); else OnSettingsChanged();
		}

		public void RemoveSetting(string name)
		{
			m_Settings.Remove(name);
			OnSettingsRemoved();
		}
	}

	/// <summary>The settings of an application answering HTTP, with the services it offers.</summary>
	public partial class HttpApplicationSettings : BaseApplicationSettings
	{
		private readonly List<string> m_ServiceIds = new List<string>();

		public HttpApplicationSettings(string applicationId, IDomain domain) : base(applicationId, domain) { }

		public IEnumerable<string> ServiceIds { get { return m_ServiceIds; } }

		public void AddServiceId(string serviceId) { m_ServiceIds.Add(serviceId); }
	}

	/// <summary>The settings of a domain answering HTTP: its applications and its authentication.</summary>
	public partial class HttpDomainSettings : DomainSettings
	{
		private readonly List<HttpApplicationSettings> m_Applications = new List<HttpApplicationSettings>();

		public HttpDomainSettings(IDomain domain) : base(domain) { }

		/// <summary>Identifies the callers of the domain's requests; null until an application installs one.</summary>
		public IAuthenticationProvider AuthenticationProvider { get; set; }

		public IEnumerable<HttpApplicationSettings> Applications { get { return m_Applications; } }

		public void AddApplication(HttpApplicationSettings application) { m_Applications.Add(application); }

		public HttpApplicationSettings GetApplicationSettings(string applicationId)
		{
			return m_Applications.FirstOrDefault(a => string.Equals(a.ApplicationID, applicationId, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The first application offering the service, or null.</summary>
		public HttpApplicationSettings GetApplicationSettingsByServiceId(string serviceId)
		{
			return m_Applications.FirstOrDefault(a => a.ServiceIds.Any(s => string.Equals(s, serviceId, StringComparison.OrdinalIgnoreCase)));
		}
	}
}
