/*
 * Base for server transactions: keeps the request that opened the transaction, passes incoming
 * packets and cancellation to the current workflow operation, and builds responses carrying our
 * Allow list and To tag.
 */
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using SIPSorcery.SIP;
using SipStack.PacketModels;
using SipStack.Transport;

namespace SipStack.Core
{
    public abstract class UasTransaction : Transaction
    {
        public SIPRequest TransactionRequest { get; private set; }
        public SIPResponse FinalResponse { get; set; }

        public UasTransaction(SIPRequest transaction_request, ITransactionContext ctx, string branch) : base(ctx, branch)
        {
            TransactionRequest = transaction_request;
        }

        protected override void OnCancel()
        {
            // Cancel is ignored when no operation is running.
            var myOpn = this.CurrentWorkflowOperation;
            if (myOpn != null)
                myOpn.Cancel();
        }

        public override bool ProcessPacket(ISipPacket packet, ISipTransport transport)
        {
            var retVal = false;
            if (this.CurrentWorkflowOperation != null)
            {
                // The transaction adopts the transport each handled packet arrived on; with no
                // current operation the packet is refused (false) and the transport stays
                // unchanged.
                this.Transport = transport;
                retVal = this.CurrentWorkflowOperation.HandleSipPacket(packet);
            }
            return retVal;
        }

        public SIPResponse CreateResponse(SIPRequest request, SIPResponseStatusCodesEnum response_code, string reason_phrase)
        {
            var ctx = this.Context<ITransactionContext>();
            SIPResponse sipResp = SIPTransport.GetResponse(request, response_code, reason_phrase);
            sipResp.Header.Allow = ctx.DialogContext.AllowedSipMethods.ToString();
            sipResp.Header.To.ToTag = ctx.LocalTag; // its other side set its local-tag to be our "to-tag"
            return sipResp;
        }
    }
}
