/*
 * Runs the Completed phase of an INVITE server transaction. Invoke moves a Proceeding transaction
 * to Completed, sends the stored final response and starts the exponential timer, and each tick
 * resends that response. The matching ACK stops retransmission, starts or stops the audio
 * transmitter and receiver according to the negotiated stream mode, raises the media-started event
 * and moves the transaction to Confirmed_Success, or to Confirmed_Error if media setup throws. If
 * the answer already went out in a 1xx or 2xx, the stored negotiation result is applied; otherwise
 * the ACK body is processed as the answer. Every path through HandleAck ends the step as
 * non-terminal.
 */
using System;

using SIPSorcery.SIP;
using SipStack.Core.Transactions;
using RtpStack;
using SipStack.Core.TransactionOperations.Fixtures_InviteRelated;

namespace SipStack.Core.TransactionOperations
{
    public class InviteCompleted_UasTransactionOperation : UasTransactionOperation_Invite
    {
        /// <summary>
        /// Set once an answer has been applied, so a later call to _processAnswerAsRequired only
        /// changes state and does not parse SDP or touch streams again.
        /// </summary>
        private bool _answerReceived;

        // iface: sdp_body, Uas.OfferAnswerNegotiationResult { 1-denegotiate offer 2-activate channels 3-set media state}
        void _processAnswerAsRequired( string sdp_body, UasTransactionState_Invite new_state, string desc )
        {
            // The SDP body is processed as the answer only the first time. The resulting mode
            // picks the media direction: sendonly or sendrecv starts the transmitter, recvonly or
            // sendrecv starts the receiver, and each side not started is stopped. For example,
            // recvonly stops the transmitter and starts the receiver.
            Invite_UasTransaction tx = this.Context<Invite_UasTransaction>();
            IInviteTransactionContext tx_ctx = tx.Context<IInviteTransactionContext>();

            if ( !this._answerReceived ) {
                try {
                    OfferAnswerNegotiationResult oan_result = tx.OfferAnswerState.ProcessAnswer( sdp_body );

                    // Setting media stream busniss
                    if ( oan_result.AudioStream != null ) {
                        if ( oan_result.AudioStreamMode == MediaStreamMode.sendonly ||
                            oan_result.AudioStreamMode == MediaStreamMode.sendrecv ) {
                            oan_result.AudioStream.Transmitter.Start( oan_result.AudioChannelStartCondition );
                        } else {
                            oan_result.AudioStream.Transmitter.Stop();
                        }

                        if ( oan_result.AudioStreamMode == MediaStreamMode.recvonly ||
                            oan_result.AudioStreamMode == MediaStreamMode.sendrecv ) {
                            oan_result.AudioStream.Receiver.Start( oan_result.AudioChannelStartCondition );
                        } else {
                            oan_result.AudioStream.Receiver.Stop();
                        }
                    }

                    // The flag and the new state are set only after the streams are handled, so an
                    // exception above leaves the answer unmarked and goes to the error path.
                    this._answerReceived = true;
                    tx.Context<IInviteTransactionContext>().RaiseMediaStarted();
                    tx.SetState( new_state, desc );

                    RaiseInvocationTerminated( false, desc );
            
                } catch ( Exception ex ) {
                    // On failure all streams are stopped and disposed, and the transaction ends in
                    // Confirmed_Error with the exception text as the reason.
                    tx.LastError = ex.ToString();
                    tx_ctx.StopAndDisposeAllStreams();
                    tx.SetState( UasTransactionState_Invite.Confirmed_Error, ex.ToString() );

                    RaiseInvocationTerminated( false, ex.ToString() );
                }
            } else {
                tx.SetState( new_state, desc );
                RaiseInvocationTerminated( false, desc );
            }
        }


