// Stands in for the softphone SDK's small result and data classes and the enums that this copy of ZDK_NET
// lacks. The vendor's library can't be had; the classes that only appear in callback signatures are empty.
using System.Collections.Generic;

namespace ZDK_NET
{
    /// <summary>
    /// Declares the SDK's enums, read-only result classes whose values are set only through
    /// internal constructors or internal setters, and member-less classes; nothing here does more
    /// than hold the values it is given.
    /// </summary>
    public enum ResultCode { OK, Failed }
    public enum ProxyProtocolType { All }
    public enum ProxyModeType { System, None, Manual }
    public enum ProtocolType { SIP }
    public enum RTCPFeedbackType { Off }
    public enum RPortType { }
    public enum TransportType { UDP }
    public enum OriginType { }
    public enum OwnershipChange { }
    public enum ProbeState { }
    public enum ZRTPAuthTag { }
    public enum ZRTPCipherAlgorithm { }
    public enum ZRTPHashAlgorithm { }
    public enum ZRTPKeyAgreement { }
    public enum ZRTPSASEncoding { }

    public class Result
    {
        internal Result(ResultCode code, string text)
        {
            Code = code;
            Text = text;
        }

        public ResultCode Code { get; private set; }
        public string Text { get; private set; }
    }

    public class ActivationResult
    {
        internal ActivationResult(ActivationStatus status, string text, string reason)
        {
            Status = status;
            Text = text;
            Reason = reason;
        }

        public ActivationStatus Status { get; private set; }
        public string Text { get; private set; }
        public string Reason { get; private set; }
    }

    public class ExtendedError
    {
        internal ExtendedError(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class HeaderField
    {
        public string Name { get; internal set; }
        public List<string> Values { get; internal set; }
    }

    public class NetworkStatistics
    {
        public int CurrentInputBitrate { get; internal set; }
        public int CurrentOutputBitrate { get; internal set; }
        public int CurrentInputLossPermil { get; internal set; }
    }

    public class CallsProvider { }
    public class Conference { }
    public class ConferenceProvider { }
    public class DNSRequest { }
    public class Message { }
    public class MivobexContact { }
    public class MivobexContactSearchCriteria { }
    public class MivobexEventState { }
    public class MivobexIntegration { }
    public class MivobexProfile { }
    public class MivobexRequestState { }
    public class MivobexServiceState { }
    public class OSCallCoordinator { }
    public class Pagination { }
    public class SecureCertData { }
}
