// Stands in for the softphone SDK's managed context (Context and the controls it hands out: activation,
// configuration, proxy manager, logger, ringback tone). The vendor's mixed-mode binding and its native
// library can't be had; this keeps the state in memory and raises the callbacks the SDK would.
using System;
using System.IO;

namespace ZDK_NET
{
    public class Context
    {
        private ContextEventsHandler m_Listener;
        private bool m_Running;

        public Context()
        {
            Activation = new Activation(this);
            Configuration = new ContextConfiguration();
            ProxyManager = new ProxyManager();
            Logger = new Log();
            Ringback = new RingBackToneControl();
            AccountProvider = new AccountProvider(this);
            AudioControls = new AudioEndpointControl();
        }

        public Activation Activation { get; private set; }
        public ContextConfiguration Configuration { get; private set; }
        public ProxyManager ProxyManager { get; private set; }
        public Log Logger { get; private set; }
        public RingBackToneControl Ringback { get; private set; }
        public AccountProvider AccountProvider { get; private set; }
        public AudioEndpointControl AudioControls { get; private set; }

        public bool ContextRunning { get { return m_Running; } }

        internal ContextEventsHandler Listener { get { return m_Listener; } }

        public void SetStatusListener(ContextEventsHandler listener)
        {
            m_Listener = listener;
        }

        /// <summary>
        /// Starts the context; the SDK refuses to start before it is activated.
        /// </summary>
        public Result StartContext()
        {
            if (!Activation.Activated)
                return new Result(ResultCode.Failed, "SDK not activated");
            m_Running = true;
            Logger.Write(LoggingLevel.Info, "Context started, SIP UDP " + Configuration.SIPUdpPort + ", TCP " + Configuration.SIPTcpPort + ", RTP " + Configuration.RTPPort + ", " + Configuration.UserAgent);
            return new Result(ResultCode.OK, "Context started");
        }

        public Result StopContext()
        {
            if (!m_Running)
                return new Result(ResultCode.Failed, "Context not running");
            AccountProvider.DisposeAll();
            m_Running = false;
            Logger.Write(LoggingLevel.Info, "Context stopped");
            return new Result(ResultCode.OK, "Context stopped");
        }
    }

    public class Activation
    {
        private readonly Context m_Context;

        internal Activation(Context context)
        {
            m_Context = context;
        }

        /// <summary>
        /// True once the vendor's activation service has granted a licence.
        /// </summary>
        public bool Activated { get; private set; }

        /// <summary>
        /// Activation is the vendor's licence check, answered by the vendor's activation service. That service
        /// can't be had here, so the activation fails the way the SDK reports an unreachable service; the result
        /// also reaches the context listener, as the SDK's completion callback does.
        /// </summary>
        public ActivationResult StartSDK(string cacheFile, string user, string password)
        {
            ActivationResult result = new ActivationResult(ActivationStatus.FailedHttp, "Activation started", "Activation service not reachable");
            m_Context.Logger.Write(LoggingLevel.Error, "Activation of " + user + " failed: " + result.Reason);
            ContextEventsHandler listener = m_Context.Listener;
            if (listener != null)
                listener.RaiseActivationCompleted(m_Context, result);
            return result;
        }
    }

    public class ContextConfiguration
    {
        public int SIPTcpPort { get; set; }
        public int SIPUdpPort { get; set; }
        public int RTPPort { get; set; }
        public string UserAgent { get; set; }
    }

    public class ProxyConfig
    {
        internal ProxyConfig(ProxyModeType mode, string host, uint port)
        {
            Mode = mode;
            Host = host;
            Port = port;
        }

        internal ProxyModeType Mode { get; private set; }
        internal string Host { get; private set; }
        internal uint Port { get; private set; }
    }

    public class ProxyManager
    {
        private ProxyConfig m_Current;

        /// <summary>
        /// Builds a proxy configuration; a manual one needs a host and a port.
        /// </summary>
        public ProxyConfig CreateProxyConfig(ProxyProtocolType protocol, ProxyModeType mode, string host, uint port, string user, string password)
        {
            if (mode == ProxyModeType.Manual && (String.IsNullOrEmpty(host) || port == 0))
                return null;
            return new ProxyConfig(mode, host, port);
        }

        public void SetProxyConfig(ProxyConfig config)
        {
            m_Current = config;
        }
    }

    /// <summary>
    /// The SDK's log file: LogOpen moves an oversized log to the old file name and appends from then on.
    /// </summary>
    public class Log
    {
        private string m_File;
        private LoggingLevel m_Level = LoggingLevel.None;
        private readonly object m_Lock = new object();

        public void LogOpen(string file, string oldFile, LoggingLevel level, long maxSize)
        {
            lock (m_Lock)
            {
                if (File.Exists(file) && maxSize > 0 && new FileInfo(file).Length > maxSize && !String.IsNullOrEmpty(oldFile))
                {
                    if (File.Exists(oldFile))
                        File.Delete(oldFile);
                    File.Move(file, oldFile);
                }
                m_File = file;
                m_Level = level;
            }
            Write(LoggingLevel.Info, "Log opened");
        }

        internal void Write(LoggingLevel level, string text)
        {
            lock (m_Lock)
            {
                if (m_File == null || level == LoggingLevel.None || level > m_Level)
                    return;
                File.AppendAllText(m_File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text + Environment.NewLine);
            }
        }
    }

    public class RingBackToneControl
    {
        internal bool Playing { get; private set; }

        public void Play()
        {
            Playing = true;
        }

        public void Stop()
        {
            Playing = false;
        }
    }
}
