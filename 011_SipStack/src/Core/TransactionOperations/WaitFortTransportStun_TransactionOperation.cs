/*
 * Client step that waits until the transaction has a transport and that transport has an inbound
 * endpoint. If the transport is missing, it first subscribes to TransportObtained. Once a
 * transport is present, it either finishes at once because InboundEndpoint is already set, or
 * subscribes to InboundEndpointSet. Each handler detaches itself before acting. A null transport,
 * or a null endpoint after the event, ends the step as terminal; success ends it as non-terminal.
 * Cancel and the 5-second timeout remove both subscriptions and end the step as terminal.
 */
using System;

using SipStack.Core.Transactions;
using SipStack.Transport;

namespace SipStack.Core.TransactionOperations
{
    public class WaitFortTransportStun_TransactionOperation : UacTransactionOperation
    {
        private void _handleInboundEndpointSet( object sender, EventArgs e )
        {
            ISipTransport transport = sender as ISipTransport;
            // Detaches from the sending transport first, so a later event cannot end the step a
            // second time.
            transport.InboundEndpointSet -= _handleInboundEndpointSet;

            // An event that still leaves the endpoint null counts as failure here, unlike the
            // media step, which keeps waiting.
            if ( transport.InboundEndpoint == null ) {
                RaiseInvocationTerminated( true, "STUN failed" );
                return;
            }

            RaiseInvocationTerminated( false, "STUN binding obtained" );
        }

        private void _handleTransportObtained( object sender, EventArgs e )
        {
            UacTransaction tx = this.Context<UacTransaction>();
            tx.TransportObtained -= this._handleTransportObtained;

            if ( tx.Transport != null ) {
                this._waitForStun();
            } else {
                this.RaiseInvocationTerminated( true, "Transport can't be obtained." );
            }
        }

        private void _waitForStun()
        {
            UacTransaction tx = this.Context<UacTransaction>();
          
            if ( tx.Transport.InboundEndpoint == null ) {
                tx.Transport.InboundEndpointSet += _handleInboundEndpointSet;
            } else {
                this.RaiseInvocationTerminated( false, "STUN off or ready" );
            }
        }
        
        private void _unsubscribe()
        {
            // Works in any phase: removing a handler that was never added has no effect on a C#
            // event, and the null check covers the case where no transport has been obtained yet.
            UacTransaction tx = this.Context<UacTransaction>();
            tx.TransportObtained -= this._handleTransportObtained;
            if ( tx.Transport != null ) {
                tx.Transport.InboundEndpointSet -= this._handleInboundEndpointSet;
            }
        }

        protected override void OnTerminalTimeout()
        {
            this._unsubscribe();
            // The base override stops the transaction's exponential timer before the terminal
            // result is raised.
            base.OnTerminalTimeout();
            this.RaiseInvocationTerminated( true, "STUN timed out" );
        }

        public override string Name
        {
            get
            {
                return string.Format( "Waiting for STUN; dst: '{0}'", this.Context<UacTransaction>().DestinationEndpoint );
            }
        }

        public override void Invoke()
        {
            UacTransaction tx = this.Context<UacTransaction>();
            tx.Context<ITransactionContext>();
            
            if ( tx.Transport != null ) {
                this._waitForStun();
            } else {
                tx.TransportObtained += this._handleTransportObtained;
            }
        }

        public override void Cancel()
        {
            this._unsubscribe();
            this.RaiseInvocationTerminated( true, "Cancelled" );
        }

        public override TimeSpan Timeout
        {
            get { return TimeSpan.FromSeconds( 5.0 ); }
        }

        public WaitFortTransportStun_TransactionOperation( UacTransaction ctx )
            : base( ctx )
        {
        }
    }
}
