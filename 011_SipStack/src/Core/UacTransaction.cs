/*
 * Client-side transaction base that adds a state machine, request building and sending to
 * Transaction. Incoming packets go to the current workflow operation. The end of the workflow, an
 * error, Abort or a failed send all set Terminated, which raises StateChanged and then Released.
 * CreateRequest builds a request from the transaction context and transport, stamped with this
 * transaction's branch, and SendRequest hands it to the transport for DestinationEndpoint.
 * GenerateAuthenticationHeader turns a digest challenge plus credentials into an authentication
 * header.
 */
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using static Logging.LogServices;
using SipStack.PacketModels;
using SIPSorcery.SIP;
using System;

namespace SipStack.Core
{
    public abstract class UacTransaction:Transaction
    {
        public System.Net.IPEndPoint DestinationEndpoint { get; set; }

        public SIPAuthorisationDigest AuthChallengeDigest { get; set; }

        public event EventHandler<StateChangeEventArgs<UacTransactionState>> StateChanged;

        public UacTransactionState State { get; private set; }


        public SIPAuthenticationHeader AuthenticationHeader { get; private set; }

        /// <summary>
        /// The passed digest is changed by SetCredentials, and its computed Digest is then copied
        /// into the header's response field.
        /// </summary>
        public static SIPAuthenticationHeader GenerateAuthenticationHeader(SIPAuthorisationDigest digest,
                                                                           string                  auth_username,
                                                                           string                  password,
                                                                           string                  uri,
                                                                           string                  method)
        {
            digest.SetCredentials(auth_username, password, uri, method);

            var response = new SIPAuthenticationHeader(digest);
            response.SIPDigest.Response = digest.Digest;
            return response;
        }

        /// <summary>
        /// Setting the current state again is ignored, so repeated Terminated calls in a row raise
        /// StateChanged and Released only once.
        /// </summary>
        void _changeState(UacTransactionState new_state, string reason)
        {
            var old_state = this.State;

            if(old_state != new_state)
            {
                State = new_state;

                StateChanged.Raise(this, new StateChangeEventArgs<UacTransactionState>(old_state, new_state, reason));

                if(new_state == UacTransactionState.Terminated)
                {
                    RaiseReleased();
                }
            }



        }

        /// <summary>
        /// The workflow is cancelled only while the request is outstanding. In other states nothing
        /// happens beyond the timer stop already done by Cancel.
        /// </summary>
        protected override void OnCancel()
        {
            if(State == UacTransactionState.TryingOrCalling || State == UacTransactionState.Proceeding)
            {
                WorkflowSequence.Cancel();
            }
        }

        protected override void OnWorkflowTerminated(string reason)
        {
            SetState(UacTransactionState.Terminated, reason);
        }
        public override void OnTerminateDueToError(string error_msg)
        {
            SetState(UacTransactionState.Terminated, error_msg);
        }

        /// <summary>
        /// Abort goes through the error path: the workflow is aborted and the state becomes
        /// Terminated with the reason Aborted.
        /// </summary>
        public override void Abort()
        {
            TerminateDueToError("Aborted");
        }

        public override void Start()
        {
 	        base.Start();
        }

        

        public void SetState(UacTransactionState new_state, string reason)
        {
            _changeState(new_state, reason);
        }

        public virtual SIPRequest CreateRequest(SIPMethodsEnum method, int cseq = -1)
        {
            var tran_ctx              = Context<ITransactionContext>();
            // A cseq of zero or less draws a new one from the context. The default -1 generates
            // one, and 5 is used as given.
            cseq                      = cseq > 0 ? cseq : tran_ctx.GenerateCSeq();
            var route_info            = tran_ctx.BuildRequestRoutingInformation();
            var request               = new SIPRequest(method, route_info.RequestUri);

            // Transport must already be set. Its local endpoint becomes the request's sending
            // endpoint, and its inbound endpoint goes into the Contact header.
            request.LocalSIPEndPoint  = new SIPEndPoint((SIPProtocolsEnum)this.Transport.EndpointType, this.Transport.LocalEndpoint);

            var contact               = new SIPEndPoint((SIPProtocolsEnum)this.Transport.EndpointType, this.Transport.InboundEndpoint);
            var contact_header        = new SIPContactHeader(null, new SIPURI(SIPSchemesEnum.sip, contact));
            var from                  = new SIPFromHeader(tran_ctx.LocalDisplayName, tran_ctx.LocalUri, tran_ctx.LocalTag);
            var to                    = new SIPToHeader(null, tran_ctx.RemoteUri, tran_ctx.RemoteTag);
            var header                = new SIPHeader( contact_header, from, to, cseq, tran_ctx.CallId);
                contact_header.ContactURI.User = tran_ctx.LocalUri.User;
                header.Routes                  = route_info.RouteHeader;
                request.Header                 = header;

                header.CSeqMethod = method;
                header.Allow      = tran_ctx.DialogContext.AllowedSipMethods.ToString();

                // The Via carries this transaction's branch, which ties responses back to it.
                // rport is added with no value so the peer can report the source port.
                var via = new SIPViaHeader(request.LocalSIPEndPoint, this.Branch);
                via.ViaParameters.Set("rport", null);
                header.Vias.PushViaHeader(via);

                request.Header.UserAgent            = tran_ctx.DialogContext.UserAgent;
                // This is null when the transaction was built without an auth header, and the
                // request then goes without one.
                request.Header.AuthenticationHeader = AuthenticationHeader;

                return request;
        }

        /// <summary>
        /// Returns false when no operation is current, which reports the packet as not consumed.
        /// </summary>
        public override bool ProcessPacket(ISipPacket packet, global::SipStack.Transport.ISipTransport transport)
        {
            var ret = false;

            if(CurrentWorkflowOperation != null)
            {
                ret = CurrentWorkflowOperation.HandleSipPacket(packet);
            }

            return ret;

        }

        public void SendRequest(SIPRequest request)
        {
            // DestinationEndpoint must be set beforehand. A send exception thrown here terminates
            // the transaction instead of propagating.
            var packet = new SipPacket(request, (System.Net.IPEndPoint)null);
            try
            {
                Transport.BeginSendPacket(packet, DestinationEndpoint);

            }
            catch (Exception e)
            {
                TerminateDueToError(e.Message);
            }
        }

        public UacTransaction(
            ITransactionContext                 ctx,
            SIPAuthenticationHeader             auth_header = null):base(ctx)
        {
            AuthenticationHeader    = auth_header;

            // The initial state is assigned directly, so no StateChanged event is raised for it.
            State= UacTransactionState.TryingOrCalling;

        }

    }
}
