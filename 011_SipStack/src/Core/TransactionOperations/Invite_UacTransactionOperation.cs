/*
 * Runs the client side of an INVITE: ConstructRequest builds the request, adding an SDP offer from
 * a new OfferAnswerState when the model puts the offer in the INVITE, and the response handlers
 * then move the transaction's state. In that model the first SDP answer found in a 1xx or 2xx goes
 * through ProcessAnswer, and its negotiated direction starts or stops the audio transmitter and
 * receiver. In the other model the 2xx body is the offer and BuildAnswer produces the result.
 * Failures dispose all streams, set CompletedUnsuccessfully_Other and raise termination.
 */
using System;

using RtpStack;

using SIPSorcery.SIP;
using SipStack.Core.Transactions;
using SipStack.Core.TransactionOperations.Fixtures_InviteRelated;

namespace SipStack.Core.TransactionOperations
{
    public class Invite_UacTransactionOperation : UacTransactionOperation
    {
        public Invite_UacTransactionOperation(Invite_UacTransaction ctx) : base(ctx) { }

        public override TimeSpan Timeout
        {
            get
            {
                // The transaction gives up after 64 times T1; for example a T1 of 500 ms gives 32
                // 000 ms.
                return TimeSpan.FromMilliseconds(64 * this.Context<Transaction>().Transport.T1_ms);
            }
        }

        /// <summary>
        /// Set once the first answer has been processed; after that, 1xx and 2xx responses only
        /// change state, so a 2xx repeating an earlier 183's answer does not restart the streams.
        /// </summary>
        private bool _answerReceived = false;
        /// <summary>
        /// *Updates* the stream directionality and sets its answer-state accordingly
        /// </summary>
        /// <param name="sdp_body"></param>
        /// <param name="new_state"></param>
        /// <param name="desc"></param>
        private void _processAnswerAsRequired(string sdp_body, UacTransactionState new_state, string desc)
        {
            var ctx = this.Context<Invite_UacTransaction>();
            var digCtx = ctx.Context<IInviteTransactionContext>();
            if (!_answerReceived)
            {
                try
                {
                    // ProcessAnswer takes the first answered media line with a payload type our
                    // stream supports; if none matches, AudioStream is null and the streams are
                    // left alone, but the answer still counts as received.
                    var oan_result = ctx.OfferAnswerState.ProcessAnswer(sdp_body);
                    //// start the stream as required
                    if (oan_result.AudioStream != null)
                    {
                        // The transmitter runs only for sendonly or sendrecv, and the receiver
                        // only for recvonly or sendrecv; for example, a peer answering recvonly to
                        // our sendrecv yields sendonly, so we transmit and stop receiving.
                        if (oan_result.AudioStreamMode == MediaStreamMode.sendonly ||
                                oan_result.AudioStreamMode == MediaStreamMode.sendrecv)
                            oan_result.AudioStream.Transmitter.Start(oan_result.AudioChannelStartCondition);
                        else
                            oan_result.AudioStream.Transmitter.Stop();

                        if (oan_result.AudioStreamMode == MediaStreamMode.recvonly || oan_result.AudioStreamMode == MediaStreamMode.sendrecv)
                            oan_result.AudioStream.Receiver.Start(oan_result.AudioChannelStartCondition);
                        else
                            oan_result.AudioStream.Receiver.Stop();
                    }
                    _answerReceived = true;
                    ctx.Context<IInviteTransactionContext>().RaiseMediaStarted();
                    ctx.SetState(new_state, desc);
                }
                catch (Exception except)
                {
                    // Any exception from parsing the answer or starting the streams, including the
                    // NotImplementedException for a non-audio stream, tears down all media;
                    // new_state is never applied and _answerReceived stays false.
                    digCtx.StopAndDisposeAllStreams();
                    ctx.SetState(UacTransactionState.CompletedUnsuccessfully_Other, except.ToString());
                    RaiseInvocationTerminated(false, except.ToString());
                }
            }
            else
                ctx.SetState(new_state, desc);
        }

        /// <summary>
        /// Shared path for final non-2xx responses: streams are disposed and the response is kept
        /// as FinalResponse, and its status and phrase, such as "486 Busy Here", become the reason
        /// for both the state change and termination.
        /// </summary>
        private void _handle_3xx_4xx_5xx_6xx(SIPResponse response)
        {
            var ctx = this.Context<Invite_UacTransaction>();
            var digCtx = ctx.Context<IInviteTransactionContext>();
            digCtx.StopAndDisposeAllStreams();
            string reason = $"{response.StatusCode} {response.ReasonPhrase}";
            ctx.FinalResponse = response;
            ctx.SetState(UacTransactionState.CompletedUnsuccessfully_Other, reason);
            RaiseInvocationTerminated(false, reason);
        }

