namespace SipStack.Core
{
    #region using

    using System;
    using System.Threading;

    using BuildingBlocksForThreadedDesigns.Extensions;
    using BuildingBlocksForThreadedDesigns.General;

    using SIPSorcery.SIP;

    using global::SipStack.Core.Dialogs;
    using global::SipStack.Transport;
    using global::SipStack.Workflow;

    #endregion

    /// <summary>
    /// UAS<br />
    /// A SIP transaction occurs between a client and a server and comprises all messages from the first request sent from the client
    /// to the server up to a final(non - 1xx) response sent from the server to the client.
    /// If the request is INVITE and the final response is a non - 2xx, the transaction also includes an ACK to the response.
    /// The ACK for a 2xx response to an INVITE request is a separate transaction.
    /// </summary>
    public class UasTransaction_NonInvite
        : UasTransaction
    {
        #region Constructor / Destructor

        public UasTransaction_NonInvite(ISipTransport transport, SIPRequest request, ITransactionContext ctx, string branch)
            : base(request, ctx, branch)
        {
            // The transaction starts in Completed because the workflow sends its response right
            // away; it never passes through Trying or Proceeding.
            State = UasTransactionState_NonInvite.Completed;
            Transport = transport;
        }

        #endregion

        #region Operations

        protected override AsyncInvokerSequence CreateWorkflowSequence()
        {
            var ctx = Context<Dialog>();
            var seq = new AsyncInvokerSequence(string.Format("UAS non-INVITE '{0}' Sequence",
                                                        ctx.RemoteTarget), TimeSpan.MaxValue);

            var non_invite_op = new UasTransactionOperation_NonInvite(this);
            seq.Add(new AsyncInvoker(ctx.DialogContext.Timer, non_invite_op));

            return seq;
        }

        /// <summary>
        /// Any workflow end, including an abnormal one, moves straight to Terminated.
        /// </summary>
        protected override void OnWorkflowTerminated(string reason)
        {
            // Assume a workflow has completed only after it has sent the response to transport.
            SetState(UasTransactionState_NonInvite.Terminated, reason);
        }

        public override void OnTerminateDueToError(string error_msg)
        {
            SetState(UasTransactionState_NonInvite.Terminated, error_msg);
        }

        #endregion

        #region Properties

        public override int TerminationTimeoutMs
        {
            get
            {
                // Over unreliable transport the state lingers 64*T1 to absorb retransmitted
                // requests; with T1=500 ms that is 32000 ms. Reliable transport terminates at
                // once.
                return (!Transport.IsReliable) ? Transport.T1_ms * 64 : 0;
            }
        }

        public UasTransactionState_NonInvite State { get; private set; }
        
        #endregion

        public void SetState(UasTransactionState_NonInvite new_state, string reason)
        {

            // Repeated transitions to the same state are ignored, so StateChanged and Released
            // fire at most once per change.
            if (State != new_state)
            {
                var old_state = State;
                State = new_state;

                StateChanged.Raise(this,
                                   new StateChangeEventArgs<UasTransactionState_NonInvite>(old_state, new_state,
                                                                                           reason));

                if (new_state == UasTransactionState_NonInvite.Terminated)
                {
                    // Release is raised only after StateChanged listeners have seen Terminated.
                    RaiseReleased();
                }
            }
        }

        public string LastError { get; set; }

        public event EventHandler<StateChangeEventArgs<UasTransactionState_NonInvite>> StateChanged;

    }
}
