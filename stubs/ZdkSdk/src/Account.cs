// Stands in for the softphone SDK's accounts and calls (AccountProvider, Account, its configuration, Call,
// CallStatus). The vendor's library can't be had; accounts, registrations and calls live in memory and
// their changes reach the listeners as the SDK's callbacks would. There is no network here, so no call
// ever comes in and a registration is not sent to a registrar.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZDK_NET
{
    public class AccountProvider
    {
        private readonly Context m_Context;
        private readonly List<Account> m_Accounts = new List<Account>();

        internal AccountProvider(Context context)
        {
            m_Context = context;
        }

        public Account CreateUserAccount()
        {
            Account account = new Account(m_Context);
            lock (m_Accounts)
                m_Accounts.Add(account);
            return account;
        }

        public AccountConfig CreateAccountConfiguration()
        {
            return new AccountConfig();
        }

        public SIPConfig CreateSIPConfiguration()
        {
            return new SIPConfig();
        }

        public StunConfig CreateStunConfiguration()
        {
            return new StunConfig();
        }

        internal void Remove(Account account)
        {
            lock (m_Accounts)
                m_Accounts.Remove(account);
        }

        internal void DisposeAll()
        {
            Account[] accounts;
            lock (m_Accounts)
                accounts = m_Accounts.ToArray();
            foreach (Account account in accounts)
                account.Dispose();
        }
    }

    public class AccountConfig
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public ProtocolType Type { get; set; }
        public SIPConfig SIP { get; set; }
    }

    public class SIPConfig
    {
        public RTCPFeedbackType RTCPFeedback { get; set; }
        public bool EnablePreconditions { get; set; }
        public TransportType Transport { get; set; }
        public string Domain { get; set; }
        public bool EnableVideoFMTP { get; set; }
        public bool EnablePrivacy { get; set; }
        public bool HeaderDump { get; set; }
        public RPortType RPort { get; set; }
        public StunConfig Stun { get; set; }
    }

    public class StunConfig
    {
        public bool AllowOnPrivateAddress { get; set; }
        public bool AllowWithPrivateSipServer { get; set; }
        public bool STUNEnabled { get; set; }
        public string STUNServer { get; set; }
        public int STUNPort { get; set; }
        public int STUNRefresh { get; set; }
    }

    public class Account : IDisposable
    {
        private readonly Context m_Context;
        private readonly List<Call> m_Calls = new List<Call>();
        private AccountEventsHandler m_Listener;
        private bool m_Created;

        internal Account(Context context)
        {
            m_Context = context;
            RegistrationStatus = AccountStatus.None;
        }

        public string AccountName { get; set; }
        public List<AudioVideoCodecs> MediaCodecs { get; set; }
        public AccountConfig Configuration { get; set; }
        public AccountStatus RegistrationStatus { get; private set; }

        public void SetStatusEventListener(AccountEventsHandler listener)
        {
            m_Listener = listener;
        }

        /// <summary>
        /// Creates the user from the configuration: a SIP account needs a user name and a domain.
        /// </summary>
        public Result CreateUser()
        {
            if (!m_Context.ContextRunning)
                return new Result(ResultCode.Failed, "Context not running");
            if (Configuration == null || Configuration.Type != ProtocolType.SIP || Configuration.SIP == null)
                return new Result(ResultCode.Failed, "No SIP configuration");
            if (String.IsNullOrEmpty(Configuration.UserName) || String.IsNullOrEmpty(Configuration.SIP.Domain))
                return new Result(ResultCode.Failed, "User name and domain are required");
            m_Created = true;
            return new Result(ResultCode.OK, "User created");
        }

        public Result RegisterAccount()
        {
            if (!m_Created)
            {
                if (m_Listener != null)
                    m_Listener.RaiseExtendedError(this, new ExtendedError("User not created"));
                return new Result(ResultCode.Failed, "User not created");
            }
            ChangeStatus(AccountStatus.Activating, 0);
            // The status code is fixed at 200 and success follows at once, whereas a real SIP
            // registration reports the code the registrar answers with once its reply arrives.
            ChangeStatus(AccountStatus.ActivatingSuccessful, 200);
            return new Result(ResultCode.OK, "Registered");
        }

        public Result ReplaceUserRegistration()
        {
            return RegisterAccount();
        }

        public Result UnRegister()
        {
            if (RegistrationStatus != AccountStatus.ActivatingSuccessful && RegistrationStatus != AccountStatus.Disconnecting)
                return new Result(ResultCode.Failed, "Not registered");
            ChangeStatus(AccountStatus.Unregistering, 0);
            ChangeStatus(AccountStatus.Disconnected, 200);
            return new Result(ResultCode.OK, "Unregistered");
        }

        public List<Call> GetActiveCalls()
        {
            lock (m_Calls)
                return m_Calls.Where(c => c.Status.LineStatus != CallLineStatus.Disconnected).ToList();
        }

        public void Dispose()
        {
            lock (m_Calls)
                m_Calls.Clear();
            m_Listener = null;
            m_Created = false;
            RegistrationStatus = AccountStatus.None;
            m_Context.AccountProvider.Remove(this);
        }

        private void ChangeStatus(AccountStatus status, int statusCode)
        {
            RegistrationStatus = status;
            m_Context.Logger.Write(LoggingLevel.Info, "Account " + AccountName + ": " + status);
            if (m_Listener != null)
                m_Listener.RaiseStatusChanged(this, status, statusCode);
        }

        internal void Remove(Call call)
        {
            lock (m_Calls)
                m_Calls.Remove(call);
        }
    }

    public class CallStatus
    {
        internal CallStatus(CallLineStatus lineStatus)
        {
            LineStatus = lineStatus;
        }

        public CallLineStatus LineStatus { get; private set; }
    }

    public class Call
    {
        private readonly Account m_Account;
        private CallEventsHandler m_Listener;

        internal Call(Account account, string calleeNumber, CallLineStatus lineStatus)
        {
            m_Account = account;
            CalleeNumber = calleeNumber;
            Status = new CallStatus(lineStatus);
        }

        public string CalleeNumber { get; private set; }
        public CallStatus Status { get; private set; }
        public bool Muted { get; set; }

        public void SetCallStatusListener(CallEventsHandler listener)
        {
            m_Listener = listener;
        }

        /// <summary>
        /// Tells the caller that the phone rings; only an offered call can ring.
        /// </summary>
        public Result Ringing()
        {
            if (Status.LineStatus != CallLineStatus.ServerAlerting)
                return new Result(ResultCode.Failed, "Call not offered");
            ChangeStatus(CallLineStatus.ClientRinging);
            return new Result(ResultCode.OK, "Ringing");
        }

        public Result AcceptCall()
        {
            if (Status.LineStatus != CallLineStatus.ServerAlerting && Status.LineStatus != CallLineStatus.ClientRinging)
                return new Result(ResultCode.Failed, "Call not ringing");
            ChangeStatus(CallLineStatus.ClientConnected);
            return new Result(ResultCode.OK, "Call accepted");
        }

        public Result HangUp()
        {
            if (Status.LineStatus == CallLineStatus.Disconnected)
                return new Result(ResultCode.Failed, "Call already ended");
            ChangeStatus(CallLineStatus.Disconnected);
            m_Account.Remove(this);
            return new Result(ResultCode.OK, "Call ended");
        }

        private void ChangeStatus(CallLineStatus lineStatus)
        {
            Status = new CallStatus(lineStatus);
            if (m_Listener != null)
                m_Listener.RaiseStatusChanged(this, Status);
        }
    }
}