        protected override void HandleAck( SIPRequest ack )
        {
            Invite_UasTransaction tx = this.Context<Invite_UasTransaction>();
            IInviteTransactionContext tx_ctx = tx.Context<IInviteTransactionContext>();

            // 17.2.1  INVITE Server Transaction
            // When in either the "Completed" or "Confirmed" states, the server
            // transaction MUST set a hold for T4 seconds for unreliable transports,
            // and zero seconds for reliable transports.  While this timer is active
            // and the state is "Confirmed", the server transaction absorbs any
            // additional ACK messages that arrive.  When this timer fires, the
            // server transaction MUST transition to the "Terminated" state, and
            // MUST indicate to the TU that the transaction has terminated.  If an
            // ACK is received while in the "Completed" state, the server
            // transaction MUST transition to the "Confirmed" state.  As
            // Timer_G is ignored in this state, any retransmissions of the
            // response will cease.
            tx.StopExponentialTimer();

            // The reason text is the CSeq number followed by "ACK", e.g. "1 ACK" for CSeq 1.
            string desc = string.Format( "{0} ACK", ack.Header.CSeq );

            // In this model the answer was already sent in a 1xx or 2xx, so the stored negotiation
            // result is applied and the ACK body is not parsed. Otherwise the ACK is expected to
            // carry the answer.
            if ( tx.OfferAnswerModel == OfferAnswerModel.Invite_has_Offer_1xx_or_2xx_Has_Answer ) {
                // Inject
                try {
                    if ( tx.OfferAnswerNegotiationResult.AudioStream != null ) {
                        MediaStreamMode mode = tx.OfferAnswerNegotiationResult.AudioStreamMode;
                        if ( mode == MediaStreamMode.sendonly ||
                            mode == MediaStreamMode.sendrecv ) {
                            tx.OfferAnswerNegotiationResult.AudioStream.Transmitter.Start( tx.OfferAnswerNegotiationResult.AudioChannelStartCondition );
                        } else {
                            tx.OfferAnswerNegotiationResult.AudioStream.Transmitter.Stop();
                        }

                        if ( mode == MediaStreamMode.recvonly ||
                            mode == MediaStreamMode.sendrecv ) {
                            tx.OfferAnswerNegotiationResult.AudioStream.Receiver.Start( tx.OfferAnswerNegotiationResult.AudioChannelStartCondition );
                        } else {
                            tx.OfferAnswerNegotiationResult.AudioStream.Receiver.Stop();
                        }
                    }

                    // Also set on this path, so that _processAnswerAsRequired treats the answer as
                    // already applied.
                    this._answerReceived = true;
                    tx.Context<IInviteTransactionContext>().RaiseMediaStarted();
                    tx.SetState( UasTransactionState_Invite.Confirmed_Success, desc );
                    RaiseInvocationTerminated( false, desc );

                } catch ( Exception ex ) {
                    tx_ctx.StopAndDisposeAllStreams();
                    tx.LastError = ex.ToString();
                    tx.SetState( UasTransactionState_Invite.Confirmed_Error, ex.ToString() );
                    RaiseInvocationTerminated( false, ex.ToString() );
                }
            } else {
                // Apply
                this._processAnswerAsRequired( ack.Body, UasTransactionState_Invite.Confirmed_Success, desc );
            }
        }

        /// <summary>
        /// Each exponential timer tick resends the stored final response until HandleAck stops the
        /// timer.
        /// </summary>
        public override void HandleExponentialTimeout()
        {
            Invite_UasTransaction tx = Context<Invite_UasTransaction>();
            ITransactionContext tx_ctx = tx.Context<ITransactionContext>();
            tx_ctx.DialogContext.StatelessUas.SendResponse( tx.FinalResponse, tx.Transport, tx_ctx.LocalUri.User ); 
        }

        public override void Invoke()
        {
            Invite_UasTransaction tx = this.Context<Invite_UasTransaction>();

            // The final response is sent only from Proceeding. In any other state the step ends at
            // once, with LastError as the reason.
            if ( tx.State == UasTransactionState_Invite.Proceeding ) {
                tx.SetState( UasTransactionState_Invite.Completed, "OK" );

                ITransactionContext tx_ctx = tx.Context<ITransactionContext>();
                tx_ctx.DialogContext.StatelessUas.SendResponse( tx.FinalResponse, tx.Transport, tx_ctx.LocalUri.User );

                // The first interval is twice T1 (1000 ms when T1 is 500 ms), with T2 passed as
                // the second bound.
                tx.StartExponentialTimer( tx.Transport.T1_ms * 2, tx.Transport.T2_ms );
            } else {
                RaiseInvocationTerminated( false, tx.LastError );
            }
        }

        public override TimeSpan Timeout
        {
            // The step lasts 64*T1, e.g. 32 s for T1 = 500 ms, the span of RFC 3261 Timer H.
            get { return TimeSpan.FromMilliseconds( this.Context<Invite_UasTransaction>().Transport.T1_ms * 64 ); }
        }

        public InviteCompleted_UasTransactionOperation( Invite_UasTransaction context ) : base( context ) {
        }
    }
}
