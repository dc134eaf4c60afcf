/*
 * Declares opaque value types that reserve the byte size of native C++ classes, so managed code
 * can hold or point to them without seeing any members. Each struct has sequential layout, a fixed
 * Size in its StructLayout attribute and one private long. The runtime pads each struct out to
 * that Size, so sizeof gives 24 for most types and 8 for IOSCallRepresentative and IZHandle.
 * NativeCppClassAttribute marks each type as an unmanaged type. The types ending in EventsHandler
 * are internal and the rest are public. No struct exposes a field or method, so their contents can
 * only be reached through raw memory access.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZDK
{
    /// <summary>
    /// <see cref="T:ZDK::IMivobexServiceState" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IMivobexServiceState /* Size=0x18 */
    {
        /// <summary>
        /// This long fills only the first 8 of the 24 bytes. The other 16 bytes exist only because
        /// of the Size in the layout attribute. Being private in a non-partial struct, this field
        /// is never read or written anywhere.
        /// </summary>
        private long dummy_;
    };

    /// <summary>
    /// IBrandingInfo has the same 24-byte shape as the documented structs. Changing Size here would
    /// change the stride of any array of IBrandingInfo and every offset computed from a pointer to
    /// it.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IBrandingInfo /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ICall" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ICall /* Size=0x18 */
    {
        /// <summary>
        /// Because the field is a long, the struct gets 8-byte alignment. With Size = 24,
        /// consecutive ICall values in an array therefore sit exactly 24 bytes apart.
        /// </summary>
        private long dummy_;
    };

    /// <summary>
    /// This struct is internal, like every EventsHandler struct here, so it is usable only inside
    /// this assembly, while the non-handler structs are visible to callers.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct ICallEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ICallStatus" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ICallStatus /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ICallsProvider" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ICallsProvider /* Size=0x18 */
    {
        /// <summary>
        /// default(ICallsProvider) is 24 zero bytes. No constructor or field initializer exists to
        /// give it any other starting value.
        /// </summary>
        private long dummy_;
    };

    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct ICallsProviderEventsHandler /* Size=0x18 */
    {
        /// <summary>
        /// This has the same 8-byte field as the public structs. Only its visibility differs, so a
        /// size mismatch here would go unnoticed until memory is shared with native code.
        /// </summary>
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IConference" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IConference /* Size=0x18 */
    {
        private long dummy_;
    };

    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct IConferenceEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IConferenceProvider" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IConferenceProvider /* Size=0x18 */
    {
        private long dummy_;
    };

    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct IConferenceProviderEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// IContext is public and undocumented but uses the same layout. Callers outside the assembly
    /// can declare IContext pointers even though they can read none of its 24 bytes.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IContext /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IContextConfiguration" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IContextConfiguration /* Size=0x18 */
    {
        /// <summary>
        /// The dummy_ field exists only to give the struct a field. The declared Size, not this
        /// field, fixes the 24-byte footprint.
        /// </summary>
        private long dummy_;
    };

    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct IContextEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IDNSRequest" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IDNSRequest /* Size=0x18 */
    {
        private long dummy_;
    };

    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct IDNSRequestEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IDNSRequestProvider" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IDNSRequestProvider /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IEncryptionConfiguration" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IEncryptionConfiguration /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// IExtendedError is public with no summary. It keeps the common 24-byte size, so it can stand
    /// in for the native class wherever a block of that size is expected.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IExtendedError /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// IHeaderField follows the same pattern: sequential layout, 24 bytes, one private long, and no
    /// members a caller could use.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IHeaderField /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IIAXConfig" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IIAXConfig /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ILog" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ILog /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IMSRPConfig" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IMSRPConfig /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IMessage" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IMessage /* Size=0x18 */
    {
        private long dummy_;
    };

    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct IMessageEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::INetworkStatistics" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct INetworkStatistics /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IOSCallCoordinator" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IOSCallCoordinator /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// The name here is spelled IOSCallCordinatorEventsHandler, unlike IOSCallCoordinator above.
    /// Any code referring to this type must use the exact spelling.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct IOSCallCordinatorEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IOSCallRepresentative" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 8)]
    [NativeCppClassAttribute]
    public struct IOSCallRepresentative /* Size=0x8 */
    {
        /// <summary>
        /// Here Size = 8 equals the size of the long. So, unlike most structs in this file, there
        /// is no padding and the field fills the whole struct.
        /// </summary>
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IPagination" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IPagination /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IProxyConfig" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IProxyConfig /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IProxyManager" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IProxyManager /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IPushConfig" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IPushConfig /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IRecordingStream" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IRecordingStream /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IResult" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IResult /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IRingBackToneControl" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IRingBackToneControl /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ISIPConfig" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ISIPConfig /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// ISIPProbeEventsHandler is an internal 24-byte handler layout, the same as the other
    /// EventsHandler structs.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct ISIPProbeEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ISecureCertData" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ISecureCertData /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ISound" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ISound /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IStunConfig" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IStunConfig /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ITLSConfiguration" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ITLSConfiguration /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::ITranscriptLanguage" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct ITranscriptLanguage /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// IUploadProgress is public with no summary and keeps the 24-byte size shared by most types in
    /// this file.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IUploadProgress /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IVideoCallInfo" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IVideoCallInfo /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IVideoEndpointControl" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IVideoEndpointControl /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// IVideoRendererEventsHandler is internal, like the other handler layouts, and reserves 24
    /// bytes.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    internal struct IVideoRendererEventsHandler /* Size=0x18 */
    {
        private long dummy_;
    };

    /// <summary>
    /// IZHandle is internal and 8 bytes. It is the only struct other than IOSCallRepresentative
    /// whose declared Size matches its single long exactly.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 8)]
    [NativeCppClassAttribute]
    internal struct IZHandle /* Size=0x8 */
    {
        /// <summary>
        /// The field spans the full 8 bytes, so the struct is exactly one long wide.
        /// </summary>
        private long dummy_;
    };

    /// <summary>
    /// <see cref="T:ZDK::IZRTPConfig" />
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Size = 24)]
    [NativeCppClassAttribute]
    public struct IZRTPConfig /* Size=0x18 */
    {
        /// <summary>
        /// Each struct here is a distinct type. A pointer to IZRTPConfig cannot be passed where a
        /// pointer to another of these structs is expected without an explicit cast, despite the
        /// identical size.
        /// </summary>
        private long dummy_;
    };
}
