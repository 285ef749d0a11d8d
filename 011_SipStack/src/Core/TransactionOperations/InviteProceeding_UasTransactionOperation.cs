/*
 * Proceeding step of a server-side INVITE transaction. Invoke picks the offer/answer model from
 * whether the INVITE carries an SDP body. It then prepares a 200 OK whose SDP answers the offer or
 * makes a fresh offer, and sends 100 Trying. If SDP handling throws, Invoke sends 488 instead and
 * ends the step. A repeated INVITE resends the stored 100 Trying, a CANCEL gets 200 OK while the
 * INVITE gets 487, and CompleteSession ends the step so the sequence can move on.
 */
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using static Logging.LogServices;
using SipStack.Core.Transactions;
using SipStack.Core.TransactionOperations.Fixtures_InviteRelated;
using SIPSorcery.SIP;
using System;
using SipStack.PacketModels;

namespace SipStack.Core.TransactionOperations
{
    public class InviteProceeding_UasTransactionOperation:UasTransactionOperation_Invite
    {
        /// <summary>
        /// Built once in Invoke and reused by HandleInvite, so every repeated INVITE receives the
        /// identical 100 Trying.
        /// </summary>
        SIPResponse _provisionalResponse;
        public SIPRequest Invite { get; private set; }
        public InviteProceeding_UasTransactionOperation(Invite_UasTransaction context):base(context)
        {
            
            Invite = context.TransactionRequest as SIPRequest;
        }

        protected override void HandleInvite(SIPSorcery.SIP.SIPRequest invite)
        {
            var tran = Context<Invite_UasTransaction>();
            var dlg  = tran.Context<ITransactionContext>();

            dlg.DialogContext.StatelessUas.SendResponse(_provisionalResponse, tran.Transport, dlg.LocalUri.User);
        }

        /// <summary>
        /// The CANCEL itself always gets a 200 OK, and then Cancel() answers the pending INVITE
        /// with 487 Request Terminated.
        /// </summary>
        protected override void HandleCancel(SIPSorcery.SIP.SIPRequest cancel)
        {
            var tran = Context<Invite_UasTransaction>();
            var dlg  = tran.Context<ITransactionContext>();

            dlg.DialogContext.StatelessUas.Reply_200_OK(cancel, tran.Transport, dlg.LocalTag);

            Cancel();
        }
        
        public override void Invoke()
        {
            var tran = Context<Invite_UasTransaction>();
            var dlg = tran.Context<IInviteTransactionContext>();
                       
            // For example, Content-Type application/sdp with Content-Length 312 selects the
            // offer-in-INVITE model. An empty body, or a type without the lowercase text sdp,
            // makes the 200 OK carry the offer instead. The Contains match is case-sensitive.
            if(!string.IsNullOrEmpty(Invite.Header.ContentType)
               && Invite.Header.ContentType.Contains("sdp")
               && Invite.Header.ContentLength > 0)
            {
                tran.OfferAnswerModel = OfferAnswerModel.Invite_has_Offer_1xx_or_2xx_Has_Answer;
            }
            else
            {
                tran.OfferAnswerModel = OfferAnswerModel.Final2xxResponse_has_Offer_Ack_has_Answer;
            }

            // The 200 OK is only stored on the transaction here and is not sent by this step. Its
            // SDP body is filled in below.
            tran.FinalResponse      = tran.CreateResponse(Invite, SIPResponseStatusCodesEnum.Ok, "OK");

            _provisionalResponse = tran.CreateResponse(Invite,SIPResponseStatusCodesEnum.Trying, "Trying");

            var error_occured = false;
            try
            {
                // The media address is the transport's inbound endpoint address, so Transport must
                // be set before this step runs.
                tran.OfferAnswerState = new OfferAnswerState(tran.Transport.InboundEndpoint.Address);

                tran.OfferAnswerState.AddStream(dlg.AudioStream, tran.StreamDirection);

                if(tran.OfferAnswerModel == OfferAnswerModel.Invite_has_Offer_1xx_or_2xx_Has_Answer)
                {
                    // The negotiation result is kept on the transaction, and its SdpBody becomes
                    // the 200 OK body.
                    tran.OfferAnswerNegotiationResult = tran.OfferAnswerState.BuildAnswer(Invite.Body, dlg.DialogContext.UserAgent);
                    tran.FinalResponse.Body           = tran.OfferAnswerNegotiationResult.SdpBody;
                }
                else
                {
                    tran.FinalResponse.Body = tran.OfferAnswerState.BuildOffer(dlg.DialogContext.UserAgent);
                }

                tran.FinalResponse.Header.ContentType   = "application/sdp";
                tran.FinalResponse.Header.ContentLength = tran.FinalResponse.Body.Length;
            }
            catch(Exception e)
            {

                // Any exception in SDP handling ends the step. It sends 488, sets Confirmed_Error
                // and reports termination, and the flag then skips the 100 Trying below.
                error_occured = true;
                tran.LastError = e.ToString();
                tran.FinalResponse = tran.CreateResponse(Invite, SIPResponseStatusCodesEnum.NotAcceptableHere, "Not Acceptable Here");

                Log.EnqueueErrorMessage(tran.LastError);

                dlg.DialogContext.StatelessUas.SendResponse(tran.FinalResponse, tran.Transport, dlg.LocalUri.User);
                tran.SetState(UasTransactionState_Invite.Confirmed_Error, tran.LastError);
                RaiseInvocationTerminated(false, tran.LastError);
            }

            if(!error_occured)
            {
                dlg.DialogContext.StatelessUas.SendResponse(_provisionalResponse, tran.Transport, dlg.LocalUri.User);

                // For a target refresh the step ends right after 100 Trying instead of waiting for
                // CompleteSession.
                if(tran.IsTargetRefresh)
                {
                    RaiseInvocationTerminated(false, "Proceeding->Completed");
                }
            }
 
        }

        /// <summary>
        /// Sends 487 for the pending INVITE and records Confirmed_CancelledByRemoteParty before
        /// raising termination, so the state is already set when termination handlers run.
        /// </summary>
        public override void Cancel()
        {
            var tran = Context<Invite_UasTransaction>();

            tran.LastError = "Cancelled";
            tran.FinalResponse = tran.CreateResponse(Invite, SIPResponseStatusCodesEnum.RequestTerminated, "Request Terminated");

            var dlg = tran.Context<IInviteTransactionContext>();
            dlg.DialogContext.StatelessUas.SendResponse(tran.FinalResponse, tran.Transport, dlg.LocalUri.User);
            tran.SetState(UasTransactionState_Invite.Confirmed_CancelledByRemoteParty, tran.LastError);
            RaiseInvocationTerminated(false, tran.LastError);
        }
        /// <summary>
        /// Returns TimeSpan.MaxValue. This step is ended by CompleteSession, Cancel or the error
        /// path in Invoke.
        /// </summary>
        public override TimeSpan Timeout
        {
            get { return TimeSpan.MaxValue; }
        }

        public override void CompleteSession()
        {
            RaiseInvocationTerminated(false, "Proceeding->Completed");
        }

    }
}
