/*
 * Final clearing step of an INVITE server transaction that has sent a final response. It inherits
 * the immediate or delayed termination of TerminateTransaction_TransactionOperation. While it
 * waits, it answers a retransmitted INVITE with the same CSeq by resending the stored final
 * response. Cancel throws instead of ending the step.
 */
using System;

using SipStack.PacketModels;
using SIPSorcery.SIP;
using SipStack.Core.Transactions;
using SipStack.Transport;

namespace SipStack.Core.TransactionOperations
{
    public class TerminateTransactionWithFinalResponse_UasTransactionOperation : TerminateTransaction_TransactionOperation
    {
        public override bool HandleSipPacket( ISipPacket packet )
        {
            bool handled = false;
            // Only requests are examined; responses, and requests that do not match, return false.
            if ( packet.PacketType == SipPacketType.Request ) {
                SIPRequest request = packet.PacketModel as SIPRequest;

                // 8.2.4  3xx - 6xx Responses
                // When the server transaction is in the "Completed" state, it 
                // MUST retransmit the last response it sent whenever it receives a 
                // retransmission of the request on the underlying transport 

                if ( request.Header.CSeq == this.Context<Invite_UasTransaction>().TransactionRequest.Header.CSeq &&
                    request.Header.CSeqMethod == SIPMethodsEnum.INVITE ) {
                    // A retransmission is recognised by an equal CSeq number with method INVITE.
                    // For example, a second INVITE with CSeq 1, when the transaction request had
                    // CSeq 1, gets the same final response again.
                    this.Context<Invite_UasTransaction>().Context<ITransactionContext>().DialogContext.StatelessUas.SendResponse(
                        this.Context<Invite_UasTransaction>().FinalResponse, this.Context<Invite_UasTransaction>().Transport,
                        this.Context<Invite_UasTransaction>().Context<ITransactionContext>().LocalUri.User );
                    handled = true;
                }
            }
            return handled;
        }

        public override void Cancel()
        {
            throw new InvalidOperationException( "Cancel is not supported on a confirmed transaction. Use BYE transaction to terminate the session." );
        }

        public TerminateTransactionWithFinalResponse_UasTransactionOperation( Invite_UasTransaction ctx )
            : base( ctx )
        {
        }
    }
}
