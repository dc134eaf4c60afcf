/*
 * Defines ZDK_NET enums, several of which appear as parameters of the managed callback delegates.
 * Unless a member is assigned explicitly, values start at 0 and increase by one in declaration
 * order, so inserting or reordering members renumbers everything after them. A few members are
 * aliases that reuse an earlier value.
 */
namespace ZDK_NET
{
    /// <summary>
    /// None is 0 and Disconnected is 10. OnAccountStatusChangedUnmanaged takes ZDK.AccountStatus,
    /// which is a separate type from this one.
    /// </summary>
    public enum AccountStatus {
        None,
        Registering,
        Registered,
        Unregistered,
        Failure,
        Unregistering,
        Activating,
        ActivatingFailed,
        ActivatingSuccessful,
        Disconnecting,
        Disconnected
    };

    public enum ActivationStatus {
        Success,
        Unparsable,
        FailedDecrypt,
        Failed,
        FailedDeadline,
        FailedChecksum,
        FailedId,
        FailedCache,
        FailedHttp,
        FailedCurl,
        FailedSignCheck,
        Expired,
        NA,
        /// <summary>
        /// Ok reuses Success's value 0, so the two compare equal, and Enum.ToString on 0 may return
        /// either name.
        /// </summary>
        Ok = Success,
    };

    public enum ActiveCallChange
    {
        HoldOthers,
        DoNothing,
    };

    public enum AudioDeviceState {
        Active,
        Disabled,
        Unplugged,
        Unknown
    };

    public enum AudioDeviceType {
        Input,
        Output,
        InputAndOutput,
        Unknown,
        OutputRinging,
        /// <summary>
        /// InputOutput is an alias with value 2, the same as InputAndOutput; it comes after Unknown
        /// (3) and OutputRinging (4).
        /// </summary>
        InputOutput = InputAndOutput
    };

    public enum AudioFileFormat {
        WAV,
        MP3,
        /// <summary>
        /// Wav aliases WAV at 0, and MP3 stays 1.
        /// </summary>
        Wav = WAV
    };

    public enum AudioOutputDeviceType {
        Normal,
        Ringing,
        Disable,
        Output
    };

    public enum AudioResampler {
        Default,
        Internal,
        iPhone,
        Speex,
        Webrtc
    };

    public enum AudioRoutingEndpoint {
        Default,
        Earpiece,
        Speakerphone,
        Bluetooth,
        BluetoothWithNoiseAndEchoCancellation,
        WiredHeadset,
        WiredHeadsetSpeakerOnly
    };

    public enum AudioSourcePresetType {
        None,
        Generic,
        CamCoder,
        VoiceRecognition,
        VoiceCommunication,
        Unprocessed
    };

    public enum AudioVideoCodecs
    {
        /// <summary>
        /// NA is 0, so a zero-initialised value reads as NA. The rest follow declaration order, for
        /// example G729 = 1 and G722 = 19.
        /// </summary>
        NA,
        G729,
        GSM,
        iLBC_20,
        h264,
        vp8,
        h264_hwd,
        SPEEX_NARROW,
        SPEEX_WIDE,
        SPEEX_ULTRA,
        G726,
        OPUS_NARROW,
        OPUS_WIDE,
        OPUS_SUPER,
        OPUS_FULL,
        AMR,
        AMR_WB,
        PCMU,
        PCMA,
        G722
    };

    public enum AutomaticGainControlType
    {
        Off,
        SoftwareAnalog,
        SoftwareDigitalV1,
        SoftwareDigitalV2,
        SoftwareHybrid,
        Hardware,
    };

    public enum MivobexEventType {
        CallStarted,
        CallFinished,
        CallRecordingStarted,
        CallRecordingFinished
    };

    public enum MivobexRequestStateType {
        InProgress,
        Finished,
        Canceled,
        NetworkError,
        Error
    };

    public enum MivobexServiceErrorType {
        /// <summary>
        /// WellKnown is set to 0 explicitly, which equals the default; the remaining members follow
        /// as 1 through 4.
        /// </summary>
        WellKnown = 0,
        AuthorizationToken,
        DeviceCode,
        AuthorizationExpired,
        AuthorizationDeny
    };

