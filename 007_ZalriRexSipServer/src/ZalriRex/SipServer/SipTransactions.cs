/*
 * Implements the SIP client and server transaction state machines for INVITE and non-INVITE
 * requests. Each transaction takes messages through ProcessRequest and ProcessResponse. It
 * retransmits over UDP on a timer that doubles its interval, and it ends on a timeout of 64·T1. It
 * reports to the core through TransactionStarted, TransactionCompleted and TransactionTerminated.
 * Flags and timer handles are shared across timer callbacks and incoming messages, so they change
 * only under m_Sync. SetTerminated makes sure the core hears about termination exactly once.
 */
using System;
using ZalriRex.Tools.Collections;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// An RFC 3261 transaction: the request that opened it and the responses that answer it. Requests
    /// and responses are handed in through Process; the core is told when it starts, completes (its
    /// final response, or null on a timeout) and terminates.
    /// </summary>
    public abstract partial class SipTransaction
    {
        /// <summary>
        /// Guards the state flags and both timer handles, which are reached from timer callbacks as
        /// well as from incoming messages.
        /// </summary>
        protected readonly object m_Sync = new object();
        protected UACore m_Core;
        private IDisposable m_RetransmitTimer;
        private IDisposable m_TimeoutTimer;

        protected SipTransaction(SipRequest request, UACore core)
        {
            InitialRequest = request;
            m_Core = core;
            // Links the request back to the transaction so later code can find it from the message
            // alone.
            request.Transaction = this;
            CreationTime = DateTime.Now;
            Valid = true;
            StateDescription = "Calling";
        }

        /// <summary>The key under which the core keeps the transaction.</summary>
        public string m_Id;
        public SipRequest InitialRequest { get; protected set; }
        /// <summary>False once the core has sent the request again in another transaction.</summary>
        public bool Valid { get; set; }
        public bool IsCompleted { get; protected set; }
        public bool IsTerminated { get; protected set; }
        public bool Aborted { get; protected set; }
        public DateTime CreationTime { get; private set; }
        public string StateDescription { get; protected set; }

        protected bool IsUdp
        {
            // A request with no Via is treated as UDP, so it still gets retransmissions.
            get { return InitialRequest.SipHeaders.Via.Count == 0 || InitialRequest.SipHeaders.Via[0].Udp; }
        }

        public void Process(SipRequest request) { ProcessRequest(request); }
        public void Process(SipResponse response) { ProcessResponse(response); }

        public abstract void ProcessRequest(SipRequest request);
        public abstract void ProcessResponse(SipResponse response);

        protected abstract AsyncExecutionTimer Timer { get; }

        /// <summary>Sends the message now and again at T1, 2·T1, ... (capped at T2 unless INVITE) while unreliable.</summary>
        protected void SendWithRetransmits(SipMessage message, bool capAtT2)
        {
            // The message goes out once right away. Any earlier retransmission, such as one for a
            // previous response, is cancelled before a new schedule starts, and a new schedule
            // starts only over UDP.
            m_Core.Transport.Process(message);
            StopRetransmits();
            if (IsUdp)
                ScheduleRetransmit(message, m_Core.Settings.T1, capAtT2);
        }

        private void ScheduleRetransmit(SipMessage message, int interval, bool capAtT2)
        {
            lock (m_Sync)
            {
                // Each firing resends the message and schedules the next one at double the
                // interval. The chain ends when the transaction terminates or when StopRetransmits
                // disposes the handle, which always points to the latest scheduled firing.
                m_RetransmitTimer = Timer.Add(interval, () =>
                {
                    if (IsTerminated)
                        return;
                    m_Core.Transport.Process(message);
                    int next = interval * 2;
                    // With T1=500 and T2=4000, a capped message is resent after 500, 1000, 2000,
                    // 4000, 4000… ms. An uncapped message goes on doubling: 4000, then 8000.
                    if (capAtT2 && next > m_Core.Settings.T2)
                        next = m_Core.Settings.T2;
                    ScheduleRetransmit(message, next, capAtT2);
                });
            }
        }

        protected void StopRetransmits()
        {
            lock (m_Sync)
            {
                if (m_RetransmitTimer != null)
                    m_RetransmitTimer.Dispose();
                m_RetransmitTimer = null;
            }
        }

        protected void StartTimeout(int milliseconds, Action onTimeout)
        {
            lock (m_Sync)
            {
                if (m_TimeoutTimer != null)
                    m_TimeoutTimer.Dispose();
                // A new timeout replaces the pending one, so at most one timeout is armed at a
                // time.
                m_TimeoutTimer = Timer.Add(milliseconds, onTimeout);
            }
        }

        protected void StopTimers()
        {
            StopRetransmits();
            lock (m_Sync)
            {
                if (m_TimeoutTimer != null)
                    m_TimeoutTimer.Dispose();
                m_TimeoutTimer = null;
            }
        }

        /// <summary>Marks the transaction terminated; true the first time.</summary>
        protected bool SetTerminated()
        {
            lock (m_Sync)
            {
                // Only the first caller gets true. A timeout and an ACK that race therefore report
                // termination to the core only once.
                if (IsTerminated)
                    return false;
                IsTerminated = true;
                StateDescription = "Terminated";
            }
            // Timers are stopped outside the lock, after the flag is set, so a retransmission
            // callback already running sees IsTerminated and does not reschedule.
            StopTimers();
            return true;
        }

        protected static bool IsMagic(string branch)
        {
            // Requires the RFC 3261 magic cookie "z9hG4bK" plus at least one more character.
            return branch != null && branch.Length > 7 && branch.StartsWith("z9hG4bK", StringComparison.Ordinal);
        }

        public override string ToString()
        {
            return GetType().Name + " " + m_Id + " (" + StateDescription + ")";
        }
    }

    public abstract partial class SipServerTransaction : SipTransaction
    {
        protected SipResponse m_LastResponse;
        protected bool m_Started;

        protected SipServerTransaction(SipRequest request, UACore core) : base(request, core)
        {
            StateDescription = "Trying";
            // With an RFC 3261 branch, the key is the branch without its cookie, then the sent-by,
            // then the method. Otherwise m_Id stays null and the request must be matched with
            // Match.
            string branch = request.SipHeaders.Via[0].Parameters.Branch;
            if (IsMagic(branch))
            {
                // An ACK is keyed as INVITE so that it finds the INVITE transaction whose non-2xx
                // response it acknowledges.
                SipRequest.Method method = request.RequestLine.Method == SipRequest.Method.ACK ? SipRequest.Method.INVITE : request.RequestLine.Method;
                m_Id = branch.Substring(7) + request.SipHeaders.Via[0].SentBy + method;
            }
        }

        public SipResponse LastResponse { get { return m_LastResponse; } }

        /// <summary>Matching by RFC 2543 rules, for requests whose branch is not RFC 3261's.</summary>
        public bool Match(SipRequest request)
        {
            // The To tag is not compared for an ACK, because the ACK carries the tag that this
            // transaction's response added.
            SipRequest.Method method = request.RequestLine.Method == SipRequest.Method.ACK ? SipRequest.Method.INVITE : request.RequestLine.Method;
            SipHeaders mine = InitialRequest.SipHeaders, other = request.SipHeaders;
            return method == InitialRequest.RequestLine.Method
                && other.CallID.Value == mine.CallID.Value
                && other.CSeq.Sequence == mine.CSeq.Sequence
                && other.From.Parameters.Tag == mine.From.Parameters.Tag
                && other.Via[0].ToString() == mine.Via[0].ToString()
                && (request.RequestLine.Method == SipRequest.Method.ACK || other.To.Parameters.Tag == mine.To.Parameters.Tag);
        }

        /// <summary>Whether the CANCEL is for this (INVITE) transaction.</summary>
        public bool MatchCancel(SipRequest cancel)
        {
            if (InitialRequest.RequestLine.Method != SipRequest.Method.INVITE)
                return false;
            SipHeaders mine = InitialRequest.SipHeaders, other = cancel.SipHeaders;
            // A CANCEL with a magic branch matches on branch and sent-by alone. Otherwise Call-ID,
            // CSeq number, From tag and the whole top Via must all be equal.
            if (IsMagic(other.Via[0].Parameters.Branch))
                return other.Via[0].Parameters.Branch == mine.Via[0].Parameters.Branch && other.Via[0].SentBy == mine.Via[0].SentBy;
            return other.CallID.Value == mine.CallID.Value && other.CSeq.Sequence == mine.CSeq.Sequence
                && other.From.Parameters.Tag == mine.From.Parameters.Tag && other.Via[0].ToString() == mine.Via[0].ToString();
        }

        public override void ProcessRequest(SipRequest request)
        {
            bool first;
            lock (m_Sync)
            {
                // Only the first request starts the transaction. Any later request is a
                // retransmission or an ACK.
                first = !m_Started;
                m_Started = true;
            }
            if (first)
            {
                OnStarted();
                return;
            }
            if (request.RequestLine.Method == SipRequest.Method.ACK)
            {
                OnAck(request);
                return;
            }
            // A retransmitted request is answered with the last response sent, if there is one. A
            // non-INVITE transaction that has not answered yet sends nothing.
            SipResponse last = m_LastResponse;
            if (last != null)
                m_Core.Transport.Process(last);
        }

        protected abstract void OnStarted();
        protected virtual void OnAck(SipRequest ack) { }
    }

    public partial class SipServerInviteTransaction : SipServerTransaction
    {
        public SipServerInviteTransaction(SipRequest request, UACore core) : base(request, core) { }

        protected override AsyncExecutionTimer Timer { get { return m_Core.m_AsyncServerInviteTransactionTimer; } }

        protected override void OnStarted()
        {
            // An INVITE is answered with 100 Trying at once. Keeping the 100 as the last response
            // means a retransmitted INVITE gets it again.
            SipResponse trying = new SipResponse(InitialRequest, new SipResponse.ResponseStatus(100, "Trying"));
            m_LastResponse = trying;
            m_Core.Transport.Process(trying);
            m_Core.TransactionStarted(this);
        }

        public override void ProcessResponse(SipResponse response)
        {
            lock (m_Sync)
            {
                // Once a final response has been recorded, later responses from the core are
                // dropped.
                if (IsCompleted || IsTerminated)
                    return;
                m_LastResponse = response;
                if (!response.Is1xx)
                {
                    IsCompleted = true;
                    StateDescription = response.Is2xx ? "Accepted" : "Completed";
                }
                else
                    StateDescription = "Proceeding";
            }
            response.Transaction = this;
            // A dialog is created for a 2xx, or for a provisional response above 100 that has a To
            // tag. This happens only when the INVITE has no To tag, so it is not inside a dialog,
            // and no dialog exists yet.
            if (response.Is2xx || (response.Is1xx && response.StatusCode > 100 && response.SipHeaders.To.Parameters.Tag != null))
            {
                if (m_Core.GetDialog(InitialRequest, response) == null && InitialRequest.SipHeaders.To.Parameters.Tag == null)
                    m_Core.CreateDialog(InitialRequest, response);
            }
            if (response.Is1xx)
            {
                m_Core.Transport.Process(response);
                return;
            }
            if (response.Is2xx)
            {
                // The core starts retransmitting the 2xx when it handles the completion; the 2xx goes
                // out after that, on the same queue, so its ACK always finds the retransmission to stop.
                m_Core.TransactionCompleted(this, response);
                m_Core.m_ServerInviteTransactionHandler.Enqueue(response, r => m_Core.Transport.Process((SipMessage)r));
                // After a 2xx the transaction terminates at once and does not wait for the ACK.
                if (SetTerminated())
                    m_Core.TransactionTerminated(this, response);
                return;
            }
            // A non-2xx final response is retransmitted over UDP, doubling and capped at T2, until
            // its ACK arrives or 64·T1 passes. With T1=500, that is 32000 ms.
            SendWithRetransmits(response, true);
            m_Core.TransactionCompleted(this, response);
            StartTimeout(64 * m_Core.Settings.T1, () =>
            {
                if (SetTerminated())
                    m_Core.TransactionTerminated(this, m_LastResponse);
            });
        }

        protected override void OnAck(SipRequest ack)
        {
            // Only an ACK for a failure response confirms the transaction. An ACK that arrives
            // earlier, or after a success, is ignored.
            if (IsCompleted && m_LastResponse != null && m_LastResponse.IsFailure)
            {
                StateDescription = "Confirmed";
                StopRetransmits();
                if (SetTerminated())
                    m_Core.TransactionTerminated(this, m_LastResponse);
            }
        }
    }

    public partial class SipServerNonInviteTransaction : SipServerTransaction
    {
        public SipServerNonInviteTransaction(SipRequest request, UACore core) : base(request, core) { }

        protected override AsyncExecutionTimer Timer { get { return m_Core.m_AsyncServerNonInviteTransactionTimer; } }

        protected override void OnStarted()
        {
            m_Core.TransactionStarted(this);
        }

        public override void ProcessResponse(SipResponse response)
        {
            lock (m_Sync)
            {
                if (IsCompleted || IsTerminated)
                    return;
                m_LastResponse = response;
                // Non-INVITE server transactions send no 100 of their own. Any 1xx comes only from
                // the core.
                if (!response.Is1xx)
                {
                    IsCompleted = true;
                    StateDescription = "Completed";
                }
                else
                    StateDescription = "Proceeding";
            }
            response.Transaction = this;
            m_Core.Transport.Process(response);
            if (response.Is1xx)
                return;
            m_Core.TransactionCompleted(this, response);
            // Over UDP the transaction stays completed for 64·T1, and ProcessRequest answers
            // retransmitted requests from m_LastResponse. Over a reliable transport the timeout is
            // 0, so it terminates as soon as the timer fires.
            StartTimeout(IsUdp ? 64 * m_Core.Settings.T1 : 0, () =>
            {
                if (SetTerminated())
                    m_Core.TransactionTerminated(this, m_LastResponse);
            });
        }
    }

    public abstract partial class SipClientTransaction : SipTransaction
    {
        protected bool m_Sent;

        protected SipClientTransaction(SipRequest request, UACore core) : base(request, core)
        {
            // A branch is generated when the top Via lacks one. The key is that branch plus the
            // CSeq method, so an INVITE and its CANCEL, which share a branch, get different keys.
            if (request.SipHeaders.Via.Count > 0 && request.SipHeaders.Via[0].Parameters.Branch == null)
                request.SipHeaders.Via[0].Parameters.Branch = SipMessage.NewBranch();
            m_Id = request.SipHeaders.Via[0].Parameters.Branch + request.SipHeaders.CSeq.Verb;
        }

        /// <summary>The last response received.</summary>
        public SipResponse LastReceived { get; protected set; }

        /// <summary>Whether this is the INVITE transaction the CANCEL is for.</summary>
        public bool MatchCancel(SipRequest cancel)
        {
            // A CANCEL carries its INVITE's branch and Call-ID, so those two fields link the pair.
            return InitialRequest.RequestLine.Method == SipRequest.Method.INVITE
                && cancel.SipHeaders.Via[0].Parameters.Branch == InitialRequest.SipHeaders.Via[0].Parameters.Branch
                && cancel.SipHeaders.CallID.Value == InitialRequest.SipHeaders.CallID.Value;
        }

        /// <summary>Whether this is a CANCEL transaction for that INVITE.</summary>
        public bool MatchInvite(SipRequest invite)
        {
            return InitialRequest.RequestLine.Method == SipRequest.Method.CANCEL
                && invite.SipHeaders.Via[0].Parameters.Branch == InitialRequest.SipHeaders.Via[0].Parameters.Branch
                && invite.SipHeaders.CallID.Value == InitialRequest.SipHeaders.CallID.Value;
        }

        public override void ProcessRequest(SipRequest request)
        {
            lock (m_Sync)
            {
                // Only the first call sends. Later calls are ignored, so the request is never
                // started twice.
                if (m_Sent)
                    return;
                m_Sent = true;
            }
            Started();
            // Retransmissions are capped at T2 for non-INVITE requests. For INVITE the interval
            // keeps doubling.
            SendWithRetransmits(InitialRequest, InitialRequest.RequestLine.Method != SipRequest.Method.INVITE);
            // When no final response arrives within 64·T1, the core is told the transaction
            // completed and terminated with a null response. For INVITE, any provisional response
            // cancels this timeout.
            StartTimeout(64 * m_Core.Settings.T1, () =>
            {
                lock (m_Sync)
                {
                    if (IsCompleted)
                        return;
                    IsCompleted = true;
                    StateDescription = "Timed out";
                }
                Completed(null);
                Terminate(null);
            });
        }

        /// <summary>Gives up: the request is answered no further and the core gets no response.</summary>
        public void Abort()
        {
            bool wasCompleted;
            lock (m_Sync)
            {
                wasCompleted = IsCompleted;
                IsCompleted = true;
                Aborted = true;
                StateDescription = "Aborted";
            }
            // The core gets Completed(null) only when no final response has already been reported.
            // Termination is always attempted, with the last response received.
            if (!wasCompleted)
                Completed(null);
            Terminate(LastReceived);
        }

        protected abstract void Started();
        protected abstract void Completed(SipResponse response);
        protected abstract void Terminated(SipResponse response);

        protected void Terminate(SipResponse response)
        {
            if (SetTerminated())
                Terminated(response);
        }
    }

    public partial class SipClientInviteTransaction : SipClientTransaction
    {
        public SipClientInviteTransaction(SipRequest request, UACore core) : base(request, core) { }

        protected override AsyncExecutionTimer Timer { get { return m_Core.m_AsyncClientInviteTransactionTimer; } }

        protected override void Started()
        {
            m_Core.TransactionStarted(this);
        }

        protected override void Completed(SipResponse response)
        {
            m_Core.TransactionCompleted(this, response);
        }

        protected override void Terminated(SipResponse response)
        {
            m_Core.TransactionTerminated(this, response);
        }

        public override void ProcessResponse(SipResponse response)
        {
            lock (m_Sync)
            {
                if (IsTerminated)
                    return;
                // The last response is recorded even when it is a retransmitted final that the
                // IsCompleted check below will drop.
                LastReceived = response;
            }
            response.Transaction = this;
            response.Request = InitialRequest;
            if (response.Is1xx)
            {
                // Proceeding: the INVITE waits for its final response as long as the callee rings.
                StopTimers();
                StateDescription = "Proceeding";
                SipDialog dialog = null;
                // An early dialog is created from a provisional response above 100 with a To tag,
                // under the same conditions as for a 2xx.
                if (response.StatusCode > 100 && response.SipHeaders.To.Parameters.Tag != null)
                {
                    dialog = m_Core.GetDialog(InitialRequest, response);
                    if (dialog == null && InitialRequest.SipHeaders.To.Parameters.Tag == null)
                        dialog = m_Core.CreateDialog(InitialRequest, response);
                }
                if (response.StatusCode == 180 || response.StatusCode == 183)
                    m_Core.ClientTransactionRinging(dialog ?? m_Core.GetDialog(InitialRequest), response.StatusCode == 183);
                return;
            }
            lock (m_Sync)
            {
                if (IsCompleted)
                    return;
                IsCompleted = true;
                StateDescription = response.Is2xx ? "Accepted" : "Completed";
            }
            StopRetransmits();
            if (response.Is2xx)
            {
                if (m_Core.GetDialog(InitialRequest, response) == null && InitialRequest.SipHeaders.To.Parameters.Tag == null)
                    m_Core.CreateDialog(InitialRequest, response);
            }
            else
            {
                // Only a non-2xx final response is acknowledged here. The ACK is derived from the
                // INVITE but takes the response's To header, including its tag.
                SipRequest ack = InitialRequest.Derive(SipRequest.Method.ACK, true);
                ack.SipHeaders.To = new SipAddressHeader(response.SipHeaders.To.ToString());
                m_Core.Transport.Process(ack);
            }
            Completed(response);
            // The transaction terminates on its first final response. Final responses that arrive
            // later are dropped by the IsTerminated check.
            Terminate(response);
        }
    }

    public partial class SipClientNonInviteTransaction : SipClientTransaction
    {
        public SipClientNonInviteTransaction(SipRequest request, UACore core) : base(request, core) { }

        protected override AsyncExecutionTimer Timer { get { return m_Core.m_AsyncClientNonInviteTransactionTimer; } }

        protected override void Started()
        {
            m_Core.TransactionStarted(this);
        }

        protected override void Completed(SipResponse response)
        {
            m_Core.TransactionCompleted(this, response);
        }

        protected override void Terminated(SipResponse response)
        {
            m_Core.TransactionTerminated(this, response);
        }

        public override void ProcessResponse(SipResponse response)
        {
            lock (m_Sync)
            {
                if (IsTerminated)
                    return;
                LastReceived = response;
            }
            response.Transaction = this;
            response.Request = InitialRequest;
            if (response.Is1xx)
            {
                // A provisional response only updates the state. Retransmission and the 64·T1
                // timeout keep running.
                StateDescription = "Proceeding";
                return;
            }
            lock (m_Sync)
            {
                if (IsCompleted)
                    return;
                IsCompleted = true;
                StateDescription = "Completed";
            }
            // A final response ends retransmission, then completes and terminates the transaction
            // in that order.
            StopRetransmits();
            Completed(response);
            Terminate(response);
        }
    }
}
