using System;

namespace ZalriRex.SipServer.Incoming.RTP.RTCP
{
    // The RTP/RTCP side of the server is not in this part: the namespace is imported by UACore only.
}

namespace ZalriRex.SipServer
{
    /// <summary>What a call is for beside talking: silently listening in (Monitoring) or muted listening (Muting).</summary>
    [Flags]
    public enum CallType { Normal = 0, Muting = 1, Monitoring = 2 }
}
