/*
 * Wraps the ZDK_NET softphone library behind IPhoneControl: it configures and starts one shared
 * library Context, creates one SIP account per instance, and turns library callbacks into State,
 * RegisterState, HealthDetails and quality-feedback notifications. Callers set the configuration
 * properties first and then call Init. Init activates the SDK if needed, and activation or an
 * already-active context leads to ContextThread, which starts the context, registers the account
 * and restores audio settings from the registry. Account and call callbacks then update the
 * observable properties and raise events. Answer, Hangup and Muted always act on the first active
 * call. Dispose tears everything down in four ordered steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Security;

using ZDK_NET;

namespace Belnolia.Client.Softphone
{
	/// <summary>
	/// Class that is the gateway to the ZDK phone library
	/// </summary>
	public class ZdkWrapper : IPhoneControl, INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Used only through Translate, which routes every user-visible HealthDetails text through
		/// this shared translation context.
		/// </summary>
		private static Belnolia.TranslationContext m_TranslationContext = new TranslationContext("TaltaNo");
		private static String Translate(string text) { return m_TranslationContext.Translate(text); }

		/// <summary>
		/// Static, so a later Init on any instance replaces the handler and step 4 of disposal only
		/// detaches the handler set by the most recent Init.
		/// </summary>
		private static ContextEventsHandler ZCtxEventHandler = null;
		/// <summary>
		/// Created once in the static constructor and shared by every instance; stopping it in
		/// Dispose affects all instances.
		/// </summary>
		private static Context ZContext = null;
		/// <summary>
		/// Per-instance account, null until ContextThread has started the context successfully;
		/// every call operation reaches calls through it.
		/// </summary>
		private ZDK_NET.Account ZAccount = null;
		/// <summary>
		/// Passed as the first argument of StartSDK when the SDK is not yet activated.
		/// </summary>
		private String m_ActivationCacheFile = "zdklic";
		private String m_ActivationUser = null;
		private String m_ActivationPassword = null;
		private String m_RegistrationUser = null;
		private String m_RegistrationPassword = null;
		private String m_RegistrationDomain = null;
		/// <summary>
		/// Split on ';', ',' or '|' in ContextThread; only names that exactly match an
		/// AudioVideoCodecs member survive.
		/// </summary>
		private String m_AllowedCodecs = "PCMA,G729";
		/// <summary>
		/// ProxySettings can be None, system or server;port[;user[;password]]
		/// </summary>
		private String m_ProxySettings = null; 
		private Boolean m_StunEnabled = false;
		/// <summary>
		/// Allow STUN on private addresses
		/// </summary>
		private Boolean m_StunAllowOnPrivateAddress = false;
		/// <summary>
		/// Allow STUN when the SIP sever is a private address
		/// </summary>
		private Boolean m_StunAllowWithPrivateSipServer = false;
		private String m_StunServer;
		/// <summary>
		/// A StunPort or StunRefresh of zero or less is never sent to the STUN configuration, so
		/// the library keeps its own value.
		/// </summary>
		private int m_StunPort;
		private int m_StunRefresh;
		private RPortType m_RPortType;
		/// <summary>
		/// Used for both the SIP TCP and SIP UDP ports in ContextThread, so it must be set before
		/// Init.
		/// </summary>
		protected int m_SenderPort = 5069;
		protected TransportType m_TransportType = ZDK_NET.TransportType.UDP;

		/// <summary>
		/// Starts as Undefined, so a first assignment of Undefined is ignored by the change check
		/// and raises nothing.
		/// </summary>
		protected RegisterState m_RegisterState = RegisterState.Undefined; 

		public RegisterState RegisterState
		{
			get { return m_RegisterState; }
			internal set
			{
				// Only a real change updates HealthDetails and State and notifies, so repeated
				// identical library statuses stay silent.
				if (m_RegisterState != value)
				{
					m_RegisterState = value;
					// Every state except Registered maps to State.Disconnected; the HealthDetails
					// and State setters raise their own PropertyChanged before the RegisterState
					// notification below.
					switch(m_RegisterState)
					{
						case RegisterState.Unknown:
							this.HealthDetails = Translate("Registration failure");
							this.State = State.Disconnected;
							break;
						case RegisterState.Undefined:
							HealthDetails = Translate("Not registered");
							this.State = State.Disconnected;
							break;
						case RegisterState.Registered:
							HealthDetails = Translate("Successfully registered");
							this.State = State.Connected;
							break;
						case RegisterState.Trying:
							HealthDetails = Translate("Registration in progress");
							this.State = State.Disconnected;
							break;
						case RegisterState.Unregistered:
							HealthDetails = Translate("Unregistered");
							this.State = State.Disconnected;
							break;
						case RegisterState.Unregistering:
							HealthDetails = Translate("Unregistering");
							this.State = State.Disconnected;
							break;
					}
					// PropertyChanged goes out first, then the RegisterStateChanged event with the
					// new value.
					FirePropertyChanged("RegisterState");
					if (this.RegisterStateChanged != null)
					{
						this.RegisterStateChanged(m_RegisterState);
					}
				}
			}
		}

		protected ZdkNetworkQualityFeedback m_ZdkNetworkQualityFeedback = null;
		public INetworkQualityFeedback NewtworkQualityFeedback
		{
			get { return m_ZdkNetworkQualityFeedback; }
			internal set
			{
				// The cast means only ZdkNetworkQualityFeedback instances or null can be assigned;
				// any other INetworkQualityFeedback makes it throw InvalidCastException.
				m_ZdkNetworkQualityFeedback = (ZdkNetworkQualityFeedback)value;
				FirePropertyChanged("NewtworkQualityFeedback");
			}
		}

		protected string m_HealthDetails;
		public string HealthDetails
		{
			get { return m_HealthDetails; }
			internal set
			{
				// String comparison by value, so setting the same text again does not raise
				// PropertyChanged.
				if (m_HealthDetails != value)
				{
					m_HealthDetails = value;
					FirePropertyChanged("HealthDetails");
				}
			}
		}


		protected State m_State = State.Disconnected;
		public State State
		{
			get { return m_State; }
			internal set
			{
				if (m_State != value)
				{
					m_State = value;
					FirePropertyChanged("State");
				}
			}
		}

		protected double m_MinInputLevel;
		protected double m_MinOutputLevel;

		public double MinInputLevel
		{
			get { return m_MinInputLevel; }
			set { m_MinInputLevel = value; }
		}

		public double MinOutputLevel
		{
			get { return m_MinOutputLevel; }
			set { m_MinOutputLevel = value; }
		}

		public Boolean Muted
		{
			get
			{
				try
				{
					// With no active call First throws InvalidOperationException; it is swallowed
					// and the getter reports false.
					return ZAccount.GetActiveCalls().First().Muted;
				}
				catch { }
				return false;
			}
			set
			{
				try
				{
					ZAccount.GetActiveCalls().First().Muted = value;
				}
				catch { }
				// Raised even when there was no call to mute, so bindings refresh regardless of
				// the outcome.
				FirePropertyChanged("Muted");
			}
		}

		/// <summary>
		/// Gates the verbose and info traces in this class; its level comes from the application's
		/// trace switch configuration under this name.
		/// </summary>
		static TraceSwitch m_TraceSwitch = new TraceSwitch("Belnolia.Client.Softphone", "");

		/// <summary>
		/// Helper method to set the log file
		/// </summary>
		/// <param name="logFile"></param>
		/// <param name="oldLogFile"></param>
		/// <param name="loggingLevel"></param>
		/// <param name="maxSize"></param>
		public void SetLogFile(string logFile, string oldLogFile, int loggingLevel, long maxSize)
		{
			try
			{
				if (ZContext != null)
				{
					// The int is cast to ZDK_NET.LoggingLevel without a range check; nothing is
					// logged if the static context is missing, and any library exception is only
					// traced.
					ZContext.Logger.LogOpen(logFile, oldLogFile, (ZDK_NET.LoggingLevel)loggingLevel, maxSize);
					Trace.WriteLine("Log file set to " + logFile, "ZdkControl");
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc, "ZdkControl");
			}
		}

		public String ActivationUser
		{
			get { return m_ActivationUser; }
			set { m_ActivationUser = value; }
		}
		public String ActivationPassword
		{
			get { return m_ActivationPassword; }
			set { m_ActivationPassword = value; }
		}
		public String ActivationCacheFile
		{
			get { return m_ActivationCacheFile; }
			set { m_ActivationCacheFile = value; }
		}

		public String RegistrationUser
		{
			get { return m_RegistrationUser; }
			set { m_RegistrationUser = value; }
		}
		public String RegistrationPassword
		{
			get { return m_RegistrationPassword; }
			set { m_RegistrationPassword = value; }
		}
		public String RegistrationDomain
		{
			get { return m_RegistrationDomain; }
			set { m_RegistrationDomain = value; }
		}

		public Boolean StunAllowOnPrivateAddress
		{
			get { return m_StunAllowOnPrivateAddress; }
			set { m_StunAllowOnPrivateAddress = value; }
		}
		public Boolean StunAllowWithPrivateSipServer
		{
			get { return m_StunAllowWithPrivateSipServer; }
			set { m_StunAllowWithPrivateSipServer = value; }
		}

		public Boolean StunEnabled
		{
			get { return m_StunEnabled; }
			set { m_StunEnabled = value; }
		}

		public int SenderPort
		{
			get { return m_SenderPort; }
			set { m_SenderPort = value; }
		}

		public RPortType RPortType
		{
			get { return m_RPortType; }
			set { m_RPortType = value; }
		}

		/// <summary>
		/// Only allow these codecs, by default set to PCMA and G729, see AudioVideoCodecs for complete list 
		/// </summary>
		public String AllowedCodecs
		{
			get { return m_AllowedCodecs; }
			set { m_AllowedCodecs = value; }
		}

		public String ProxySettings
		{
			get { return m_ProxySettings; }
			set { m_ProxySettings = value; }
		}

		public TransportType TransportType
		{
			get { return m_TransportType; }
			set { m_TransportType = value; }
		}

		public String StunServer
		{
			get { return m_StunServer; }
			set { m_StunServer = value; }
		}

		public int StunPort
		{
			get { return m_StunPort; }
			set { m_StunPort = value; }
		}

		public int StunRefresh
		{
			get { return m_StunRefresh; }
			set { m_StunRefresh = value; }
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		public event NetworkQualityFeedbackChangedDelegate NetworkQualityFeedbackChanged;
		public event RegisterStateChangedDelegate RegisterStateChanged;
		public event CallOfferedDelegate CallOffered;


		/// <summary>
		/// Shared notifier for every observable property; does nothing when no one has subscribed.
		/// </summary>
		private void FirePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}


		public void SetAnswerFile(string answerFile)
		{
			// Stored only; Answer plays this file after accepting a call, and null or empty
			// disables it.
			m_AnswerFile = answerFile;
		}
		protected String m_AnswerFile = null;


		/// <summary>
		/// Both levels are written only by OnEnergyLevelChange and stay 0 until the audio handler
		/// reports.
		/// </summary>
		public double InputEnergyLevel { get { return m_InputEnergyLevel; } }
		protected double m_InputEnergyLevel = 0;
		public double OutputEnergyLevel { get { return m_OutputEnergyLevel; } }
		protected double m_OutputEnergyLevel = 0;

		/// <summary>
		/// Runs once before the first instance is used, so the shared Context exists before any
		/// Init or SetLogFile.
		/// </summary>
		static ZdkWrapper()
		{
			Trace.WriteLineIf(m_TraceSwitch.TraceInfo, "Info tracing active", "ZdkControl");
			Trace.WriteLineIf(m_TraceSwitch.TraceVerbose, "Verbose tracing active", "ZdkControl");

			ZContext = new Context();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public ZdkWrapper()
		{
		}

		private DateTime m_LastNetworkFeedback = DateTime.MinValue;

		/// <summary>
		/// Initialize the phone environment, set callbacks for events
		/// </summary>
		public void Init()
		{
			// A null ProxySettings leaves the library's proxy setup untouched. "system" and "none"
			// match case-insensitively; anything else is parsed as server;port[;user[;password]].
			if (m_ProxySettings != null)
			{
				ProxyConfig proxyConfig = null;
				if ( m_ProxySettings.Equals("system", StringComparison.OrdinalIgnoreCase) )
					proxyConfig = ZContext.ProxyManager.CreateProxyConfig(ProxyProtocolType.All, ProxyModeType.System, null, 0, null, null);
				else if ( m_ProxySettings.Equals("none", StringComparison.OrdinalIgnoreCase))
					proxyConfig = ZContext.ProxyManager.CreateProxyConfig(ProxyProtocolType.All, ProxyModeType.None, null, 0, null, null);
				else
				{
					// The limit of 4 keeps any further ';' inside the password: "host;8080;u;p;q"
					// gives host, 8080, u and "p;q". A value with no ';' makes sets[1] throw, and
					// a non-numeric port makes uint.Parse throw; neither is caught in Init.
					string[] sets = m_ProxySettings.Split(new char[] { ';' }, 4);
					proxyConfig = ZContext.ProxyManager.CreateProxyConfig(ProxyProtocolType.All, ProxyModeType.Manual,
						sets[0], uint.Parse(sets[1]), sets.Length > 2 ? sets[2] : null, sets.Length > 3 ? sets[3] : null);
				}
				if (proxyConfig != null)
				{
					ZContext.ProxyManager.SetProxyConfig(proxyConfig);
					Trace.WriteLine("Proxy set", "ZdkControl");
				}
			}

			// The listener must be attached before StartSDK so that OnZContextActivationCompleted
			// sees the activation result.
			ZCtxEventHandler = new ContextEventsHandler();
			ZCtxEventHandler.OnContextActivationCompleted += OnZContextActivationCompleted;
			ZCtxEventHandler.OnContextSecureCertStatus += OnZContextSecureCertError;
			
			ZContext.SetStatusListener(ZCtxEventHandler);

			// Both branches end in ContextThread on a new thread: directly when already activated,
			// otherwise from the activation-completed callback once activation succeeds.
			if (!ZContext.Activation.Activated)
			{
				// The returned result text is only traced; success or failure is acted on in
				// OnZContextActivationCompleted.
				ActivationResult state = ZContext.Activation.StartSDK(m_ActivationCacheFile, m_ActivationUser, m_ActivationPassword);
				Trace.WriteLine(state.Text, "ZdkControl");
			}
			else
			{
				Thread thread = new Thread(new ThreadStart(this.ContextThread));
				thread.Start();
			}
		}
   
		/// <summary>
		/// Starts the SDK
		/// </summary>
		private void ContextThread()
		{
			// Ports and user agent must be set before StartContext for the context to use them;
			// the RTP port is fixed here and not configurable.
			ZContext.Configuration.SIPTcpPort = SenderPort;
			ZContext.Configuration.SIPUdpPort = SenderPort;
			ZContext.Configuration.RTPPort = 10000;

			ZContext.Configuration.UserAgent = "ZdkNCS";

			// Starts the context and it's dependant components
			Result contextStartResult = ZContext.StartContext();
			// On failure no account is created, ZAccount stays null, and the call methods fall
			// into their catch blocks.
			if (contextStartResult.Code == ResultCode.OK)
			{
				// Energy-level callbacks feed InputEnergyLevel and OutputEnergyLevel through
				// OnEnergyLevelChange.
				AudioEventsHandler zAudioHandler = new AudioEventsHandler();
				zAudioHandler.OnEnergyLevelChange += OnEnergyLevelChange;

				// Note: used to show how to register to events, and to emphasize that 
				//		 it is always the phones responsability to register for the events
				//		 that it is interested in.
				ZContext.AudioControls.AddStatusListener(zAudioHandler);

				// Create an account.
				ZAccount = ZContext.AccountProvider.CreateUserAccount();
				// The registration user serves as both the account name and the SIP user name; the
				// password is only set when one was supplied.
				ZAccount.AccountName = RegistrationUser;

				// Setup account configuration 
				AccountConfig accountConfiguration = ZContext.AccountProvider.CreateAccountConfiguration();

				accountConfiguration.UserName = RegistrationUser;
				if (RegistrationPassword != null)
					accountConfiguration.Password = RegistrationPassword;
				accountConfiguration.Type = ZDK_NET.ProtocolType.SIP;

				// Configurates the protocol as SIP, since SIP is the only implemented protocol for now.

				accountConfiguration.SIP = ZContext.AccountProvider.CreateSIPConfiguration();

				accountConfiguration.SIP.RTCPFeedback = RTCPFeedbackType.Off;

				accountConfiguration.SIP.EnablePreconditions = true;

				accountConfiguration.SIP.Transport = this.TransportType;

				accountConfiguration.SIP.Domain = RegistrationDomain;
				accountConfiguration.SIP.EnableVideoFMTP = false;
				accountConfiguration.SIP.EnablePrivacy = false;
				accountConfiguration.SIP.HeaderDump = true;
				accountConfiguration.SIP.RPort = this.RPortType;

				// STUN settings are only created when enabled; port and refresh are applied only
				// when positive, otherwise the library's values stay.
				if (StunEnabled) // NAT traversal using STUN
				{
					accountConfiguration.SIP.Stun = ZContext.AccountProvider.CreateStunConfiguration();
					accountConfiguration.SIP.Stun.AllowOnPrivateAddress = StunAllowOnPrivateAddress;
					accountConfiguration.SIP.Stun.AllowWithPrivateSipServer = StunAllowWithPrivateSipServer;
					accountConfiguration.SIP.Stun.STUNEnabled = true;
					accountConfiguration.SIP.Stun.STUNServer = StunServer;
					if (StunPort > 0)
					{
						accountConfiguration.SIP.Stun.STUNPort = StunPort;
					}
					if (StunRefresh > 0)
					{
						accountConfiguration.SIP.Stun.STUNRefresh = StunRefresh;
					}
				}

				// Apply the configuration
				List<AudioVideoCodecs> allowedCodecs = new List<AudioVideoCodecs>();
				// TryParse is case-sensitive here, so "pcma" is dropped silently; with no matching
				// names the account gets an empty codec list.
				foreach (string c in m_AllowedCodecs.Split(new string[] { ";", ",", "|" }, StringSplitOptions.RemoveEmptyEntries))
					if (Enum.TryParse(c, out AudioVideoCodecs cc))
						allowedCodecs.Add(cc);
				ZAccount.MediaCodecs = allowedCodecs;

				AccountEventsHandler statusEventHandler = new AccountEventsHandler();
				statusEventHandler.OnAccountStatusChanged += OnZAccountStatusChanged;
				statusEventHandler.OnAccountExtendedError += OnZAccountExtendedError;
				statusEventHandler.OnAccountRetryingRegistration += OnZAccountRetryingRegistration;
				statusEventHandler.OnAccountIncomingCall += OnZAccountIncomingCall;
				statusEventHandler.OnStunNetworkDiscovered += OnZStunNetworkDiscovered;

				// The listener is attached before CreateUser and RegisterAccount, so the first
				// status changes reach OnZAccountStatusChanged.
				ZAccount.SetStatusEventListener(statusEventHandler);
				ZAccount.Configuration = accountConfiguration;

				// Create and register account on the proxy
				Result resultCreate = ZAccount.CreateUser();

				// Registration is attempted only when user creation succeeded; a failed creation
				// is not traced.
				if (resultCreate.Code == ResultCode.OK)
					ZAccount.RegisterAccount();

				// Runs after the context has started because it needs working audio controls.
				LoadSettingsFromStorage();
			}
			else
				Trace.WriteLine("Start context failed: " + contextStartResult.Code + ", " + contextStartResult.Text, "ZdkControl");
		}

		public void ReRegister(bool replace)
		{
			if (ZAccount != null)
			{
				// replace chooses ReplaceUserRegistration over a fresh RegisterAccount; before
				// ContextThread has created the account this does nothing.
				if (replace)
					ZAccount.ReplaceUserRegistration();
				else
					ZAccount.RegisterAccount();
			}
		}

		/// <summary>
		/// Receiving errors from the server about the certificate of the account.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="secureCert"></param>
		private static void OnZContextSecureCertError(Context context, SecureCertData secureCert)
		{
			// Certificate problems are only traced; nothing here blocks or alters the connection.
			Trace.WriteLine("Certificate error", "ZdkControl");
		}

		/// <summary>
		/// Invoked when context is activated.  At this point, the API interfaces are available.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="activationResult"></param>
		private void OnZContextActivationCompleted(Context context, ActivationResult activationResult)
		{
			Trace.WriteLine("Activation completed", "ZdkControl");
			// Only a successful activation continues to ContextThread; otherwise the failure is
			// traced and shown through HealthDetails.
			if (activationResult.Status == ActivationStatus.Ok)
			{
				Thread thread = new Thread(new ThreadStart(this.ContextThread));
				thread.Start();
			}
			else
			{
				Trace.WriteLine("Activation failed: " + activationResult.Status + ", " + activationResult.Reason, "ZdkControl");
				// Because RegisterState starts as Undefined this assignment may not change
				// anything, so HealthDetails is set explicitly on the next line.
				RegisterState = RegisterState.Undefined;
				HealthDetails = Translate(String.Format("Activation failed: {0}", activationResult.Reason));
			}
		}

		private void OnZStunNetworkDiscovered(Account account, NetworkType networkType)
		{
			Trace.WriteLine("STUN discovered", "ZdkControl");
		}

		/// <summary>
		/// To use when an incoming call is received on the account
		/// </summary>
		/// <param name="account"></param>
		/// <param name="call"></param>
		private void OnZAccountIncomingCall(Account account, Call call)
		{
			// Each incoming call gets a fresh feedback object, which discards any statistics
			// accumulated for a previous call.
			Trace.WriteLine(String.Format("Incoming call from {0}", call.CalleeNumber), "ZdkControl");

			// Register for call events

			NewtworkQualityFeedback = new ZdkNetworkQualityFeedback(); // always this one because qlevel might not be available

			// One handler per call routes header, error, quality, statistics and status callbacks
			// into this instance.
			CallEventsHandler zCallHandler = new CallEventsHandler();
			zCallHandler.OnCallSipHeaderFields += OnCallSipHeaderFields;
			zCallHandler.OnCallExtendedError += OnCallExtendedError;
			zCallHandler.OnCallNetworkQualityLevel += zzOnCallNetworkQualityLevel;
			zCallHandler.OnCallNetworkStatistics += OnCallNetworkStatistics;
			zCallHandler.OnCallStatusChanged += OnCallStatusChanged;

			// Applies the call's current status directly, so State reflects it before any
			// status-change callback arrives.
			OnCallStatusChanged(call, call.Status);

			call.SetCallStatusListener(zCallHandler);

            // Signals ringing to the remote side before CallOffered is raised to the application.
            call.Ringing();

            if (CallOffered != null)
				CallOffered();
		}
       
		/// <summary>
		/// Raised when the account retries its registration
		/// </summary>
		/// <param name="account"></param>
		/// <param name="isRetrying"></param>
		/// <param name="inSeconds"></param>
		private void OnZAccountRetryingRegistration(Account account, int isRetrying, int inSeconds)
		{
			Trace.WriteLine("Retrying registration", "ZdkControl");
		}

		private void OnZAccountExtendedError(Account account, ExtendedError error)
		{
			Trace.WriteLine(String.Format("Error {0}", error.Message), "ZdkControl");
		}

		private void OnZAccountStatusChanged(Account account, AccountStatus status, Int32 statusCode)
		{
			// Statuses outside these six leave RegisterState unchanged; they are still traced
			// below.
			switch (status)
			{
				case AccountStatus.Activating:
					this.RegisterState = RegisterState.Undefined;
					break;
				case AccountStatus.ActivatingFailed:
					this.RegisterState = RegisterState.Unknown;
					break;
				case AccountStatus.ActivatingSuccessful:
					this.RegisterState = RegisterState.Registered;
					break;
				case AccountStatus.Disconnecting:
					this.RegisterState = RegisterState.Trying;
					break;
				case AccountStatus.Disconnected:
					this.RegisterState = RegisterState.Unregistered;
					break;
				case AccountStatus.Unregistering:
					this.RegisterState = RegisterState.Unregistering;
					break;
			}
			Trace.WriteLine("Status changed: " + status.ToString(), "ZdkControl");
		}
		
		private void OnCallSipHeaderFields(Call call, List<HeaderField> headerFields)
		{
			// Dumps every header as name:values joined with '|' for diagnostics.
			Trace.WriteLine("Sip headers fields: " + String.Join("|", headerFields.Select(a => a.Name + ":" + String.Join(",", a.Values))), "ZdkControl");
			// The header name comparison is exact and case-sensitive, and only the first value of
			// that header is searched.
			HeaderField headerField = headerFields.FirstOrDefault(a => a.Name == "Call-Info");
			if (headerField != null && headerField.Values[0].Contains("answer-after=0"))
			{
				// Auto-answer applies only while the call is still ringing or alerting, so a call
				// already answered or ended is not touched.
				if (call.Status.LineStatus == CallLineStatus.ClientRinging || call.Status.LineStatus == CallLineStatus.ServerAlerting)
				{
					// A short pause before accepting; this blocks the callback thread for 100 ms.
					Thread.Sleep(100);
					call.AcceptCall();
				}
			}
		}

		private void OnCallExtendedError(Call call, ExtendedError error)
		{
			Trace.WriteLine(String.Format("Call extended error {0}", error.Message), "ZdkControl");
		}

		private void zzOnCallNetworkQualityLevel(Call call, int callChannel, ZDK_NET.NetworkQualityLevel qLevel)
		{
			Belnolia.Client.Softphone.NetworkQualityLevel nqLevel = Belnolia.Client.Softphone.NetworkQualityLevel.Undefined;

			// ZDK_NET levels not listed here leave nqLevel as Undefined.
			switch (qLevel)
			{
				case ZDK_NET.NetworkQualityLevel.Bad:
					nqLevel = Belnolia.Client.Softphone.NetworkQualityLevel.Bad;
					break;
				case ZDK_NET.NetworkQualityLevel.Unknown:
					nqLevel = Belnolia.Client.Softphone.NetworkQualityLevel.Unknown;
					break;
				case ZDK_NET.NetworkQualityLevel.Average:
					nqLevel = Belnolia.Client.Softphone.NetworkQualityLevel.Bad;
					break;
				case ZDK_NET.NetworkQualityLevel.Good:
					nqLevel = Belnolia.Client.Softphone.NetworkQualityLevel.Good;
					break;
				case ZDK_NET.NetworkQualityLevel.VeryGood:
					nqLevel = Belnolia.Client.Softphone.NetworkQualityLevel.VeryGood;
					break;
				case ZDK_NET.NetworkQualityLevel.Excellent:
					nqLevel = Belnolia.Client.Softphone.NetworkQualityLevel.Excellent;
					break;
			}

			Trace.WriteLineIf(m_TraceSwitch.TraceVerbose, String.Format("Call network quality level {0} {1}", callChannel, nqLevel), "ZdkControl");
			// Nothing happens before the first incoming call has created the feedback object.
			if (m_ZdkNetworkQualityFeedback != null)
			{
				// Reports the averages and maxima gathered since the last Reset, labelled with the
				// new translated level.
				HealthDetails = Translate(String.Format("Quality level {0} (Avg input: {1}b/s, Avg output: {2}b/s, Avg Jitter: {3}ms, Avg Losses: {4}‰, Max Jitter: {5}ms, Max Losses: {6}‰)",
					Translate(nqLevel.ToString()),
					m_ZdkNetworkQualityFeedback.AvgInputBitRate, m_ZdkNetworkQualityFeedback.AvgOutputBitRate,
					m_ZdkNetworkQualityFeedback.AvgJitter, m_ZdkNetworkQualityFeedback.AvgLoss,
					m_ZdkNetworkQualityFeedback.MaxJitter, m_ZdkNetworkQualityFeedback.MaxLoss));
				m_ZdkNetworkQualityFeedback.UpdateQualityLevel(nqLevel);

				if (this.NetworkQualityFeedbackChanged != null)
				{
					// The lock guards the Intermediate flag and the event together against the
					// statistics callback, which uses the same object.
					lock (m_ZdkNetworkQualityFeedback)
					{
						m_ZdkNetworkQualityFeedback.Intermediate = false;
						this.NetworkQualityFeedbackChanged(m_ZdkNetworkQualityFeedback);
					}
				}

				// Clears the accumulated figures so the next quality period starts empty;
				// subscribers must copy what they need during the event.
				m_ZdkNetworkQualityFeedback.Reset();
			}
		}

		private void OnCallNetworkStatistics(Call call, NetworkStatistics networkStatistics)
		{
			Trace.WriteLineIf(m_TraceSwitch.TraceVerbose, String.Format("Call network stats I:{0}b/s  O:{1}b/s Jitter:{2} LOS:{3}", networkStatistics.CurrentInputBitrate, networkStatistics.CurrentOutputBitrate, 0, networkStatistics.CurrentInputLossPermil), "ZdkControl");

			if (m_ZdkNetworkQualityFeedback != null)
			{
				// Folds the latest bitrates and input loss into the running figures; jitter is
				// always passed as 0.
				m_ZdkNetworkQualityFeedback.UpdateDetails(networkStatistics.CurrentInputBitrate, networkStatistics.CurrentOutputBitrate, 0, networkStatistics.CurrentInputLossPermil);
				m_HealthDetails = Translate(String.Format("Quality level {0} (Avg input: {1}b/s, Avg output: {2}b/s, Avg Jitter: {3}ms, Avg Losses: {4}‰, Max Jitter: {5}, Max Losses: {6}‰)",
					m_ZdkNetworkQualityFeedback.QualityLevel,
					m_ZdkNetworkQualityFeedback.AvgInputBitRate, m_ZdkNetworkQualityFeedback.AvgOutputBitRate,
					m_ZdkNetworkQualityFeedback.AvgJitter, m_ZdkNetworkQualityFeedback.AvgLoss,
					m_ZdkNetworkQualityFeedback.MaxJitter, m_ZdkNetworkQualityFeedback.MaxLoss));

				if (this.NetworkQualityFeedbackChanged != null)
				{
					DateTime now = DateTime.Now;
					// Throttles intermediate reports to one per more than 5 seconds;
					// m_LastNetworkFeedback starts at MinValue so the first one fires. Statistics
					// at t=0, 3 and 6 s report at 0 and 6, since 3 is not more than 5.
					if (now.Subtract(m_LastNetworkFeedback).TotalSeconds > 5)
					{
						m_LastNetworkFeedback = now;
						lock (m_ZdkNetworkQualityFeedback)
						{
							m_ZdkNetworkQualityFeedback.Intermediate = true;
							this.NetworkQualityFeedbackChanged(m_ZdkNetworkQualityFeedback);
						}
					}
				}
			}
		}

		/// <summary>
		/// Update of the call status changed on the server
		/// </summary>
		/// <param name="call"></param>
		/// <param name="status"></param>
		private void OnCallStatusChanged(Call call, CallStatus status)
		{
			Trace.WriteLineIf(m_TraceSwitch.TraceInfo, String.Format("Call status {0}", status.LineStatus), "ZdkControl");

			// Line statuses not listed keep the current State.
			switch (status.LineStatus)
			{
				case CallLineStatus.ClientConnected: // Successfully connected
					State = State.Busy;
					break;

				case CallLineStatus.ClientRinging:
					State = State.Ringing;
					break;

				case CallLineStatus.Unknown:
				case CallLineStatus.Disconnected:
				case CallLineStatus.Redirected:
					// On call end the figures for the whole call are published once as a final
					// (non-intermediate) report with the last known level, then reset.
					if (m_ZdkNetworkQualityFeedback != null)
					{
						HealthDetails = Translate(String.Format("Quality level {0} (Avg input: {1}b/s, Avg output: {2}b/s, Avg Jitter: {3}ms, Avg Losses: {4}‰, Max Jitter: {5}ms, Max Losses: {6}‰)",
							Translate(m_ZdkNetworkQualityFeedback.QualityLevel.ToString()),
							m_ZdkNetworkQualityFeedback.AvgInputBitRate, m_ZdkNetworkQualityFeedback.AvgOutputBitRate,
							m_ZdkNetworkQualityFeedback.AvgJitter, m_ZdkNetworkQualityFeedback.AvgLoss,
							m_ZdkNetworkQualityFeedback.MaxJitter, m_ZdkNetworkQualityFeedback.MaxLoss));
						m_ZdkNetworkQualityFeedback.UpdateQualityLevel(m_ZdkNetworkQualityFeedback.QualityLevel);

						if (this.NetworkQualityFeedbackChanged != null)
						{
							lock (m_ZdkNetworkQualityFeedback)
							{
								m_ZdkNetworkQualityFeedback.Intermediate = false;
								this.NetworkQualityFeedbackChanged(m_ZdkNetworkQualityFeedback);
							}
						}

						m_ZdkNetworkQualityFeedback.Reset();
					}

					// Ending a call returns the phone to Connected, not Disconnected, because the
					// account is still registered.
					State = State.Connected;
					// Goes through the Muted setter, which tolerates a missing call and always
					// raises PropertyChanged.
					Muted = false;
					break;

				case CallLineStatus.ClientOnHold:
					State = State.Hold;
					break;

				case CallLineStatus.ServerAlerting:
					State = State.Referred;
					break;
			}
		}

		/// <summary>
		/// Records the input and output energy levels
		/// </summary>
		/// <param name="inlevel"></param>
		/// <param name="outlevel"></param>
		private void OnEnergyLevelChange(double inlevel, double outlevel)
		{
			// Both values are stored before either notification, so a handler for one sees the
			// matching other value.
			m_InputEnergyLevel = inlevel;
			m_OutputEnergyLevel = outlevel;

			FirePropertyChanged("InputEnergyLevel");
			FirePropertyChanged("OutputEnergyLevel");
		}


		private bool _disposed = false;

		/// <summary>
		/// Dispose the whole ZDKNet implementation.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public void Dispose()
		{
			// A second Dispose returns at once; the flag is set only after all four steps have
			// run.
			if (_disposed)
				return;

			Trace.WriteLine("Disposing...", "ZdkControl");

			// Each step has its own try so an access violation in one still lets the later steps
			// run; HandleProcessCorruptedStateExceptions lets these catch blocks receive it.
			try
			{
				DisposeUnmanaged(1);
			}
			catch (AccessViolationException)
			{ }

			try
			{
				DisposeUnmanaged(2);
			}
			catch (AccessViolationException)
			{ }

			try
			{
				DisposeUnmanaged(3);
			}
			catch (AccessViolationException)
			{ }

			try
			{
				DisposeUnmanaged(4);
			}
			catch (AccessViolationException)
			{ }
			// Forcing a collection and waiting for finalizers makes finalizers of released library
			// objects run before Dispose returns.
			_disposed = true;

			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		private void DisposeUnmanaged(int step)
		{
			// Kept as a separate method carrying the same attributes so each step's native failure
			// surfaces inside the Dispose try block.
			DangerousNativeRelease(step);
		}
         
		public void DangerousNativeRelease(int step)
		{
			// Steps 1 to 3 need an account; any other step number does nothing.
			if (ZAccount != null)
			{
				// Step 1 hangs up every active call, not just the first, before unregistering.
				if (step == 1)
					try
					{
						foreach (Call zCall in ZAccount.GetActiveCalls())
						{
							// sometimes, the account is not yet set to null here, giving access violations
							zCall.HangUp();
						}
					}
					catch { }

				if (step == 2)
					try
					{
						// Unregisters only when the account is registered or disconnecting; other
						// statuses skip straight to disposal.
						if (ZAccount.RegistrationStatus == ZDK_NET.AccountStatus.ActivatingSuccessful ||
							ZAccount.RegistrationStatus == ZDK_NET.AccountStatus.Disconnecting)
							ZAccount.UnRegister();
					}
					catch { }

				if (step == 3)
					try
					{
						// The account is disposed but the field keeps its reference.
						ZAccount.Dispose();
					}
					catch { }
			}
			// Step 4 runs even without an account, so the shared context is always stopped on
			// Dispose.
			if (step == 4)
			{
				if (ZCtxEventHandler != null)
				{
					// Detaches this instance's callbacks from the shared handler.
					ZCtxEventHandler.OnContextActivationCompleted -= OnZContextActivationCompleted;
					ZCtxEventHandler.OnContextSecureCertStatus -= OnZContextSecureCertError;
				}
				if (ZContext != null)
				{
					try
					{
						// Replaces the listener with an empty handler so the library no longer
						// calls the old handler.
						ZContext.SetStatusListener(new ContextEventsHandler());
					}
					catch { }

					try
					{
						// Stops the shared context only when it is running, which also covers a
						// failed StartContext.
						if (ZContext.ContextRunning)
							ZContext.StopContext();
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Shows the audio configuration dialog box
		/// </summary>
		public void ShowConfigurationDialog()
		{
			// Needs a running WPF application for the Owner below, and ContextThread must have run
			// for the audio controls to be usable.
			ConfigurationDialog settingsDialog = new ConfigurationDialog();
			settingsDialog.AudioEndpointControl = ZContext.AudioControls;
			settingsDialog.MinOutputLevel = m_MinOutputLevel;
			settingsDialog.MinInputLevel = m_MinInputLevel;
			settingsDialog.Owner = System.Windows.Application.Current.MainWindow;

			List<Tuple<string, string>> outputs = new List<Tuple<string, string>>();
			List<Tuple<string, string>> inputs = new List<Tuple<string, string>>();
			// Device names serve as both key and label in each tuple; an InputOutput device
			// appears in both lists.
			foreach (var device in ZContext.AudioControls.AudioDevices)
			{
				if (device.Type == AudioDeviceType.Output || device.Type == AudioDeviceType.InputOutput || device.Type == AudioDeviceType.OutputRinging)
				{
					outputs.Add(new Tuple<string, string>(device.Name, device.Name));
				}

				if (device.Type == AudioDeviceType.Input || device.Type == AudioDeviceType.InputOutput || device.Type == AudioDeviceType.OutputRinging)
				{
					inputs.Add(new Tuple<string, string>(device.Name, device.Name));
				}
			}

			settingsDialog.OutputDevices = outputs;
			settingsDialog.InputDevices = inputs;

			// The backup must come before the dialog, which changes the audio controls live, so
			// Cancel can restore them.
			BackupSettings();

			// Only an explicit true saves to the registry; false or null reverts to the backup.
			if (settingsDialog.ShowPriorityDialog(false) == true)
				SaveSettingsInStorage();
			else
				RevertSettings();
		}

		/// <summary>
		/// Snapshot written by BackupSettings and read only by RevertSettings.
		/// </summary>
		double m_BackupOutputLevel;
		double m_BackupInputLevel;
		string m_BackupOutputDeviceName;
		string m_BackupInputDeviceName;
		AutomaticGainControlType m_BackupAutomaticGainMode;
		EchoCancellationType m_BackupEchoCancellation;
		float m_BackupAutomaticGainGain;

		private void BackupSettings()
		{
			try
			{
				// The device-name reads are guarded because no current device may exist; on
				// failure the previous backup name stays.
				m_BackupOutputDeviceName = ZContext.AudioControls.GetCurrentOutputDevice().Name;
			}
			catch { }
			try
			{
				m_BackupInputDeviceName = ZContext.AudioControls.GetCurrentInputDevice().Name;
			}
			catch { }
			// Levels, gain control and echo cancellation are not guarded, so an exception here
			// leaves the backup partly updated.
			m_BackupOutputLevel = ZContext.AudioControls.OutputLevel;
			m_BackupInputLevel = ZContext.AudioControls.MicLevel;
			m_BackupAutomaticGainMode = ZContext.AudioControls.GetAutomaticGainControlMode();
			m_BackupAutomaticGainGain = ZContext.AudioControls.GetAutomaticGainControlGain();
			m_BackupEchoCancellation = ZContext.AudioControls.EchoCancellation;
		}

		private void RevertSettings()
		{
			try
			{
				// Each device restore is guarded separately so a missing device does not stop the
				// level and gain restores.
				ZContext.AudioControls.SetCurrentOutputDevice(ZContext.AudioControls.GetDeviceByName(m_BackupOutputDeviceName));
			}
			catch { }
			try
			{
				ZContext.AudioControls.SetCurrentInputDevice(ZContext.AudioControls.GetDeviceByName(m_BackupInputDeviceName));
			}
			catch { }
			ZContext.AudioControls.OutputLevel = m_BackupOutputLevel;
			ZContext.AudioControls.MicLevel = m_BackupInputLevel;
			ZContext.AudioControls.SetAutomaticGainControlMode(m_BackupAutomaticGainMode, m_BackupAutomaticGainGain);
			ZContext.AudioControls.EchoCancellation = m_BackupEchoCancellation;
		}

		private void LoadSettingsFromStorage()
		{
			try
			{
				// Same per-user key as SaveSettingsInStorage; a missing key leaves the library's
				// audio defaults untouched.
				string path = @"Software\Belnolia\BelnoliaClient\Softphone";
				Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, false);
				if (rk != null)
				{
					// Waits up to 10 × 200 ms = 2 seconds for an input device to appear, then
					// continues regardless.
					for (int i = 0; i < 10 && ZContext.AudioControls.GetCurrentInputDevice() == null; i++)
					{
						Trace.WriteLine("Giving some time for audiocontrols to be ready", "TaltaNo");
						System.Threading.Thread.Sleep(200);
					}

					AudioDevice device = null;
					try
					{
						// Each stored value falls back to the current setting, so a missing value
						// keeps what the library chose.
						device = ZContext.AudioControls.GetDeviceByName(rk.GetValue("InputDevice", ZContext.AudioControls.GetCurrentInputDevice().Name) as string);
					}
					catch { }
					if (device != null)
						ZContext.AudioControls.SetCurrentInputDevice(device);

					device = null;
					try
					{
						device = ZContext.AudioControls.GetDeviceByName(rk.GetValue("OutputDevice", ZContext.AudioControls.GetCurrentOutputDevice().Name) as string);
					}
					catch { }
					if (device != null)
						ZContext.AudioControls.SetCurrentOutputDevice(device);

					// Levels are stored as invariant-culture strings, so "0.75" parses the same on
					// machines that use a comma as decimal separator.
					ZContext.AudioControls.OutputLevel = Convert.ToDouble(rk.GetValue("OutputLevel", Convert.ToString(ZContext.AudioControls.OutputLevel, CultureInfo.InvariantCulture)) as string, CultureInfo.InvariantCulture);
					ZContext.AudioControls.MicLevel = Convert.ToDouble(rk.GetValue("MicLevel", Convert.ToString(ZContext.AudioControls.MicLevel, CultureInfo.InvariantCulture)) as string, CultureInfo.InvariantCulture);
					// Gain mode is read as a DWord and the gain as an invariant string, matching
					// SaveSettingsInStorage; a stored value of the wrong type throws and the outer
					// catch skips the remaining settings.
					ZContext.AudioControls.SetAutomaticGainControlMode((AutomaticGainControlType)(Int32)rk.GetValue("AutomaticGainControlType", (Int32)ZContext.AudioControls.GetAutomaticGainControlMode()),
						(float)Convert.ToDouble(rk.GetValue("AdditionalFixedGain", Convert.ToString(ZContext.AudioControls.GetAutomaticGainControlGain(), CultureInfo.InvariantCulture)) as string, CultureInfo.InvariantCulture));
					ZContext.AudioControls.EchoCancellation = (EchoCancellationType)(Int32)rk.GetValue("EchoCancellation", (Int32)ZContext.AudioControls.EchoCancellation);
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc, "ZdkControl");
			}
		}

		private void SaveSettingsInStorage()
		{
			try
			{
				string path = @"Software\Belnolia\BelnoliaClient\Softphone";
				// CreateSubKey opens the key or creates it, so the first save works on a clean
				// profile.
				Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);
				if (rk != null)
				{
					rk.SetValue("OutputDevice", Convert.ToString(ZContext.AudioControls.GetCurrentOutputDevice().Name), Microsoft.Win32.RegistryValueKind.String);
					rk.SetValue("InputDevice", Convert.ToString(ZContext.AudioControls.GetCurrentInputDevice().Name), Microsoft.Win32.RegistryValueKind.String);
					// Written with the invariant culture so LoadSettingsFromStorage can parse them
					// on any locale.
					rk.SetValue("OutputLevel", Convert.ToString(ZContext.AudioControls.OutputLevel, CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
					rk.SetValue("MicLevel", Convert.ToString(ZContext.AudioControls.MicLevel, CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
					// Enum settings are stored as DWord integers and cast back on load.
					rk.SetValue("AutomaticGainControlType", ((Int32)ZContext.AudioControls.GetAutomaticGainControlMode()), Microsoft.Win32.RegistryValueKind.DWord);
					rk.SetValue("AdditionalFixedGain", Convert.ToString(ZContext.AudioControls.GetAutomaticGainControlGain(), CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
					rk.SetValue("EchoCancellation", ((Int32)ZContext.AudioControls.EchoCancellation), Microsoft.Win32.RegistryValueKind.DWord);

					rk.Close();
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc, "ZdkControl");
			}
		}

		public bool Answer()
		{
			Trace.WriteLine("Answer call", "ZdkControl");
			// Any failure, including having no active call, yields false.
			bool result = false;
			try
			{
				result = ZAccount.GetActiveCalls().First().AcceptCall().Code == ResultCode.OK;
			}
			catch
			{
				result = false;
			}
			// The answer sound is played whether or not the accept succeeded.
			if (!String.IsNullOrEmpty(m_AnswerFile))
			{
				try
				{
					// A name ending in mp3, in any case, is loaded as MP3; every other file is
					// loaded as WAV.
					if (m_AnswerFile.EndsWith("mp3", StringComparison.InvariantCultureIgnoreCase))
						ZContext.AudioControls.StartSound(ZContext.AudioControls.AddSoundFromFile(m_AnswerFile, AudioFileFormat.MP3, false, 0), AudioOutputDeviceType.Output);
					else
						ZContext.AudioControls.StartSound(ZContext.AudioControls.AddSoundFromFile(m_AnswerFile, AudioFileFormat.Wav, false, 0), AudioOutputDeviceType.Output);
				}
				catch { }
			}
			return result;
		}

		public bool Hangup()
		{
			Trace.WriteLine("Hangup call", "ZdkControl");
			try
			{
				// Hangs up the first active call only; with no call First throws and the method
				// returns false.
				return ZAccount.GetActiveCalls().First().HangUp().Code == ResultCode.OK;
			}
			catch
			{
				return false;
			}
		}

		public void StartRingback()
		{
			try
			{
				// Playback errors, including a context not yet started, are swallowed.
				ZContext.Ringback.Play();
			}
			catch { }
		}
		public void StopRingback()
		{
			try
			{
				ZContext.Ringback.Stop();
			}
			catch { }
		}
	}
}
