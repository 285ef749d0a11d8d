/*
 * Holds the client-side state of one INVITE: the sent request, the provisional and final
 * responses, the offer/answer settings and results, and a workflow that computes the destination,
 * waits for the transport, prepares media, runs the INVITE operation and ends with ACK
 * termination. New instances default to an inactive stream direction and to carrying the offer in
 * the INVITE.
 */
using System;

using SIPSorcery.SIP;
using SipStack.Core.TransactionOperations;
using SipStack.Core.TransactionOperations.Fixtures_InviteRelated;
using SipStack.Workflow;

namespace SipStack.Core.Transactions
{
    public class Invite_UacTransaction : UacTransaction
    {
        public SIPRequest InviteRequest { get; set; }
        /// <summary>
        /// Reliable transports get no wait; unreliable ones get 32 000 ms.
        /// </summary>
        public override int TerminationTimeoutMs { 
            get {
                int retval = 0; // 0 ms
                if (!Transport.IsReliable)
                    // 32 seconds
                    retval = 32000;
                return retval;
            }
        }
        /// <summary>
        /// The local preferred direction passed to OfferAnswerState.AddStream. Left at the inactive
        /// default, every negotiation yields inactive and no media starts, so callers set it before
        /// the workflow runs.
        /// </summary>
        public MediaStreamMode StreamDirection { get; set; }

        /// <summary>
        /// This flag is updated to True, if the response Remote-Target is
        /// different from the Request URI on the sent INVITE
        /// </summary>
        public bool IsTargetRefresh { get; private set; }
        public OfferAnswerModel OfferAnswerModel { get; set; }
        public OfferAnswerNegotiationResult OfferAnswerNegotiationResult { get; set; }
        
        public SIPResponse FinalResponse { get; set; }
        public SIPResponse ProvisionalResponse { get; set; }
        public Cancel_UacTransaction CancelTransaction { get; set; }
        public OfferAnswerState OfferAnswerState { get; set; }

        public Invite_UacTransaction(Dialogs.InviteSession_Dialog ctx, SIPAuthenticationHeader auth_hdr = null) : base(ctx, auth_hdr) {
            StreamDirection = MediaStreamMode.inactive;
            OfferAnswerModel = OfferAnswerModel.Invite_has_Offer_1xx_or_2xx_Has_Answer;
        }

        protected override AsyncInvokerSequence CreateWorkflowSequence()
        {
            Dialogs.Dialog ctx = this.Context<Dialogs.Dialog>();
            // Worked out when the workflow is created: any dialog state other than Unestablished
            // marks this INVITE as a target refresh.
            this.IsTargetRefresh = ctx.DialogState != DialogState.Unestablished ? true : false;

            var Request_Sequence = new AsyncInvokerSequence(
                                            string.Format("INVITE '{0}' Sequence", ctx.RemoteTarget),
                                            TimeSpan.MaxValue);

            var destEval_TxOperation = new ComputeRequestDestination_TransactionOperation(this);
            Request_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, destEval_TxOperation));

            var waitForTransport_TxOperation = new WaitFortTransportStun_TransactionOperation(this);
            Request_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, waitForTransport_TxOperation));

            var streamPrepare_TxOperation = new PrepareMediaStreamsAndWaitForStun_TransactionOperation(this);
            Request_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, streamPrepare_TxOperation));

            var req_TxOperation = new Invite_UacTransactionOperation(this);
            Request_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, req_TxOperation));

            var termOperation = new TerminateTransactionWithAck_UacTransactionOperation(this);
            Request_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, termOperation));

            return Request_Sequence;
        }

        /// <summary>
        /// If a provisional response arrived but no final one did, for example a timeout after 180,
        /// the transaction ends as CompletedUnsuccessfully_Other and is released; every other
        /// ending goes to the base handling.
        /// </summary>
        protected override void OnWorkflowTerminated(string reason)
        {
            // N.B. - When the Provisional response is valid & available,
            // but the INVITE transaction is terminated without a final response,
            // this is treated as an indication of failure.
            if (ProvisionalResponse != null && FinalResponse == null)
            {
                this.SetState(UacTransactionState.CompletedUnsuccessfully_Other, reason); // N.B. - there is no explicit state for TimeOut
                this.RaiseReleased();
            }
            else
                base.OnWorkflowTerminated(reason);
        }
    }
}
