namespace SipStack.Core.TransactionOperations
{
    #region using

    using System;
    using System.Net;

    using SIPSorcery.SIP;

    using global::SipStack.Core.TransactionOperations.Fixtures_InviteRelated;
    using global::SipStack.Core.Transactions;
    using global::SipStack.PacketModels;
    using global::SipStack.PacketModels.Sdp;

    #endregion

    public class TerminateTransactionWithAck_UacTransactionOperation
        : TerminateTransaction_TransactionOperation
    {
        #region Operations

        void _ackResponse(SIPResponse response, IPEndPoint dst)
        {
            // Ack must be made to the original IP endpoint, not forced to session's IP endpoint.
            var tx = Context<Invite_UacTransaction>();
            var context_ = tx.Context<IInviteTransactionContext>();
            // The ACK reuses the CSeq of the final response, which is what ties it to the INVITE
            // being acknowledged.
            var ack = tx.CreateRequest(SIPMethodsEnum.ACK, tx.FinalResponse.Header.CSeq);
            // The To tag is copied from the response being acknowledged, so each responding fork
            // gets an ACK with its own tag.
            ack.Header.To.ToTag = response.Header.To.ToTag;

            // Only when the offer came in the 2xx does the ACK carry the SDP answer and start
            // media; otherwise a bare ACK is sent.
            if (tx.OfferAnswerModel == OfferAnswerModel.Final2xxResponse_has_Offer_Ack_has_Answer)
            {
                ack.Header.ContentType = Sdp.SDP_MIME_CONTENTTYPE;
                ack.Body = tx.OfferAnswerNegotiationResult.SdpBody;
                // Content-Length is the string length of the body, which matches the byte count
                // only for ASCII SDP.
                ack.Header.ContentLength = ack.Body.Length;

                try
                {
                    // Start sending/receiving media streams.
                    if (tx.OfferAnswerNegotiationResult.AudioStream != null)
                    {
                        // First, just to be new with NAT usage, we want to start transmit, then receive!
                        var mode = tx.OfferAnswerNegotiationResult.AudioStreamMode;
                        // The transmitter starts before the receiver; an inactive mode starts
                        // neither.
                        if (mode == MediaStreamMode.sendonly || mode == MediaStreamMode.sendrecv)
                        {
                            tx.OfferAnswerNegotiationResult.AudioStream.Transmitter
                              .Start(tx.OfferAnswerNegotiationResult.AudioChannelStartCondition);
                        }

                        if (mode == MediaStreamMode.recvonly || mode == MediaStreamMode.sendrecv)
                        {
                            tx.OfferAnswerNegotiationResult.AudioStream.Receiver
                              .Start(tx.OfferAnswerNegotiationResult.AudioChannelStartCondition);
                        }
                    }

                    context_.AudioStream = tx.OfferAnswerNegotiationResult.AudioStream;
                    tx.Context<IInviteTransactionContext>().RaiseMediaStarted();

                    tx.SetState(UacTransactionState.CompletedSuccessfully, "ACK has answer - success");
                }
                catch (Exception excp)
                {
                    // On any failure to start media all streams are stopped so none are left half
                    // running, and the transaction is marked as failed.
                    context_.StopAndDisposeAllStreams();

                    tx.SetState(UacTransactionState.CompletedUnsuccessfully_Other, excp.ToString());
                }
            }
             
            // The ACK is sent even when media failed to start, so the peer still stops
            // retransmitting its 2xx.
            tx.Transport.BeginSendPacket(new SipPacket(ack, null), dst);
        }

        public override bool HandleSipPacket(ISipPacket packet)
        {
            bool retval = false;
            if (packet.PacketType == SipPacketType.Response)
            {
                var response = packet.PacketModel as SIPResponse;
                var tx = Context<Invite_UacTransaction>();

                // We do not handle 2xx response propagation to the session here.
                if (response.Header.CSeqMethod == SIPMethodsEnum.INVITE)
                {
                    // Retransmitted responses with the same CSeq, or any INVITE response before a
                    // final one is recorded, are ACKed again.
                    if (tx.FinalResponse == null || tx.FinalResponse.Header.CSeq == response.Header.CSeq)
                    {
                        // Send ACK.
                        _ackResponse(response, packet.ReceivedFrom); // received-from must be used to Ack actual endpoint that responded.

                        retval = true;
                    }
                }
            }

            return retval;
        }

        // We use the IP endpoint we used to send original request as the ACK IP endpoint destination.
        public override void Invoke()
        {
            var tx = Context<Invite_UacTransaction>();
            _ackResponse(tx.FinalResponse, tx.DestinationEndpoint);

            // The ACK is sent before the base termination runs.
            base.Invoke();
        }

        // To terminate a confirmed INVITE dialog, a UAC can use the BYE method.
        public override void Cancel()
        {
            // Once an ACK is due, the dialog is confirmed and only a BYE can end it.
            throw new InvalidOperationException("Cancel is not supported on a confirmed transaction. Use BYE transaction to terminate the session.");
        }

        #endregion

        #region Construction

        public TerminateTransactionWithAck_UacTransactionOperation(Invite_UacTransaction ctx)
            : base(ctx)
        {
        }

        #endregion

    }
}
