/*
 * Server side of an INVITE. Its workflow is built from operations added in this order: media
 * preparation, proceeding, completed and final-response termination. State starts at Proceeding
 * and changes only through SetState, which raises StateChanged and releases the transaction on
 * Terminated. CompleteSession is forwarded to the current operation when that operation is an
 * invite operation. The offer/answer properties hold the negotiation settings and results those
 * operations use.
 */
using System;

using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;

using SIPSorcery.SIP;
using SipStack.Core.Dialogs;
using SipStack.Core.TransactionOperations.Fixtures_InviteRelated;
using SipStack.Transport;
using SipStack.Workflow;
using SipStack.PacketModels;

namespace SipStack.Core.Transactions
{
    /// <summary>
    /// Models a UAS Transaction in the RFC-3261, Sec:17.2.1
    /// 
    /// This class diverges from the current "Finite State Machine" approach to transaction-layer
    /// design though, since the INVITE transaction cannot be modelled like others, as we are awaiting a user
    /// accept to go ahead with the session set-up.
    /// </summary>
    public class Invite_UasTransaction : UasTransaction
    {
        protected override AsyncInvokerSequence CreateWorkflowSequence()
        {
            var ctx = this.Context<Dialog>();
            AsyncInvokerSequence Operation_Sequence = new AsyncInvokerSequence(
                                                                string.Format("UAS INVITE '{0}' Sequence", ctx.RemoteTarget),
                                                                TimeSpan.MaxValue);

            var streamPrepare_TxOperation = new TransactionOperations.PrepareMediaStreamsAndWaitForStun_TransactionOperation(this);
            Operation_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, streamPrepare_TxOperation));

            var invProceeding_TxOperation = new TransactionOperations.InviteProceeding_UasTransactionOperation(this);
            Operation_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, invProceeding_TxOperation));

            var invCompleted_TxOperation = new TransactionOperations.InviteCompleted_UasTransactionOperation(this);
            Operation_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, invCompleted_TxOperation));

            var termOperation = new TransactionOperations.TerminateTransactionWithFinalResponse_UasTransactionOperation(this);
            Operation_Sequence.Add(new AsyncInvoker(ctx.DialogContext.Timer, termOperation));

            return Operation_Sequence;
        }

        /// <summary>
        /// Both a normal workflow end and an error lead to Terminated; because SetState ignores an
        /// unchanged state, whichever comes second raises no event and no second release.
        /// </summary>
        protected override void OnWorkflowTerminated(string reason)
        {
            SetState(UasTransactionState_Invite.Terminated, reason);
        }

        public override void OnTerminateDueToError(string error_msg)
        {
            SetState(UasTransactionState_Invite.Terminated, error_msg);
        }

        /// <summary>
        /// Uses T4 on every transport, unlike the client transaction, which depends on whether the
        /// transport is reliable.
        /// </summary>
        public override int TerminationTimeoutMs
        {
            get
            {
                return (this.Transport).T4_ms;
            }
        }

        public Invite_UasTransaction(bool is_target_refresh, ISipTransport transport, SIPRequest invite, 
                                     ITransactionContext ctx, string branch) : 
            base(invite, ctx, branch) 
        {
            // Assigned directly, so the initial Proceeding state raises no StateChanged.
            this.State = UasTransactionState_Invite.Proceeding;
            this.IsTargetRefresh = is_target_refresh;
            this.Transport = transport;
        }

        public UasTransactionState_Invite State { get; private set; }
        public void CompleteSession()
        {
            // Does nothing when no operation is running or the current one is not a
            // UasTransactionOperation_Invite.
            var op = CurrentWorkflowOperation as UasTransactionOperation_Invite;
            if(op != null)
                op.CompleteSession();
        }

        public void SetState(UasTransactionState_Invite new_state, string reason)
        {
            // Setting the same state again does nothing. Otherwise State is replaced before
            // StateChanged is raised, so handlers already see the new value, and Terminated also
            // raises Released.
            if (this.State != new_state)
            {
                UasTransactionState_Invite oldState = this.State;                
                this.State = new_state;
                this.StateChanged.Raise(this, new StateChangeEventArgs<UasTransactionState_Invite>(oldState, new_state, reason));                
                if (new_state == UasTransactionState_Invite.Terminated)
                    RaiseReleased();
            }
        }

        public event EventHandler<StateChangeEventArgs<UasTransactionState_Invite>> StateChanged;
        public MediaStreamMode StreamDirection { get; set; }        
        public OfferAnswerModel OfferAnswerModel { get; set; }
        public OfferAnswerNegotiationResult OfferAnswerNegotiationResult { get; set; }        
        public OfferAnswerState OfferAnswerState { get; set; }
        /// <summary>
        /// This flag is updated to True, if the response Remote-Target is
        /// different from the Request URI on the sent INVITE
        /// </summary>
        public bool IsTargetRefresh { get; private set; }

        public string LastError { get; set; }
    }
}
