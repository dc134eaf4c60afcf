/*
 * Application server add-on whose load step registers an AsteriskManagerTypeFactory; start and
 * stop do nothing.
 */
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using System;

namespace ZalriRex.Asterisk {
    public class AsteriskAddon : IApplicationServerAddOn {
        internal static IMonitoring m_monitor = null;
        /// <summary>
        /// An absent or non-IMonitoring AppDomain entry, or any exception, leaves m_monitor null,
        /// so callers must check it.
        /// </summary>
        static AsteriskAddon() {
            try {
                m_monitor = AppDomain.CurrentDomain.GetData(A.RE.A(32)) as IMonitoring;
            }
            catch {
                // We don't care
            }
        }

        public AsteriskAddon() {
        }

        void IApplicationServerAddOn.OnLoad(IApplicationServer server, string[] args, string sDir) {
            server.RegisterTypeFactory(A.RE.A(1), new AsteriskManagerTypeFactory());
        }

        void IApplicationServerAddOn.OnStart(IApplicationServer server) {
        }

        void IApplicationServerAddOn.OnStop(IApplicationServer server) {
        }
    }
}
