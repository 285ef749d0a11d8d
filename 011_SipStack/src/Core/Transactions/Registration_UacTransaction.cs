/*
 * Builds the workflow for a REGISTER client transaction. Four operations run in order on the
 * dialog timer: compute the destination, wait for the transport, send the REGISTER, and terminate.
 * ExpiresSec is passed into the register operation when the sequence is built. That operation
 * writes the granted expiry back here after a 2xx response.
 */
namespace SipStack.Core.Transactions
{
    #region using

    using System;

    using SIPSorcery.SIP;

    using global::SipStack.Core.Dialogs;
    using global::SipStack.Core.TransactionOperations;
    using global::SipStack.PacketModels;
    using global::SipStack.PacketModels.Sdp;
    using global::SipStack.Transport;
    using global::SipStack.Workflow;

    #endregion

    public class Registration_UacTransaction : UacTransaction_NonInvite
    {
        protected override AsyncInvokerSequence CreateWorkflowSequence()
        {
            var tx_ctx = Context<ITransactionContext>();
            // The sequence itself has no finite deadline.
            var seq = new AsyncInvokerSequence(string.Format("REGISTER {0} Sequence",
                                                        tx_ctx.RemoteTarget.ToString()), TimeSpan.MaxValue);

            var compute_destination_op = new ComputeRequestDestination_TransactionOperation(this);
            seq.Add(new AsyncInvoker(tx_ctx.DialogContext.Timer, compute_destination_op));

            var wait_for_transport_op = new WaitFortTransportStun_TransactionOperation(this); 
            seq.Add(new AsyncInvoker(tx_ctx.DialogContext.Timer, wait_for_transport_op));

            // ExpiresSec is copied into the operation now, so changing it after the sequence is
            // created does not alter the request sent.
            var register_op = new Register_UacTransactionOperation(this, ExpiresSec);
            seq.Add(new AsyncInvoker(tx_ctx.DialogContext.Timer, register_op));

            var terminate_tx = new TerminateTransaction_TransactionOperation(this);
            seq.Add(new AsyncInvoker(tx_ctx.DialogContext.Timer, terminate_tx));

            return seq;
        }

        /// <summary>
        /// Requested registration lifetime in seconds. After a 2xx response it holds the value the
        /// server granted.
        /// </summary>
        public int ExpiresSec { get; set; }

        public Registration_UacTransaction(
            Registration_PseudoDialog ctx,
            int expires_sec,
            SIPAuthenticationHeader auth_hdr = null)
            : base(ctx, auth_hdr)
        {
            ExpiresSec = expires_sec;
        }

    }
}
