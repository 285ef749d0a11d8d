using SIPSorcery.SIP;

namespace SipStack.Core.TransactionOperations
{
    public class Bye_UacTransactionOperation : UacTransactionOperation_NonInvite
    {
        protected override SIPRequest ConstructRequest()
        {
            Transactions.Bye_UacTransaction tx = this.Context<Transactions.Bye_UacTransaction>();

            // The transaction builds the whole BYE; no header is copied from another request.
            SIPRequest bye_request = tx.CreateRequest( SIPMethodsEnum.BYE, -1 );

            return bye_request;
        }

        public Bye_UacTransactionOperation( Transactions.Bye_UacTransaction ctx )
            : base( ctx )
        {
        }
    }
}
