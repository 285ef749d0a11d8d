/*
 * Client-side BYE transaction. Its workflow runs four operations in order on the dialog's timer:
 * compute the request destination, wait for a transport, run the BYE operation, then terminate the
 * transaction. An optional authentication header passes through to the base class.
 */
using SipStack.Core.TransactionOperations;
using SIPSorcery.SIP;
using System;
using SipStack.Workflow;

namespace SipStack.Core.Transactions
{
    public class Bye_UacTransaction:UacTransaction_NonInvite
    {
        
        
        protected override AsyncInvokerSequence CreateWorkflowSequence()
        {
            var ctx = Context<ITransactionContext>();

            // TimeSpan.MaxValue is given as the sequence timeout, and the sequence name includes
            // the remote target.
            var seq                          = new AsyncInvokerSequence(string.Format("BYE {0} Sequence", ctx.RemoteTarget.ToString()), TimeSpan.MaxValue);

            var compute_request_endpoint_wkf = new ComputeRequestDestination_TransactionOperation(this);
            seq.Add(new AsyncInvoker(ctx.DialogContext.Timer, compute_request_endpoint_wkf));

            // Steps run in the order they are added, so the BYE operation starts only after the
            // destination and transport steps.
            var wait_for_transport_wkf       = new WaitFortTransportStun_TransactionOperation(this);
            seq.Add(new AsyncInvoker(ctx.DialogContext.Timer, wait_for_transport_wkf));

            var request_wkf                  = new Bye_UacTransactionOperation(this);
            seq.Add(new AsyncInvoker(ctx.DialogContext.Timer,request_wkf));

            var terminate_wkf                = new TerminateTransaction_TransactionOperation(this);
            seq.Add(new AsyncInvoker(ctx.DialogContext.Timer, terminate_wkf));



            return seq;
        }

        public Bye_UacTransaction(            
            ITransactionContext                 ctx,     
            SIPAuthenticationHeader             auth_hdr = null):base(ctx,auth_hdr)
        {
           
       
        }
    }
}
