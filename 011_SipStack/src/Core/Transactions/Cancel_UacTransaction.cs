/*
 * Client-side CANCEL transaction for an earlier request. It takes the original request's top Via
 * branch along with the destination and transport already in use. Because of this, its workflow
 * has only two steps: the CANCEL operation and termination.
 */
using SipStack.Core.TransactionOperations;
using SipStack.Workflow;
using SIPSorcery.SIP;
using System;
using SipStack.Transport;

namespace SipStack.Core.Transactions
{
    public class Cancel_UacTransaction:UacTransaction_NonInvite
    {
        public SIPRequest OriginalRequest { get; private set; }

       protected override AsyncInvokerSequence CreateWorkflowSequence()
        {
            var ctx = Context<ITransactionContext>();

            var seq = new AsyncInvokerSequence(string.Format("CANCEL {0} Sequence", ctx.RemoteTarget.ToString()), TimeSpan.MaxValue);

            var cancel_wkf = new Cancel_UacTransactionOperation(this);
            seq.Add(new AsyncInvoker(ctx.DialogContext.Timer, cancel_wkf));

            var terminate_wkf = new TerminateTransaction_TransactionOperation(this);
            seq.Add(new AsyncInvoker(ctx.DialogContext.Timer, terminate_wkf));

            
            
            return seq;
        }

        public Cancel_UacTransaction(
            SIPRequest                      original_request,
            System.Net.IPEndPoint           dst,
            ISipTransport                   transport,
            ITransactionContext                 ctx,
            SIPAuthenticationHeader             auth_hdr):base(ctx,auth_hdr)
        {

            // Reusing the original request's top Via branch lets the peer match this CANCEL to the
            // request it cancels. It replaces the branch the base constructor generated.
            Branch                        = original_request.Header.Vias.TopViaHeader.Branch;
            DestinationEndpoint           = dst;
            OriginalRequest               = original_request;
            // Transport is set directly, so no transport step is needed before the CANCEL goes
            // out.
            this.Transport                = transport;
        }
    }
}