        /// <summary>
        /// On a target refresh, null replaces the Record-Route set, so only the remote target is
        /// updated.
        /// </summary>
        protected override void UpdateRouteSet_And_RemoteTarget(SIPRouteSet record_route, SIPContactHeader remote_contact)
        {
            // when this is a target refresh, we will disregard the route-set
            if (this.Context<Invite_UacTransaction>().IsTargetRefresh)
                base.UpdateRouteSet_And_RemoteTarget(null, remote_contact);
            else
                base.UpdateRouteSet_And_RemoteTarget(record_route, remote_contact);
        }
        #region UacTransaction:Handle_(xxx)_Response
        protected override SIPRequest ConstructRequest()
        {
            var ctx = this.Context<Invite_UacTransaction>();
            var digCtx = ctx.Context<IInviteTransactionContext>();
            SIPRequest invite = ctx.CreateRequest(SIPMethodsEnum.INVITE, -1);
            invite.Header.ContentDisposition = "session";
            //// add the body
            if (ctx.OfferAnswerModel == OfferAnswerModel.Invite_has_Offer_1xx_or_2xx_Has_Answer)
            {
                // A fresh OfferAnswerState is built for each request, bound to the transport's
                // inbound address and holding the one audio stream with the preferred direction;
                // ProcessAnswer later relies on this instance.
                ctx.OfferAnswerState = new OfferAnswerState(ctx.Transport.InboundEndpoint.Address);
                ctx.OfferAnswerState.AddStream(digCtx.AudioStream, ctx.StreamDirection);
                invite.Header.ContentType = "application/sdp";
                invite.Body = ctx.OfferAnswerState.BuildOffer(digCtx.DialogContext.UserAgent);
                invite.Header.ContentLength = invite.Body.Length;
            }
            ctx.InviteRequest = invite;
            return invite;
        }

        protected override void Handle1xxResponse(SIPResponse response)
        {
            var ctx = this.Context<Invite_UacTransaction>();
            ctx.ProvisionalResponse = response;
            string reason = $"{response.StatusCode} {response.ReasonPhrase}";

            if (ctx.OfferAnswerModel == OfferAnswerModel.Invite_has_Offer_1xx_or_2xx_Has_Answer)
            {
                // The answer is looked for only when the body is non-empty and the Content-Type is
                // exactly "application/sdp"; any other 1xx just moves to Proceeding.
                if (!string.IsNullOrEmpty(response.Body) && response.Header.ContentType == "application/sdp")
                    _processAnswerAsRequired(response.Body, UacTransactionState.Proceeding, reason);
                else
                    ctx.SetState(UacTransactionState.Proceeding, reason);
            }
            else
                ctx.SetState(UacTransactionState.Proceeding, reason);

            //// turn off the T1 (timeout) timer
            DisregardTimeout = true;
        }

        protected override void Handle2xxResponse(SIPResponse response)
        {
            var ctx = this.Context<Invite_UacTransaction>();
            var digCtx = ctx.Context<IInviteTransactionContext>();
            string reason = $"{response.StatusCode} {response.ReasonPhrase}";
            ctx.FinalResponse = response;
            // With the offer in the INVITE, the 2xx body is processed as the answer unless an
            // earlier 1xx already supplied one, in which case only the state is set; the
            // Content-Type is not checked here.
            if (ctx.OfferAnswerModel == OfferAnswerModel.Invite_has_Offer_1xx_or_2xx_Has_Answer)
            {
                _processAnswerAsRequired(response.Body, UacTransactionState.CompletedSuccessfully, reason);
                RaiseInvocationTerminated(false, reason);
            }
            else
            {
                // Here the INVITE carried no SDP, so the 2xx holds the offer: a new
                // OfferAnswerState builds the answer, and the result, including the answer SDP, is
                // stored on the transaction.
                ctx.OfferAnswerState = new OfferAnswerState(ctx.Transport.InboundEndpoint.Address);
                ctx.OfferAnswerState.AddStream(digCtx.AudioStream, ctx.StreamDirection);
                try
                {
                    ctx.OfferAnswerNegotiationResult = ctx.OfferAnswerState.BuildAnswer(response.Body, digCtx.DialogContext.UserAgent);
                    RaiseInvocationTerminated(false, reason);
                }
                catch (Exception except)
                {
                    digCtx.StopAndDisposeAllStreams();
                    ctx.SetState(UacTransactionState.CompletedUnsuccessfully_Other, except.ToString());
                    RaiseInvocationTerminated(false, except.ToString());
                }
            }
        }

        protected override void Handle3xxResponse(SIPResponse response)
        {
            this._handle_3xx_4xx_5xx_6xx(response);
        }

        protected override void Handle4xxResponse_not401or407(SIPResponse response)
        {
            this._handle_3xx_4xx_5xx_6xx(response);
        }

        protected override void Handle5xx6xxResponse(SIPResponse response)
        {
            this._handle_3xx_4xx_5xx_6xx(response);
        }

        /// <summary>
        /// Handles both status codes 401 and 407 IS returned for a request that had an Authorization header and it was rejected.
        /// </summary>
        protected override void Handle401or407(SIPResponse response)
        {
            // Unlike the 3xx–6xx path, this only disposes the streams and records the response; it
            // raises no state change and no termination.
            var ctx = this.Context<Invite_UacTransaction>();
            var digCtx = ctx.Context<IInviteTransactionContext>();
            digCtx.StopAndDisposeAllStreams();
            ctx.FinalResponse = response;
        }
        #endregion
    }
}
