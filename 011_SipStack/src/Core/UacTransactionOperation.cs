/*
 * Base for client transaction steps. Invoke builds the request through the ConstructRequest
 * override and sends it; on an unreliable transport it also starts the exponential timer with T1
 * and T2, and each tick resends the same request. HandleSipPacket accepts only responses whose
 * CSeq number and method match that request, updates the route set, remote target and remote tag,
 * then dispatches on the status class to the virtual handlers. A final response stops
 * retransmission and ends the step; a 401 or 407 also stores the challenge digest. Provisional
 * responses leave the step open.
 */
using System;
using System.Linq;

using SIPSorcery.SIP;
using SipStack.PacketModels;

namespace SipStack.Core
{
    public abstract class UacTransactionOperation : TransactionOperation
    {
        /// <summary>
        /// The request built by Invoke. Retransmission and response matching both use it, so Invoke
        /// must run before any timer tick or packet arrives.
        /// </summary>
        private SIPRequest _request;


        /// <summary>
        /// Concrete steps must override this; the base throws NotSupportedException.
        /// </summary>
        protected virtual SIPRequest ConstructRequest()
        {
            throw new NotSupportedException();
        }

        // Therefore, a 1xx response with a To tag can be thought of as 
        // creating a "disposable dialog", which allows for the discovery of the 
        // remote target, but may not be sufficient for a complete dialog.
        // We don't need Handle100Response

        protected virtual void Handle1xxResponse( SIPResponse response )
        {
        }

        protected virtual void Handle2xxResponse( SIPResponse response )
        {
        }
    
        protected virtual void Handle3xxResponse( SIPResponse response )
        {
        }
    
        protected virtual void Handle4xxResponse_not401or407( SIPResponse response )
        {
        }
    
        protected virtual void Handle5xx6xxResponse( SIPResponse response )
        {
        }

        protected virtual void Handle401or407( SIPResponse response )
        {
        }

        protected virtual void UpdateRouteSet_And_RemoteTarget( SIPRouteSet record_route, SIPContactHeader remote_contact )
        {
            ITransactionContext tx_ctx = this.Context<UacTransaction>().Context<ITransactionContext>();

            if ( record_route != null ) {
                // Record-Route is reversed to form the client-side route set (RFC 3261 12.1.2). A
                // null result leaves the existing route set in place.
                SIPRouteSet rs = record_route.Reversed();
                if ( rs != null ) {
                    tx_ctx.RouteSet = rs;
                }
            }
            if ( remote_contact != null ) {
                tx_ctx.RemoteTarget = remote_contact.ContactURI;
            }
        }

        // draft-ietf-sip-gruu-15 8.1.3.5.  12.2.1.2
        protected virtual void UpdateRemoteTag( string remote_tag )
        {
            ITransactionContext tx_ctx = this.Context<Transaction>().Context<ITransactionContext>();
            // The first response that brings a tag fixes it; once RemoteTag is set, tags from
            // later responses are ignored.
            if ( string.IsNullOrEmpty( tx_ctx.RemoteTag ) ) {
                tx_ctx.RemoteTag = remote_tag;
            }
        }


        protected override void OnTerminalTimeout()
        {
            this.Context<UacTransaction>().StopExponentialTimer();
        }


        public override void HandleExponentialTimeout()
        {
            UacTransaction tx = Context<UacTransaction>();
            tx.SendRequest( _request );
        }

        public override bool HandleSipPacket( ISipPacket packet )
        {
            SIPResponse response = packet.PacketModel as SIPResponse;
            // A response belongs to this step only if both the CSeq method and number match. For
            // example, a 200 for CSeq 2 BYE is ignored while the step sent CSeq 3 BYE.
            if ( response.Header.CSeqMethod != _request.Method ||
                response.Header.CSeq != _request.Header.CSeq ) {
                return false;
            }

            // Route set, target and tag are updated from every matching response, provisional ones
            // included, before status dispatch.
            this.UpdateRouteSet_And_RemoteTarget( response.Header.RecordRoutes, response.Header.Contact.FirstOrDefault() );
            this.UpdateRemoteTag( packet.GetDialogId().RemoteTag );

            UacTransaction tx = Context<UacTransaction>();
            string final_status_desc = string.Format( "{0} {1}", response.StatusCode, response.Status );
            // Any final status, 200 and above, stops retransmission. For example, 486 goes to
            // Handle4xxResponse_not401or407 and 503 to Handle5xx6xxResponse.
            if ( response.StatusCode >= 200 ) {
                tx.StopExponentialTimer();

                if ( response.StatusCode < 300 ) {
                    this.Handle2xxResponse( response );
                } else if ( response.StatusCode < 400 ) {
                    Handle3xxResponse( response );
                } else if ( response.StatusCode < 500 ) {
                    if ( response.StatusCode == 401 || response.StatusCode == 407 ) {
                        Handle401or407( response );
                        // The digest is stored in AuthChallengeDigest and the state records the
                        // challenge. Without an authentication header, the state is
                        // CompletedUnsuccessfully_Other with a note appended to the reason.
                        SIPAuthorisationDigest auth_challenge_digest = response.Header.AuthenticationHeader == null ? null : response.Header.AuthenticationHeader.SIPDigest;
                        if ( auth_challenge_digest == null ) {
                            final_status_desc += " [No WWW-Authenticate or Proxy-Authenticate Found]";
                            tx.SetState( UacTransactionState.CompletedUnsuccessfully_Other, final_status_desc );
                        } else {
                            tx.AuthChallengeDigest = auth_challenge_digest;
                            tx.SetState( UacTransactionState.CompletedUnsuccessfully_AuthenticationChallenged, final_status_desc );
                        }
                    } else {
                        Handle4xxResponse_not401or407( response );
                    }
                } else {
                    Handle5xx6xxResponse( response );
                }

                // The reason is the status code followed by the Status value, e.g. 404 and its
                // status name.
                this.RaiseInvocationTerminated( false, final_status_desc );
            } else {
                Handle1xxResponse( response );
                // A provisional response stops retransmission of an INVITE; any other request is
                // still retransmitted, capped at T2 (RFC 3261 17.1.2.2). The step stays open until
                // a final response arrives or the timeout elapses.
                if ( _request.Method == SIPMethodsEnum.INVITE ) {
                    tx.StopExponentialTimer();
                }
            }
            return true;
        }

        public override void Invoke()
        {
            UacTransaction tx = Context<UacTransaction>();

            _request = ConstructRequest();
            tx.SendRequest( _request );

            // Reliable transports get no retransmission timer, so the request is sent only once.
            if ( !tx.Transport.IsReliable ) {
                tx.StartExponentialTimer( tx.Transport.T1_ms, tx.Transport.T2_ms );
            }
        }

        public UacTransactionOperation( UacTransaction ctx )
            : base( ctx )
        {
        }
    }
}
