/*
 * Builds the CANCEL request for a client CANCEL step; the non-INVITE base handles sending,
 * retransmission and response matching.
 */
using SIPSorcery.SIP;

namespace SipStack.Core.TransactionOperations
{
    public class Cancel_UacTransactionOperation : UacTransactionOperation_NonInvite
    {
        protected override SIPRequest ConstructRequest()
        {
            Transactions.Cancel_UacTransaction tx = this.Context<Transactions.Cancel_UacTransaction>();

            SIPRequest cancel_request = tx.CreateRequest( SIPMethodsEnum.CANCEL, -1 );
            // A CANCEL must carry the original request's top Via, CSeq number and To tag so it
            // matches the transaction being cancelled (RFC 3261 9.1).
            cancel_request.Header.Vias.Via.Clear();
            cancel_request.Header.Vias.Via.Add( tx.OriginalRequest.Header.Vias.TopViaHeader );

            cancel_request.Header.CSeq = tx.OriginalRequest.Header.CSeq;

            cancel_request.Header.To.ToTag = tx.OriginalRequest.Header.To.ToTag;

            return cancel_request;
        }

        public Cancel_UacTransactionOperation( Transactions.Cancel_UacTransaction ctx )
            : base( ctx )
        {
        }
    }
}
