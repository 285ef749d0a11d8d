/*
 * Completes a non-INVITE server transaction. Invoke builds a 200 OK for the transaction request,
 * stores it as FinalResponse and sends it, then waits before ending the step: on a reliable
 * transport termination is queued at once through the UA-core dispatcher, otherwise a timer ends
 * the step after TerminationTimeoutMs. While it waits, a repeated request with the same method
 * gets the stored 200 OK again. The step has no timeout of its own.
 */
using System;

using HeartBeat;
using SipStack.PacketModels;
using SIPSorcery.SIP;

namespace SipStack.Core
{
    public class UasTransactionOperation_NonInvite : TransactionOperation
    {
    /// <summary>
    /// Created once in the constructor and scheduled as the timer entry in Invoke.
    /// </summary>
    private RelayTimeoutable _terminate;

        public UasTransactionOperation_NonInvite( UasTransaction ctx ) : base( ctx ) {
            _terminate = new RelayTimeoutable( _handleTerminateTimout, null, true );
        }

    private void _handleTerminateTimout()
    {
            RaiseInvocationTerminated( false, "Normal clearing" );
        }

        private void _send_200_OK()
        {
            UasTransaction tx = Context<UasTransaction>();
            ITransactionContext tx_ctx = tx.Context<ITransactionContext>();
            tx_ctx.DialogContext.StatelessUas.SendResponse( tx.FinalResponse, tx.Transport, tx_ctx.LocalUri.User );
        }

		public override void Invoke()
		{
            UasTransaction tx = Context<UasTransaction>();

            // Nothing else to be done
            tx.FinalResponse = tx.CreateResponse( tx.TransactionRequest, SIPResponseStatusCodesEnum.Ok, "OK" );
            // Every request handled here is answered 200 OK. FinalResponse is set before sending
            // because _send_200_OK reads it, and later resends reuse the same response.
            this._send_200_OK();

            if ( tx.Transport.IsReliable ) {
                tx.Context<ITransactionContext>().DialogContext.UaCoreDispatcher.BeginInvoke(
                    () => RaiseInvocationTerminated( false, "Normal clearing" ) );
            } else {
                tx.Context<ITransactionContext>().DialogContext.Timer.Schedule(
                    TimeSpan.FromMilliseconds( tx.TerminationTimeoutMs ),
                    _terminate );
            }
		}

        public override bool HandleSipPacket( ISipPacket packet )
        {
            bool handled = false;
            if ( packet.PacketType == SipPacketType.Request ) {
                UasTransaction tx = Context<UasTransaction>();
                SIPRequest request = packet.PacketModel as SIPRequest;

                // rfc3261 17.2.2 Non-INVITE Server Transaction
                // While in the "Completed" state, the server transaction MUST pass the 
                // final response to the transport layer for retransmission whenever it
                // receives a request retransmission
                if ( request.Method == tx.TransactionRequest.Method ) {
                    // Matching is by method only, so any later request with the same method, not
                    // only one with the same CSeq, receives the stored 200 OK.
                    this._send_200_OK();
                    handled = true;
                }
            }

            return handled;
        }

        public override TimeSpan Timeout
        {
            // MaxValue: the step is ended by the clearing path in Invoke, not by a timeout.
            get { return TimeSpan.MaxValue; }
        }

        public override string Name
        {
            get
            {
                return String.Format( "Completed '{0}' clearing", Context<Transaction>().GetType().Name );
            }
        }
    }
}
