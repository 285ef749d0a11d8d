/*
 * Prepares media for a transaction and waits until each stream has an inbound endpoint. Invoke
 * stops and disposes the context's streams, creates an audio stream from the dialog's media
 * factory for the transport's local address, and subscribes to InboundEndpointSet on each stream
 * whose InboundEndpoint is still null. Two flags track which streams are still waiting; each
 * handler clears its flag once the endpoint is non-null. When neither flag is set, the handlers
 * are removed and the step ends as non-terminal "Completed". Cancel and the timeout also remove
 * the handlers but end the step as terminal.
 */
using System;

using SipStack.Core.Transactions;

namespace SipStack.Core.TransactionOperations
{
    public class PrepareMediaStreamsAndWaitForStun_TransactionOperation : TransactionOperation
    {
        /// <summary>
        /// True while the matching stream exists without an inbound endpoint; both flags must be
        /// false for the step to complete.
        /// </summary>
        private bool _waitingForAudioStun;
        private bool _waitingForVideoStun;

        private void _unsubscribe()
        {
            Transaction tx = this.Context<Transaction>();
            IInviteTransactionContext tx_ctx = tx.Context<IInviteTransactionContext>();

            if ( tx_ctx.AudioStream != null ) {
                tx_ctx.AudioStream.InboundEndpointSet -= _handleAudioStreamInboundEndpointSet;
            }

            if ( tx_ctx.VideoStream != null ) {
                tx_ctx.VideoStream.InboundEndpointSet -= _handleVideoStreamInboundEndpointSet;
            }
        }

        private void _createMedia()
        {
            Transaction tx = this.Context<Transaction>();
            IInviteTransactionContext tx_ctx = tx.Context<IInviteTransactionContext>();

            tx_ctx.StopAndDisposeAllStreams();

            RtpStack.IMediaStreamFactory MediaFactory = tx_ctx.DialogContext.GetMediaFactory( tx.Transport.LocalEndpoint.Address );

            tx_ctx.AudioStream = MediaFactory.CreateAudioStream( tx_ctx.DialogContext.DefaultAudioReceiverSpec, tx_ctx.DialogContext.DefaultAudioTransmitterSpec );
            
            if ( tx_ctx.AudioStream != null && tx_ctx.AudioStream.InboundEndpoint == null ) {
                this._waitingForAudioStun = true;
                tx_ctx.AudioStream.InboundEndpointSet += this._handleAudioStreamInboundEndpointSet;
            }

            // Only audio is created here. Video is waited on only if the context still holds a
            // video stream without an endpoint.
            if ( tx_ctx.VideoStream != null && tx_ctx.VideoStream.InboundEndpoint == null ) {
                this._waitingForVideoStun = true;
                tx_ctx.VideoStream.InboundEndpointSet += this._handleVideoStreamInboundEndpointSet;
            }

            // If no stream needs an endpoint, for example audio already bound and no video stream,
            // the step ends at once without waiting for an event.
            if ( !this._waitingForAudioStun && !this._waitingForVideoStun ) {
                this._unsubscribe();
                this.RaiseInvocationTerminated( false, "Completed" );
            }
        }

        void _handleAudioStreamInboundEndpointSet(object sender, EventArgs e)
        {
            Transaction tx = this.Context<Transaction>();
            IInviteTransactionContext tx_ctx = tx.Context<IInviteTransactionContext>();

            // The event may fire while the endpoint is still null. The flag then stays set and the
            // step keeps waiting for another event or the timeout.
            if ( tx_ctx.AudioStream.InboundEndpoint != null ) {
                this._waitingForAudioStun = false;
            }

            if ( !this._waitingForAudioStun && !this._waitingForVideoStun ) {
                this._unsubscribe();
                this.RaiseInvocationTerminated( false, "Completed" );
            }
        }

        void _handleVideoStreamInboundEndpointSet(object sender, EventArgs e)
        {
            Transaction tx = this.Context<Transaction>();
            IInviteTransactionContext tx_ctx = tx.Context<IInviteTransactionContext>();

            if ( tx_ctx.VideoStream.InboundEndpoint != null ) {
                this._waitingForVideoStun = false;
            }

            if ( !this._waitingForAudioStun && !this._waitingForVideoStun ) {
                this._unsubscribe();
                this.RaiseInvocationTerminated( false, "Completed" );
            }
        }

        /// <summary>
        /// Unlike normal completion, a timeout is reported as terminal.
        /// </summary>
        protected override void OnTerminalTimeout()
        {
            this._unsubscribe();
            this.RaiseInvocationTerminated( true, "STUN timed out" );
        }

        public override string Name
        {
            get
            {
                return string.Format( "Waiting for STUN bindings '{0}'", this.Context<Transaction>().Context<ITransactionContext>().RemoteTarget );
            }
        }

        public override void Invoke()
        {
            Transaction tx = this.Context<Transaction>();

            this._createMedia();
        }

        public override void Cancel()
        {
            this._unsubscribe();
            this.RaiseInvocationTerminated( true, "Cancelled" );
        }

        public override TimeSpan Timeout
        {
            // Five seconds is the window in which all endpoints are expected to be set.
            get { return TimeSpan.FromSeconds( 5.0 ); }
        }

        public PrepareMediaStreamsAndWaitForStun_TransactionOperation( Transaction ctx )
            : base( ctx )
        {
        }
    }
}