    public enum MivobexServiceStateType {
        Configuring,
        Ready,
        VerifyingAuthorizing,
        Authorized,
        NetworkError,
        Error
    };

    /// <summary>
    /// Defines the status of a call line
    /// </summary>
    public enum CallLineStatus {
        /// <summary>
        /// NA is 0 and is the default value; Redirected, the last member, is 14.
        /// </summary>
        NA,
        Dialing,
        Failed,
        Ringing,
        Active,
        Held,
        EarlyMedia,
        Terminated,
        ClientConnected,
        ClientRinging,
        ClientOnHold,
        ServerAlerting,
        Unknown,
        Disconnected,
        Redirected
    };
 
    public enum CallMediaChannel {
        Audio,
        Video
    };

    public enum CallSecurityLevel {
        None,
        ZrtpUnconfirmed,
        ZrtpSrtp,
        SdesSrtp
    };

    public enum CameraSensorLocation {
        NA,
        Back,
        Front
    };

    public enum ContactStateType {
        Offline,
        Online,
        Unknown
    };

    public enum ContactType {
        Contact,
        Lead,
        Account,
        Opportunity,
        Unknown
    };

    public enum DTMFCodes {
        /// <summary>
        /// Digit0 to Digit9 take the values 0 to 9, so a digit's number equals its enum value.
        /// Asterisk is 10, Pound 11, A to D are 12 to 15, and Backslash is 16.
        /// </summary>
        Digit0,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,
        Asterisk,
        Pound,
        A,
        B,
        C,
        D,
        Backslash
    };

    public enum DTMFType {
        NA,
        MediaInband,
        MediaOutband,
        SignallingOutband,
        Disabled
    };

    public enum EchoCancellationType {
        Off,
        Software,
        Hardware
    };

    public enum HostAPI {
        NA,
        WMME,
        WASAPI,
        Pulse,
        CoreAudio,
        OpenSLES,
        AAudio
    };

    public enum IpVersionType
    {
        Automatic,
        IPv4,
        IPv6
    };

    public enum LayerType
    {
        Unknown,
        Wrapper,
        SIPLocal,
        SIP,
        IAXLocal,
        IAX,
        RTSPLocal,
        RTSP,
        ZRTPLocal,
        ZRTP,
        MSRPLocal,
        MSRP,
        HTTP,
        APIDispatche,
        Activation,
        Application
    };

    public enum LoggingFacility {
        Library,
        ZDK,
        UI,
        Network,
        Provisioning,
        Softphone,
        Audio,
        Configuration,
        Contacts,
        Utility,
        Persistence
    };

    /// <summary>
    /// Values rise from None (0) to Stack (6), so a numeric comparison follows declaration order.
    /// </summary>
    public enum LoggingLevel {
        None,
        Critical,
        Error,
        Warning,
        Info,
        Debug,
        Stack
    };

    public enum MessageStatus {
        NA,
        Sending,
        Sent,
        SendingFailed
    };

    public enum MessageType
    {
        NA,
        Simple,
        MSRP
    };

    public enum NetworkQualityLevel
    {
        Pending,
        None,
        VeryBad,
        Bad,
        Normal,
        Perfect,
        Unknown,
        /// <summary>
        /// Unknown (6) sits between Perfect (5) and Average (7), with Pending at 0 and None at 1. A
        /// numeric greater-than test therefore mixes these in among the graded levels.
        /// </summary>
        Average,
        Good,
        VeryGood,
        Excellent
    };

    public enum NetworkType {
        Blocked,
        SymmetricFirewall,
        Open,
        FullConeNAT,
        SymmetricNAT,
        PortRestrictedNAT,
        RestrictConeNAT,
        NotSymmetricNAT,
        Unknown
    };

    public enum OSCallRejectionReason {
        /// <summary>
        /// NA is 0, the value a zero-initialised rejection reason takes.
        /// </summary>
        NA,
        UserIgnored,
        TimedOut,
        OtherIncomingCall,
        EmergencyCallExists,
        InvalidCallState
    };
}
