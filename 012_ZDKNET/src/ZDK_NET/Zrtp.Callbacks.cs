/*
 * Declares event callback signatures in pairs: a managed delegate and a twin with the same name
 * plus Unmanaged. The managed form takes ZDK_NET objects, strings, lists and enums. The Unmanaged
 * form takes pointers to NativeCppLayouts types and the ZDK-namespace enums of the same names.
 * Each pair matches argument for argument in count and order. Plain int, long and double arguments
 * appear unchanged in both forms. OnServiceState is the one managed delegate without an Unmanaged
 * twin.
 */
namespace ZDK_NET
{
    /// <summary>
    /// Natively, coordinator arrives as a Block16Bytes19 pointer. The same block type stands for
    /// OSCallCoordinator in the end, hold, reject and resume request callbacks too.
    /// </summary>
    public delegate void OnAcceptCallRequest(ZDK_NET.OSCallCoordinator coordinator, ZDK_NET.CallMediaChannel acceptedMedia);
    /// <summary>
    /// The unsafe modifier is needed only for the pointer parameter; acceptedMedia passes by value
    /// as the ZDK enum.
    /// </summary>
    public unsafe delegate void OnAcceptCallRequestUnmanaged(NativeCppLayouts.Block16Bytes19* coordinator, ZDK.CallMediaChannel acceptedMedia);

    public delegate void OnAccountCallOwnershipChanged(ZDK_NET.Account account, ZDK_NET.Call call, ZDK_NET.OwnershipChange action);
    /// <summary>
    /// account and call arrive as AccountHandle and CallHandle pointers. These are the same handle
    /// types used by every account and call parameter in this file.
    /// </summary>
    public unsafe delegate void OnAccountCallOwnershipChangedUnmanaged(NativeCppLayouts.AccountHandle* account, NativeCppLayouts.CallHandle* call, ZDK.OwnershipChange action);

    public delegate void OnAccountChatMessageReceived(ZDK_NET.Account account, string pPeer, string pContent);
    /// <summary>
    /// Both strings arrive as Block16Bytes42 pointers. Every managed string parameter in this file
    /// has that same native form.
    /// </summary>
    public unsafe delegate void OnAccountChatMessageReceivedUnmanaged(NativeCppLayouts.AccountHandle* account, NativeCppLayouts.Block16Bytes42* pPeer, NativeCppLayouts.Block16Bytes42* pContent);

    public delegate void OnAccountExtendedError(ZDK_NET.Account account, ZDK_NET.ExtendedError error);
    /// <summary>
    /// ExtendedError maps to Block16Bytes10 here and in every other ExtendedError parameter: call,
    /// transfer, ZRTP, message and probe errors alike.
    /// </summary>
    public unsafe delegate void OnAccountExtendedErrorUnmanaged(NativeCppLayouts.AccountHandle* account, NativeCppLayouts.Block16Bytes10* error);

    public delegate void OnAccountIncomingCall(ZDK_NET.Account account, ZDK_NET.Call call);
    public unsafe delegate void OnAccountIncomingCallUnmanaged(NativeCppLayouts.AccountHandle* account, NativeCppLayouts.CallHandle* call);

    /// <summary>
    /// isRetrying stays an int in both forms rather than becoming a bool, and inSeconds passes
    /// through unchanged.
    /// </summary>
    public delegate void OnAccountRetryingRegistration(ZDK_NET.Account account, int isRetrying, int inSeconds);
    public unsafe delegate void OnAccountRetryingRegistrationUnmanaged(NativeCppLayouts.AccountHandle* account, int isRetrying, int inSeconds);

    public delegate void OnAccountSipHeaderFields(ZDK_NET.Account account, System.Collections.Generic.List<ZDK_NET.HeaderField> headerFields);
    /// <summary>
    /// The header fields arrive as a single Block16Bytes58 pointer and are surfaced as a List of
    /// HeaderField. OnCallSipHeaderFields uses the same pairing.
    /// </summary>
    public unsafe delegate void OnAccountSipHeaderFieldsUnmanaged(NativeCppLayouts.AccountHandle* account, NativeCppLayouts.Block16Bytes58* headerFields);

