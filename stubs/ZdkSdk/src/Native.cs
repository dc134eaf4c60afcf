// Stands in for the native side of the softphone SDK: the native enums (ZDK) and the opaque native
// layouts (NativeCppLayouts) that the *Unmanaged callbacks of ZDK_NET point at. The vendor's native
// library can't be had; nothing here is read, these only let the callback declarations compile.
using System.Runtime.InteropServices;

namespace ZDK
{
    /// <summary>
    /// These enums declare no members, so a value passed through a callback shows only as a number;
    /// the SDK's native enums name their values.
    /// </summary>
    public enum AccountStatus { }
    public enum AudioDeviceState { }
    public enum CallMediaChannel { }
    public enum CallSecurityLevel { }
    public enum DTMFCodes { }
    public enum MessageStatus { }
    public enum MivobexEventType { }
    public enum NetworkQualityLevel { }
    public enum OSCallRejectionReason { }
    public enum OriginType { }
    public enum OwnershipChange { }
    public enum ProbeState { }
    public enum TransportType { }
    public enum ZRTPAuthTag { }
    public enum ZRTPCipherAlgorithm { }
    public enum ZRTPHashAlgorithm { }
    public enum ZRTPKeyAgreement { }
    public enum ZRTPSASEncoding { }
}

namespace NativeCppLayouts
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct AccountHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct AccountProviderHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct ActivationResultHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct AudioDeviceHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct CallHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct CallStatusHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct CallsProviderHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct ConferenceHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct ContactSearchCriteriaHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct EventStateHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct ProfileHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct RequestStateHandle { private long handle_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes01 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes03 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes06 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes10 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes16 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes18 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes19 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes22 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes27 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes31 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes42 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes52 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes53 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes54 { private long a_; private long b_; }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct Block16Bytes58 { private long a_; private long b_; }
}
