using System;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// Runs the SIP server in the application server: UDP and TCP channels on the settings' Address and
    /// Port (default 127.0.0.1:5060), the host names of Domains (comma-separated) and the controller master
    /// of ControllerType; the admin data and the dispatcher come from the domain. Stops with the server.
    /// </summary>
    public class SipServerApplication : BaseApplication
    {
        private SipProcessor m_Transport;
        private UACore m_Core;

        public SipServerApplication(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings) { }

        public override bool Start()
        {
            string address = Settings["Address"] ?? "127.0.0.1";
            int port = Settings.GetInt32("Port", 5060);
            SipServerSettings settings = new SipServerSettings
            {
                Key = ApplicationID,
                Domain = Domain,
                ControllerType = Settings["ControllerType"],
                Channels = new[] { new ChannelSettings { Id = "udp", Udp = true, PublicAddress = address, PublicPort = port }, new ChannelSettings { Id = "tcp", PublicAddress = address, PublicPort = port } },
            };
            foreach (string domain in (Settings["Domains"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                settings.Domains.Add(domain.Trim());
            m_Transport = new SipProcessor(settings);
            m_Core = new UACore(m_Transport, settings);
            m_Transport.Start(m_Core);
            return true;
        }

        public override bool Unload()
        {
            if (m_Core != null)
                m_Core.Stop(2000);
            if (m_Transport != null)
                m_Transport.Stop();
            return true;
        }
    }
}