    public delegate void OnAccountStatusChanged(ZDK_NET.Account account, ZDK_NET.AccountStatus status, int statusCode);
    /// <summary>
    /// statusCode travels as a separate int next to the status enum and is unchanged between the
    /// two forms.
    /// </summary>
    public unsafe delegate void OnAccountStatusChangedUnmanaged(NativeCppLayouts.AccountHandle* account, ZDK.AccountStatus status, int statusCode);

    public delegate void OnAccountUserSipOutboundMissing(ZDK_NET.Account account);
    public unsafe delegate void OnAccountUserSipOutboundMissingUnmanaged(NativeCppLayouts.AccountHandle* account);

    public delegate void OnCallDTMFReceived(ZDK_NET.Call call, ZDK_NET.DTMFCodes dtmf);
    /// <summary>
    /// The DTMF code passes by value as an enum, with no pointer besides the call handle.
    /// </summary>
    public unsafe delegate void OnCallDTMFReceivedUnmanaged(NativeCppLayouts.CallHandle* call, ZDK.DTMFCodes dtmf);

    public delegate void OnCallDTMFResult(ZDK_NET.Call call, ZDK_NET.Result result);
    public unsafe delegate void OnCallDTMFResultUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.Block16Bytes27* result);

    public delegate void OnCallExtendedError(ZDK_NET.Call call, ZDK_NET.ExtendedError error);
    public unsafe delegate void OnCallExtendedErrorUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.Block16Bytes10* error);

    /// <summary>
    /// callChannel is an int here, whereas OnCallSecurityLevelChanged passes the channel as the
    /// CallMediaChannel enum. The two callbacks do not share a channel type.
    /// </summary>
    public delegate void OnCallNetworkQualityLevel(ZDK_NET.Call call, int callChannel, ZDK_NET.NetworkQualityLevel qualityLevel);
    public unsafe delegate void OnCallNetworkQualityLevelUnmanaged(NativeCppLayouts.CallHandle* call, int callChannel, ZDK.NetworkQualityLevel qualityLevel);

    public delegate void OnCallNetworkStatistics(ZDK_NET.Call call, ZDK_NET.NetworkStatistics networkStatistics);
    public unsafe delegate void OnCallNetworkStatisticsUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.Block16Bytes18* networkStatistics);

    /// <summary>
    /// The parameter named qualityLevel carries a CallSecurityLevel value in both forms.
    /// </summary>
    public delegate void OnCallSecurityLevelChanged(ZDK_NET.Call call, ZDK_NET.CallMediaChannel callChannel, ZDK_NET.CallSecurityLevel qualityLevel);
    public unsafe delegate void OnCallSecurityLevelChangedUnmanaged(NativeCppLayouts.CallHandle* call, ZDK.CallMediaChannel callChannel, ZDK.CallSecurityLevel qualityLevel);

    public delegate void OnCallSipHeaderFields(ZDK_NET.Call call, System.Collections.Generic.List<ZDK_NET.HeaderField> headerFields);
    public unsafe delegate void OnCallSipHeaderFieldsUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.Block16Bytes58* headerFields);

    public delegate void OnCallStatusChanged(ZDK_NET.Call call, ZDK_NET.CallStatus status);
    /// <summary>
    /// status arrives through a CallStatusHandle pointer, not as an enum value like the status in
    /// OnAccountStatusChanged.
    /// </summary>
    public unsafe delegate void OnCallStatusChangedUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.CallStatusHandle* status);

    public delegate void OnCallTransferFailure(ZDK_NET.Call call, ZDK_NET.ExtendedError error);
    public unsafe delegate void OnCallTransferFailureUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.Block16Bytes10* error);

    /// <summary>
    /// name, number and uri are three strings of one type, in that order. Swapping two of them
    /// would still compile in either form.
    /// </summary>
    public delegate void OnCallTransferStarted(ZDK_NET.Call call, string name, string number, string uri);
    public unsafe delegate void OnCallTransferStartedUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.Block16Bytes42* name, NativeCppLayouts.Block16Bytes42* number, NativeCppLayouts.Block16Bytes42* uri);

    public delegate void OnCallTransferSucceeded(ZDK_NET.Call call);
    public unsafe delegate void OnCallTransferSucceededUnmanaged(NativeCppLayouts.CallHandle* call);

    public delegate void OnCallZrtpFailed(ZDK_NET.Call call, ZDK_NET.ExtendedError error);
    public unsafe delegate void OnCallZrtpFailedUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.Block16Bytes10* error);

    public delegate void OnCallZrtpSecondaryError(ZDK_NET.Call call, int callChannel, ZDK_NET.ExtendedError error);
    public unsafe delegate void OnCallZrtpSecondaryErrorUnmanaged(NativeCppLayouts.CallHandle* call, int callChannel, NativeCppLayouts.Block16Bytes10* error);

    /// <summary>
    /// This callback takes eleven arguments in a fixed order. knownPeer, cacheMismatch and
    /// peerKnowsUs are adjacent ints, so the compiler cannot catch a mix-up among them. zidHex and
    /// sas are the two strings, and the five ZRTP enums switch to the ZDK namespace in the
    /// Unmanaged form.
    /// </summary>
    public delegate void OnCallZrtpSuccess(ZDK_NET.Call call, string zidHex, int knownPeer, int cacheMismatch, int peerKnowsUs, ZDK_NET.ZRTPSASEncoding sasEncoding, string sas, ZDK_NET.ZRTPHashAlgorithm hash, ZDK_NET.ZRTPCipherAlgorithm cipher, ZDK_NET.ZRTPAuthTag authTag, ZDK_NET.ZRTPKeyAgreement keyAgreement);
    public unsafe delegate void OnCallZrtpSuccessUnmanaged(NativeCppLayouts.CallHandle* call, NativeCppLayouts.Block16Bytes42* zidHex, int knownPeer, int cacheMismatch, int peerKnowsUs, ZDK.ZRTPSASEncoding sasEncoding, NativeCppLayouts.Block16Bytes42* sas, ZDK.ZRTPHashAlgorithm hash, ZDK.ZRTPCipherAlgorithm cipher, ZDK.ZRTPAuthTag authTag, ZDK.ZRTPKeyAgreement keyAgreement);

    public delegate void OnCallsProviderActiveCallChanged(ZDK_NET.CallsProvider callsProvider, ZDK_NET.Call activeCall);
    /// <summary>
    /// The provider arrives as a CallsProviderHandle pointer; activeCall uses the ordinary
    /// CallHandle.
    /// </summary>
    public unsafe delegate void OnCallsProviderActiveCallChangedUnmanaged(NativeCppLayouts.CallsProviderHandle* callsProvider, NativeCppLayouts.CallHandle* activeCall);

    public delegate void OnCallsProviderCallAdded(ZDK_NET.CallsProvider callsProvider, ZDK_NET.Call call);
    public unsafe delegate void OnCallsProviderCallAddedUnmanaged(NativeCppLayouts.CallsProviderHandle* callsProvider, NativeCppLayouts.CallHandle* call);

    public delegate void OnCallsProviderCallRemoved(ZDK_NET.CallsProvider callsProvider, ZDK_NET.Call call);
    public unsafe delegate void OnCallsProviderCallRemovedUnmanaged(NativeCppLayouts.CallsProviderHandle* callsProvider, NativeCppLayouts.CallHandle* call);

    public delegate void OnConferenceAdded(ZDK_NET.ConferenceProvider confProvider, ZDK_NET.Conference conference);
    /// <summary>
    /// The conference provider arrives as a Block16Bytes01 pointer, the same form
    /// OnConferenceRemovedUnmanaged uses.
    /// </summary>
    public unsafe delegate void OnConferenceAddedUnmanaged(NativeCppLayouts.Block16Bytes01* confProvider, NativeCppLayouts.ConferenceHandle* conference);

    /// <summary>
    /// Unlike the other error callbacks, this one delivers a plain string message rather than an
    /// ExtendedError.
    /// </summary>
    public delegate void OnConferenceExtendedError(ZDK_NET.Conference conf, string message);
    public unsafe delegate void OnConferenceExtendedErrorUnmanaged(NativeCppLayouts.ConferenceHandle* conf, NativeCppLayouts.Block16Bytes42* message);

    public delegate void OnConferenceParticipantJoined(ZDK_NET.Conference conf, ZDK_NET.Call call);
    public unsafe delegate void OnConferenceParticipantJoinedUnmanaged(NativeCppLayouts.ConferenceHandle* conf, NativeCppLayouts.CallHandle* call);

    public delegate void OnConferenceParticipantRemoved(ZDK_NET.Conference conf, ZDK_NET.Call call);
    public unsafe delegate void OnConferenceParticipantRemovedUnmanaged(NativeCppLayouts.ConferenceHandle* conf, NativeCppLayouts.CallHandle* call);

    public delegate void OnConferenceRemoved(ZDK_NET.ConferenceProvider confProvider, ZDK_NET.Conference conference);
    public unsafe delegate void OnConferenceRemovedUnmanaged(NativeCppLayouts.Block16Bytes01* confProvider, NativeCppLayouts.ConferenceHandle* conference);

    /// <summary>
    /// requestId ties this result back to the call that started the request. The contacts arrive in
    /// a native list (Block16Bytes53) and are surfaced as a List of MivobexContact.
    /// </summary>
    public delegate void OnContactList(long requestId, ZDK_NET.MivobexContactSearchCriteria searchCriteria, ZDK_NET.MivobexRequestState state, ZDK_NET.Pagination pagination, System.Collections.Generic.List<ZDK_NET.MivobexContact> contactsList);
    /// <summary>
    /// Pagination maps to Block16Bytes22, while search criteria and state come through their own
    /// handle pointers.
    /// </summary>
    public unsafe delegate void OnContactListUnmanaged(long requestId, NativeCppLayouts.ContactSearchCriteriaHandle* searchCriteria, NativeCppLayouts.RequestStateHandle* state, NativeCppLayouts.Block16Bytes22* pagination, NativeCppLayouts.Block16Bytes53* contactsList);

    public delegate void OnContextActivationCompleted(ZDK_NET.Context context, ZDK_NET.ActivationResult activationResult);
    /// <summary>
    /// context is a Block16Bytes03 pointer, shared with OnContextSecureCertStatusUnmanaged. The
    /// activation result uses ActivationResultHandle.
    /// </summary>
    public unsafe delegate void OnContextActivationCompletedUnmanaged(NativeCppLayouts.Block16Bytes03* context, NativeCppLayouts.ActivationResultHandle* activationResult);

    public delegate void OnContextSecureCertStatus(ZDK_NET.Context context, ZDK_NET.SecureCertData secureCert);
    public unsafe delegate void OnContextSecureCertStatusUnmanaged(NativeCppLayouts.Block16Bytes03* context, NativeCppLayouts.Block16Bytes31* secureCert);

    public delegate void OnDefaultAccountChanged(ZDK_NET.AccountProvider accountProvider, ZDK_NET.Account account);
    public unsafe delegate void OnDefaultAccountChangedUnmanaged(NativeCppLayouts.AccountProviderHandle* accountProvider, NativeCppLayouts.AccountHandle* account);

    /// <summary>
    /// OnDeviceError and OnDeviceStateChange have identical parameter lists, so one method can be
    /// attached to either delegate type.
    /// </summary>
    public delegate void OnDeviceError(ZDK_NET.AudioDevice audioDevice, ZDK_NET.AudioDeviceState deviceState);
    public unsafe delegate void OnDeviceErrorUnmanaged(NativeCppLayouts.AudioDeviceHandle* audioDevice, ZDK.AudioDeviceState deviceState);

    public delegate void OnDeviceOpenError(System.Collections.Generic.List<ZDK_NET.AudioDevice> deviceList);
    /// <summary>
    /// The device list is the only argument and arrives as one Block16Bytes52 pointer.
    /// </summary>
    public unsafe delegate void OnDeviceOpenErrorUnmanaged(NativeCppLayouts.Block16Bytes52* deviceList);

    public delegate void OnDeviceStateChange(ZDK_NET.AudioDevice audioDevice, ZDK_NET.AudioDeviceState deviceState);
    public unsafe delegate void OnDeviceStateChangeUnmanaged(NativeCppLayouts.AudioDeviceHandle* audioDevice, ZDK.AudioDeviceState deviceState);

    public delegate void OnDnsFailed(ZDK_NET.DNSRequest dns);
    /// <summary>
    /// DNSRequest maps to Block16Bytes06 here and in OnDnsResultUnmanaged.
    /// </summary>
    public unsafe delegate void OnDnsFailedUnmanaged(NativeCppLayouts.Block16Bytes06* dns);

    public delegate void OnDnsResult(ZDK_NET.DNSRequest dns, string result);
    public unsafe delegate void OnDnsResultUnmanaged(NativeCppLayouts.Block16Bytes06* dns, NativeCppLayouts.Block16Bytes42* result);

    public delegate void OnEndCallRequest(ZDK_NET.OSCallCoordinator coordinator, ZDK_NET.OriginType origin);
    public unsafe delegate void OnEndCallRequestUnmanaged(NativeCppLayouts.Block16Bytes19* coordinator, ZDK.OriginType origin);

    public delegate void OnEnergyLevelChange(double inLevel, double outLevel);
    /// <summary>
    /// Both levels are doubles and no pointer appears, yet the Unmanaged form is still declared
    /// unsafe.
    /// </summary>
    public unsafe delegate void OnEnergyLevelChangeUnmanaged(double inLevel, double outLevel);

    public delegate void OnEventState(ZDK_NET.MivobexEventType @event, ZDK_NET.MivobexEventState state);
    public unsafe delegate void OnEventStateUnmanaged(ZDK.MivobexEventType @event, NativeCppLayouts.EventStateHandle* state);

    public delegate void OnHoldCallRequest(ZDK_NET.OSCallCoordinator coordinator, ZDK_NET.OriginType origin);
    public unsafe delegate void OnHoldCallRequestUnmanaged(NativeCppLayouts.Block16Bytes19* coordinator, ZDK.OriginType origin);

    public delegate void OnInputLevelChange(ZDK_NET.AudioDevice audioDevice, double level);
    /// <summary>
    /// The input, output and ring level callbacks share one shape: an AudioDevice handle and a
    /// double level.
    /// </summary>
    public unsafe delegate void OnInputLevelChangeUnmanaged(NativeCppLayouts.AudioDeviceHandle* audioDevice, double level);

    public delegate void OnIntegrationList(long requestId, ZDK_NET.MivobexRequestState state, System.Collections.Generic.List<ZDK_NET.MivobexIntegration> integrationsList);
    /// <summary>
    /// The integrations arrive in a Block16Bytes54 list, with state as a RequestStateHandle.
    /// </summary>
    public unsafe delegate void OnIntegrationListUnmanaged(long requestId, NativeCppLayouts.RequestStateHandle* state, NativeCppLayouts.Block16Bytes54* integrationsList);

    public delegate void OnMessageExtendedError(ZDK_NET.Message msg, ZDK_NET.ExtendedError error);
    /// <summary>
    /// Message maps to Block16Bytes16 in both message callbacks.
    /// </summary>
    public unsafe delegate void OnMessageExtendedErrorUnmanaged(NativeCppLayouts.Block16Bytes16* msg, NativeCppLayouts.Block16Bytes10* error);

    public delegate void OnMessageStatusChanged(ZDK_NET.Message msg, ZDK_NET.MessageStatus status);
    public unsafe delegate void OnMessageStatusChangedUnmanaged(NativeCppLayouts.Block16Bytes16* msg, ZDK.MessageStatus status);

    public delegate void OnOutputLevelChange(ZDK_NET.AudioDevice audioDevice, double level);
    public unsafe delegate void OnOutputLevelChangeUnmanaged(NativeCppLayouts.AudioDeviceHandle* audioDevice, double level);

    public delegate void OnProbeError(ZDK_NET.Account account, ZDK_NET.ProbeState curState, ZDK_NET.ExtendedError error);
    /// <summary>
    /// ProbeState passes as an enum here and in OnProbeState, while the error uses the shared
    /// ExtendedError block.
    /// </summary>
    public unsafe delegate void OnProbeErrorUnmanaged(NativeCppLayouts.AccountHandle* account, ZDK.ProbeState curState, NativeCppLayouts.Block16Bytes10* error);

    public delegate void OnProbeFailed(ZDK_NET.Account account, ZDK_NET.ExtendedError error);
    public unsafe delegate void OnProbeFailedUnmanaged(NativeCppLayouts.AccountHandle* account, NativeCppLayouts.Block16Bytes10* error);

    public delegate void OnProbeState(ZDK_NET.Account account, ZDK_NET.ProbeState newState);
    public unsafe delegate void OnProbeStateUnmanaged(NativeCppLayouts.AccountHandle* account, ZDK.ProbeState newState);

    public delegate void OnProbeSuccess(ZDK_NET.Account account, ZDK_NET.TransportType transport);
    /// <summary>
    /// The transport passes by value as the ZDK TransportType enum.
    /// </summary>
    public unsafe delegate void OnProbeSuccessUnmanaged(NativeCppLayouts.AccountHandle* account, ZDK.TransportType transport);

    public delegate void OnProfile(long requestId, ZDK_NET.MivobexProfile profile);
    /// <summary>
    /// The profile arrives through a ProfileHandle, keyed by the same kind of long requestId as the
    /// list callbacks.
    /// </summary>
    public unsafe delegate void OnProfileUnmanaged(long requestId, NativeCppLayouts.ProfileHandle* profile);

    public delegate void OnRejectCallRequest(ZDK_NET.OSCallCoordinator coordinator, ZDK_NET.OSCallRejectionReason rejectionReason);
    public unsafe delegate void OnRejectCallRequestUnmanaged(NativeCppLayouts.Block16Bytes19* coordinator, ZDK.OSCallRejectionReason rejectionReason);

    public delegate void OnRequestState(long requestId, ZDK_NET.MivobexRequestState state);
    /// <summary>
    /// This carries only the request id and a RequestStateHandle. The same handle type carries
    /// state in OnContactList and OnIntegrationList.
    /// </summary>
    public unsafe delegate void OnRequestStateUnmanaged(long requestId, NativeCppLayouts.RequestStateHandle* state);

    public delegate void OnResumeCallRequest(ZDK_NET.OSCallCoordinator coordinator, ZDK_NET.OriginType origin);
    public unsafe delegate void OnResumeCallRequestUnmanaged(NativeCppLayouts.Block16Bytes19* coordinator, ZDK.OriginType origin);

    public delegate void OnRingLevelChange(ZDK_NET.AudioDevice audioDevice, double level);
    public unsafe delegate void OnRingLevelChangeUnmanaged(NativeCppLayouts.AudioDeviceHandle* audioDevice, double level);

    /// <summary>
    /// No Unmanaged counterpart is declared for this delegate, so it has no native signature in
    /// this file.
    /// </summary>
    public delegate void OnServiceState(ZDK_NET.MivobexServiceState state);
}
