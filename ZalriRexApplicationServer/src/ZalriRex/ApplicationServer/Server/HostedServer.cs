/*
 * Hosts applications behind an HttpListener. The constructor builds the domain, its HTTP settings
 * and the dispatcher; Load creates domain objects, add-ons and applications from ServerSettings by
 * type name; Start starts them and then the listener; Stop takes them down again in reverse. A
 * background thread accepts connections and queues each to the thread pool, where Serve attaches a
 * session, wraps the request, routes it through ProcessRequest and writes the buffered response.
 * Pool threads read m_Applications while Start and Stop change it, so lookups and changes take its
 * lock. The expected order is Load, Start, Stop; Dispose calls Stop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;

namespace ZalriRex.ApplicationServer.Server
{
	/// <summary>
	/// The application server: builds the domain (with the dispatcher and the objects the
	/// settings name), the add-ons and the applications by type name, loads and starts them,
	/// serves HTTP on the listen address and hands each request to the application whose id
	/// is the first segment of its path; Stop unloads them all.
	/// </summary>
	public partial class HostedServer : IApplicationServer, IDisposable
	{
		public const string Source = "ApplicationServer";

		private readonly ServerSettings m_Settings;
		private readonly IMonitoring m_Monitoring;
		/// <summary>
		/// Keyed by name ignoring case; registering a name again replaces the earlier factory.
		/// </summary>
		private readonly Dictionary<string, IApplicationServerTypeFactory> m_TypeFactories = new Dictionary<string, IApplicationServerTypeFactory>(StringComparer.OrdinalIgnoreCase);
		private readonly List<IApplicationServerAddOn> m_AddOns = new List<IApplicationServerAddOn>();
		/// <summary>
		/// Case-insensitive keys let "/Admin/x" and "/admin/x" reach the same application. It holds
		/// only applications that loaded and, once Start has run, also started.
		/// </summary>
		private readonly Dictionary<string, BaseApplication> m_Applications = new Dictionary<string, BaseApplication>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Sessions idle longer than 20 minutes are closed the next time a request looks one up.
		/// </summary>
		private readonly HttpSessionStore m_Sessions = new HttpSessionStore(TimeSpan.FromMinutes(20));
		private HttpListener m_Listener;
		private Thread m_ListenerThread;

		public HostedServer(ServerSettings settings, IMonitoring monitoring)
		{
			m_Settings = settings;
			m_Monitoring = monitoring;
			MonitoringLevel level;
			// Parsed ignoring case, so "warning" or a list such as "Error, Warning" is accepted;
			// an absent or unparsable value leaves the monitor's own level unchanged.
			if (settings.LogLevel != null && Enum.TryParse(settings.LogLevel, true, out level))
				monitoring.LogLevel = level;
			var domain = new ApplicationDomain(settings.DomainId);
			Domain = domain;
			DomainSettings = new HttpDomainSettings(domain);
			Dispatcher = new MainDispatcher();
		}

		public IDomain Domain { get; private set; }
		public HttpDomainSettings DomainSettings { get; private set; }
		public MainDispatcher Dispatcher { get; private set; }
		public Uri BaseAddress { get { return new Uri("http://" + m_Settings.ListenAddress + ":" + m_Settings.Port + "/"); } }

		public BaseApplication GetApplication(string applicationId)
		{
			BaseApplication application;
			lock (m_Applications)
				return m_Applications.TryGetValue(applicationId, out application) ? application : null;
		}

		public void RegisterTypeFactory(string name, IApplicationServerTypeFactory factory)
		{
			lock (m_TypeFactories)
				m_TypeFactories[name] = factory;
			m_Monitoring.Log("Type factory registered: " + name, Source, MonitoringLevel.Information);
		}

		public IApplicationServerTypeFactory GetTypeFactory(string name)
		{
			IApplicationServerTypeFactory factory;
			lock (m_TypeFactories)
				return m_TypeFactories.TryGetValue(name, out factory) ? factory : null;
		}

		/// <summary>Builds the domain objects, the add-ons (OnLoad) and the applications (Load). What fails is logged and left out.</summary>
		public void Load()
		{
			// HttpSessionStore logs failing session-close handlers through this static, so it must
			// be set before any session can close.
			BaseApplication.Monitoring = m_Monitoring;
			AppDomain.CurrentDomain.SetData("Monitoring", m_Monitoring);
			AppDomain.CurrentDomain.SetData("ApplicationServer", this);

			m_Monitoring.Log("Domain " + Domain.DomainId + ": dispatcher ready", Source, MonitoringLevel.Information);
			// Stored before the configured objects, so a domain object whose key is "Dispatcher"
			// replaces it.
			Domain["Dispatcher"] = Dispatcher;
			foreach (ServerSettings.Entry entry in m_Settings.DomainObjects)
			{
				// Each entry has its own try, so a bad type is logged and the remaining entries
				// are still created, in file order.
				try
				{
					Domain[entry.Id] = CreateDomainObject(entry);
					m_Monitoring.Log("Domain object " + entry.Id + " created (" + entry.TypeName + ")", Source, MonitoringLevel.Information);
				}
				catch (Exception ex)
				{
					m_Monitoring.Log("Domain object " + entry.Id + " not created: " + Describe(ex), Source, MonitoringLevel.Error);
				}
			}

			foreach (ServerSettings.Entry entry in m_Settings.AddOns)
			{
				try
				{
					// Needs a public parameterless constructor; an add-on whose constructor or
					// OnLoad throws is never added, so Start and Stop never call it.
					var addOn = (IApplicationServerAddOn)Activator.CreateInstance(LoadType(entry.TypeName));
					addOn.OnLoad(this, entry.Args, AppDomain.CurrentDomain.BaseDirectory);
					m_AddOns.Add(addOn);
					m_Monitoring.Log("Add-on loaded: " + entry.TypeName, Source, MonitoringLevel.Information);
				}
				catch (Exception ex)
				{
					m_Monitoring.Log("Add-on " + entry.TypeName + " not loaded: " + Describe(ex), Source, MonitoringLevel.Error);
				}
			}

			foreach (ServerSettings.Entry entry in m_Settings.Applications)
			{
				try
				{
					var definition = new HttpApplicationSettings(entry.Id, Domain) { TypeName = entry.TypeName, DebugLevel = entry.DebugLevel };
					foreach (var setting in entry.Settings)
						definition.Settings[setting.Key] = setting.Value;
					foreach (string serviceId in entry.ServiceIds)
						definition.AddServiceId(serviceId);
					// The definition is registered here, before the application exists, and stays
					// registered even when the application later refuses or fails to load.
					DomainSettings.AddApplication(definition);

					BaseApplication application = CreateApplication(LoadType(entry.TypeName));
					definition.Application = application;
					// A false result keeps the application out of m_Applications, so it is never
					// started, served or unloaded.
					if (!application.Load(entry.Id, definition))
					{
						m_Monitoring.Log("Application " + entry.Id + " refused to load (" + entry.TypeName + ")", Source, MonitoringLevel.Error);
						continue;
					}
					lock (m_Applications)
						m_Applications.Add(entry.Id, application);
					m_Monitoring.Log("Application loaded: " + entry.Id + " (" + entry.TypeName + ")", Source, MonitoringLevel.Information);
				}
				catch (Exception ex)
				{
					m_Monitoring.Log("Application " + entry.Id + " not loaded: " + Describe(ex), Source, MonitoringLevel.Error);
				}
			}
		}

		/// <summary>Starts the add-ons and the applications, then listens for HTTP.</summary>
		public void Start()
		{
			foreach (IApplicationServerAddOn addOn in m_AddOns)
			{
				try
				{
					addOn.OnStart(this);
					m_Monitoring.Log("Add-on started: " + addOn.GetType().FullName, Source, MonitoringLevel.Information);
				}
				catch (Exception ex)
				{
					m_Monitoring.Log("Add-on " + addOn.GetType().FullName + " not started: " + Describe(ex), Source, MonitoringLevel.Error);
				}
			}

			// Iterates a copy because the loop removes applications that fail to start.
			foreach (KeyValuePair<string, BaseApplication> pair in m_Applications.ToList())
			{
				bool started = false;
				try
				{
					// An exception leaves started false, so an application whose Start throws is
					// removed just like one whose Start returns false.
					started = pair.Value.Start();
				}
				catch (Exception ex)
				{
					m_Monitoring.Log("Application " + pair.Key + ": " + Describe(ex), Source, MonitoringLevel.Error);
				}
				if (started)
					m_Monitoring.Log("Application started: " + pair.Key, Source, MonitoringLevel.Information);
				else
				{
					m_Monitoring.Log("Application " + pair.Key + " did not start and is left out", Source, MonitoringLevel.Error);
					lock (m_Applications)
						m_Applications.Remove(pair.Key);
				}
			}

			// The listener opens only after every application has started or been removed, so no
			// request reaches one still starting; a prefix that cannot be registered makes
			// HttpListener.Start throw out of this method.
			m_Listener = new HttpListener();
			m_Listener.Prefixes.Add(BaseAddress.ToString());
			m_Listener.Start();
			// A background thread does not keep the process alive once the foreground threads end.
			m_ListenerThread = new Thread(Listen) { Name = "HTTP listener", IsBackground = true };
			m_ListenerThread.Start();
			m_Monitoring.Log("Listening on " + BaseAddress, Source, MonitoringLevel.Information);
		}

		/// <summary>Stops listening, unloads the applications, closes the sessions and stops the add-ons.</summary>
		public void Stop()
		{
			// Null after a first Stop, so Dispose after Stop skips this block; the cleared
			// collections make the rest of a second call do nothing.
			if (m_Listener != null)
			{
				// Stopping the listener makes the blocking GetContext in Listen throw, which ends
				// that thread's loop.
				try { m_Listener.Stop(); m_Listener.Close(); }
				catch (Exception) { }
				m_Listener = null;
				m_Monitoring.Log("HTTP listener stopped", Source, MonitoringLevel.Information);
			}
			foreach (KeyValuePair<string, BaseApplication> pair in m_Applications.ToList())
			{
				try
				{
					pair.Value.Unload();
					m_Monitoring.Log("Application unloaded: " + pair.Key, Source, MonitoringLevel.Information);
				}
				catch (Exception ex)
				{
					m_Monitoring.Log("Application " + pair.Key + " unload: " + Describe(ex), Source, MonitoringLevel.Error);
				}
			}
			lock (m_Applications)
				m_Applications.Clear();
			// Sessions close after the applications have unloaded, and their SessionClosed
			// handlers run on this thread.
			m_Sessions.CloseAll();
			foreach (IApplicationServerAddOn addOn in m_AddOns)
			{
				try
				{
					addOn.OnStop(this);
					m_Monitoring.Log("Add-on stopped: " + addOn.GetType().FullName, Source, MonitoringLevel.Information);
				}
				catch (Exception ex)
				{
					m_Monitoring.Log("Add-on " + addOn.GetType().FullName + " stop: " + Describe(ex), Source, MonitoringLevel.Error);
				}
			}
			// Cleared so that a repeated Stop does not stop the add-ons twice.
			m_AddOns.Clear();
		}

		public void Dispose() { Stop(); }

		/// <summary>Hands the request to the application whose id is the first segment of the path; 404 when there is none.</summary>
		public void ProcessRequest(IHttpRequest request)
		{
			// Example: "/admin/users/1" trims to "admin/users/1", the first slash is at index 5
			// and the id is "admin". An escaped segment such as "a%20b" becomes "a b". The path
			// "/" leaves an empty id, which gets a 404.
			string path = request.Url.AbsolutePath.TrimStart('/');
			int slash = path.IndexOf('/');
			string applicationId = Uri.UnescapeDataString(slash < 0 ? path : path.Substring(0, slash));
			BaseApplication application = applicationId.Length == 0 ? null : GetApplication(applicationId);
			if (application == null)
			{
				request.Reject((int)HttpStatusCode.NotFound);
				return;
			}
			try
			{
				// With an authentication provider in the domain, the application decides from the
				// caller's credentials; a refusal gets the provider's challenge.
				IAuthenticationProvider provider = DomainSettings.AuthenticationProvider;
				// Without a provider every request goes straight to the application; with one, a
				// refusal is rejected with the status RequestAuthentication returns.
				if (provider != null && !application.IsAuthorized(request, provider.Authenticate(request)))
				{
					request.Reject(provider.RequestAuthentication(request));
					return;
				}
				application.ProcessRequest(request);
			}
			catch (Exception ex)
			{
				// Logged at Exception level with the application id as source. The 500 then
				// replaces any body the application wrote, but headers it set remain.
				m_Monitoring.Log(ex, applicationId);
				request.Reject((int)HttpStatusCode.InternalServerError);
			}
		}

		private void Listen()
		{
			// The local copy keeps the loop on the listener it started with after Stop sets
			// m_Listener to null; the loop ends when that listener stops or GetContext throws.
			HttpListener listener = m_Listener;
			while (listener != null && listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					break;
				}
				// context is declared inside the loop, so each queued callback captures its own
				// request.
				ThreadPool.QueueUserWorkItem(_ => Serve(context));
			}
		}

		private void Serve(HttpListenerContext context)
		{
			try
			{
				// A missing cookie gives a null id, for which the store creates a new session.
				Cookie cookie = context.Request.Cookies[HttpSessionStore.CookieName];
				HttpSession session = m_Sessions.Get(cookie?.Value);
				var request = new HttpRequestContext(context.Request, session);
				ProcessRequest(request);
				// Added after the application ran, so it joins the headers the application set;
				// the cookie goes out only on the request that created the session.
				if (session.IsNewSession)
					request.ResponseBuffer.Headers.Add("Set-Cookie", HttpSessionStore.CookieName + "=" + session.SessionID + "; path=/");
				m_Monitoring.Log(request.Verb + " " + request.RawURL + " -> " + request.ResponseBuffer.StatusCode, Source, MonitoringLevel.Information);
				request.ResponseBuffer.WriteTo(context.Response);
			}
			catch (Exception ex)
			{
				m_Monitoring.Log(ex, Source);
				// Setting the status fails once the response has begun; that failure is swallowed
				// so the pool thread carries on.
				try { context.Response.StatusCode = 500; context.Response.Close(); }
				catch (Exception) { }
			}
		}

		private BaseApplication CreateApplication(Type type)
		{
			// Only a public constructor taking exactly (IDomain, HttpDomainSettings) is used;
			// otherwise a public parameterless one is required.
			if (type.GetConstructor(new[] { typeof(IDomain), typeof(HttpDomainSettings) }) != null)
				return (BaseApplication)Activator.CreateInstance(type, Domain, DomainSettings);
			return (BaseApplication)Activator.CreateInstance(type);
		}

		private static object CreateDomainObject(ServerSettings.Entry entry)
		{
			Type type = LoadType(entry.TypeName);
			var settings = new SettingsCollection();
			foreach (var setting in entry.Settings)
				settings[setting.Key] = setting.Value;
			// The settings go in as a case-insensitive SettingsCollection, which a
			// NameValueCollection parameter accepts.
			if (type.GetConstructor(new[] { typeof(NameValueCollection) }) != null)
				return Activator.CreateInstance(type, settings);
			return Activator.CreateInstance(type);
		}

		private static Type LoadType(string typeName)
		{
			// Throws on an unknown name and matches ignoring case; a type outside the executing
			// assembly and mscorlib needs an assembly-qualified name such as "T, Assembly".
			return Type.GetType(typeName, true, true);
		}

		private static string Describe(Exception ex)
		{
			// Activator wraps constructor exceptions in TargetInvocationException; unwrapping logs
			// the real cause, for example "InvalidOperationException: ...", instead of the
			// wrapper.
			while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
				ex = ex.InnerException;
			return ex.GetType().Name + ": " + ex.Message;
		}
	}
}
