/*
 * Sends a BYE as a non-INVITE client step: the Bye transaction builds the request, with -1 passed
 * to CreateRequest, and the base class sends it, retransmits it and matches responses to it.
 */
using SIPSorcery.SIP;

namespace SipStack.Core.TransactionOperations
{
    public class Bye_UacTransactionOperation : UacTransactionOperation_NonInvite
    {
        protected override SIPRequest ConstructRequest()
        {
            Transactions.Bye_UacTransaction tx = this.Context<Transactions.Bye_UacTransaction>();

            return tx.CreateRequest( SIPMethodsEnum.BYE, -1 );
        }

        public Bye_UacTransactionOperation( Transactions.Bye_UacTransaction ctx )
            : base( ctx )
        {
        }
    }
}
