// Stands in for the softphone SDK's event-handler objects (ContextEventsHandler, AccountEventsHandler,
// CallEventsHandler, AudioEventsHandler): the events a phone subscribes to, typed with ZDK_NET's callbacks.
// The vendor's library can't be had; the stand-in's context, accounts and calls raise them.
using System.Collections.Generic;

namespace ZDK_NET
{
    /// <summary>
    /// Raised when STUN has found the kind of network the account is behind; ZDK_NET declares no callback for it.
    /// </summary>
    public delegate void OnStunNetworkDiscovered(Account account, NetworkType networkType);

    public class ContextEventsHandler
    {
        public event OnContextActivationCompleted OnContextActivationCompleted;
        public event OnContextSecureCertStatus OnContextSecureCertStatus;

        internal void RaiseActivationCompleted(Context context, ActivationResult result)
        {
            OnContextActivationCompleted handler = OnContextActivationCompleted;
            if (handler != null)
                handler(context, result);
        }
    }

    public class AccountEventsHandler
    {
        public event OnAccountStatusChanged OnAccountStatusChanged;
        public event OnAccountExtendedError OnAccountExtendedError;
        public event OnAccountRetryingRegistration OnAccountRetryingRegistration;
        public event OnAccountIncomingCall OnAccountIncomingCall;
        public event OnStunNetworkDiscovered OnStunNetworkDiscovered;

        internal void RaiseStatusChanged(Account account, AccountStatus status, int statusCode)
        {
            OnAccountStatusChanged handler = OnAccountStatusChanged;
            if (handler != null)
                handler(account, status, statusCode);
        }

        internal void RaiseExtendedError(Account account, ExtendedError error)
        {
            OnAccountExtendedError handler = OnAccountExtendedError;
            if (handler != null)
                handler(account, error);
        }
    }

    public class CallEventsHandler
    {
        public event OnCallSipHeaderFields OnCallSipHeaderFields;
        public event OnCallExtendedError OnCallExtendedError;
        public event OnCallNetworkQualityLevel OnCallNetworkQualityLevel;
        public event OnCallNetworkStatistics OnCallNetworkStatistics;
        public event OnCallStatusChanged OnCallStatusChanged;

        internal void RaiseStatusChanged(Call call, CallStatus status)
        {
            OnCallStatusChanged handler = OnCallStatusChanged;
            if (handler != null)
                handler(call, status);
        }
    }

    public class AudioEventsHandler
    {
        public event OnEnergyLevelChange OnEnergyLevelChange;
    }
}
