/*
 * Sends SIP responses outside any transaction. SendResponse takes the destination from the
 * response's routing information. An IP literal goes straight to transport lookup; a host name
 * starts an RFC 3263 DNS resolve, whose callback takes the first result and resumes on the UA core
 * dispatcher. The transport manager is then asked for a matching transport. When it is ready, the
 * response's Contact is rewritten to that transport's inbound endpoint plus the local user, and
 * the packet is sent. The Reply helpers build specific status responses with an Allow header and a
 * To tag. Failures in the transport steps are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using NetworkingUtils.Dns;
using NetworkingUtils.Dns.Rfc3263DnsResolve;

using Logging;
using static Logging.LogServices;

using SipStack.Transport;

using SIPSorcery.SIP;

using SipStack.PacketModels;

namespace SipStack.Core
{
    public class StatelessUas
    {
        /// <summary>
        /// Supplies the dispatcher, transport and DNS managers, the secure flag and the allowed
        /// methods list.
        /// </summary>
        private IDialogContext _context;

        /// <summary>
        /// The response data travels in the query's State. If the types do not match or there are
        /// no results, nothing is sent and nothing is logged.
        /// </summary>
        private void _handleDnsRfc3263Response(RelayDnsQuery sender, IDnsQueryResult result)
        {
            var naptr_query = sender as RelayDnsRfc3263Query;
            ResponseData data = null;
            if (naptr_query != null)
                data = naptr_query.State as ResponseData;

            var result_rfc3263 = result as IDnsRfc_3263_QueryResult;

            if (result_rfc3263 != null && data != null && result_rfc3263.Results != null && result_rfc3263.Results.Count() > 0)
            {
                // Only the first resolved address is tried; there is no fallback to later results.
                var destination = result_rfc3263.Results.First().Address;

                // Transport acquisition runs through the UA core dispatcher instead of directly
                // inside the DNS callback.
                this._context.UaCoreDispatcher.BeginInvoke(new Action(() => {

                    _obtainTransportAndSendResponse(destination, data.SipResponse, data.SipTran, data.LocalUser);  
                
                    
                }));
            }
        }

        private void _handleTransportReady(ISipTransport transport, object state)
        {
            try
            {
                TransportData transport_data = state as TransportData;

                // The Contact uses sips when the context is secure and points at the endpoint on
                // which this transport receives.
                var sip_uri = new SIPURI(_context.IsSecure ? SIPSchemesEnum.sips : SIPSchemesEnum.sip, new SIPEndPoint(transport.InboundEndpoint));
                sip_uri.User = transport_data.LocalUser;

                var response = transport_data.Packet.PacketModel as SIPResponse;
                // Any existing Contact entries are cleared, so the response leaves with exactly
                // one Contact.
                if (response.Header.Contact == null)
                    response.Header.Contact = new List<SIPContactHeader>();
                else
                    response.Header.Contact.Clear();

                response.Header.Contact.Add( new SIPContactHeader(null, sip_uri));
                transport.BeginSendPacket(transport_data.Packet, transport_data.Destination);
            }
            catch (Exception exc)
            {
                // An exception here means the response is not sent; it is only logged.
                LogServices.Log.EnqueueErrorMessage(exc.ToString());
            }
        }

        private void _obtainTransportAndSendResponse(IPEndPoint dst, ISipPacket packet, SipTransportType transport_type, string local_user)
        {
            try
            {
                TransportData data = new TransportData() { Destination = dst, LocalUser = local_user, Packet = packet };
                _context.TransportManager.GetOrCreateTransport(dst, transport_type, _handleTransportReady, data);
            }
            catch (Exception exc)
            {
                LogServices.Log.EnqueueErrorMessage(exc.ToString());
            }
        }

        public void SendResponse(SIPResponse response, ISipTransport t, string local_user)
        {
            // Derives the destination host, port and transport type from the response and the
            // transport the request came in on.
            var rri = new ResponseRouteInformation(response, t);

            IPAddress ip_addr = rri.TryParseDestinationHost();

            // if destination host is IP address, then ....
            if (ip_addr != null)
            {
                IPEndPoint ip_end_dst = new IPEndPoint(ip_addr, rri.DestinationPort);

                this._obtainTransportAndSendResponse(ip_end_dst, rri.Response, rri.TransportType, local_user);

                return;
            }
            else
            {
                string host = rri.DestinationHost;

                Action<RelayDnsQuery, IDnsQueryResult> handler = (s, r) => { this._handleDnsRfc3263Response(s, r); };

                RelayDnsRfc3263Query naptr_srv_query = new RelayDnsRfc3263Query(host, handler, new ResponseData() { SipResponse = rri.Response, SipTran = rri.TransportType, LocalUser = local_user }, null);

                // Constructing the workflow is the only step here; the destination arrives later
                // through the handler with the carried ResponseData.
                DnsRfc3263ResolveWorkflow srv_query_resolve = new DnsRfc3263ResolveWorkflow(naptr_srv_query, _context.DnsManager, null, rri.DestinationPort);
            }
        }

        private class ResponseData
        {
            public string LocalUser { get; set; }
            public ISipPacket SipResponse { get; set; }
            public SipTransportType SipTran { get; set; }
        }

        private class TransportData
        {
            public IPEndPoint Destination { get; set; }
            public ISipPacket Packet { get; set; }
            public string LocalUser { get; set; }
        }

        #region Responses section

        /// <summary>
        /// Each Reply helper reuses to_tag when it is non-empty and otherwise makes a new tag.
        /// Helpers that require to_tag still accept null or empty.
        /// </summary>
        public void Reply_500_Server_Internal_Error(SIPRequest request, ISipTransport req_delivery_transport, string to_tag = null)
        {
            var resp = SIPTransport.GetResponse(request, SIPResponseStatusCodesEnum.InternalServerError, "Internal Server Error");
            resp.Header.Allow = _context.AllowedSipMethods.ToString();
            resp.Header.To.ToTag = string.IsNullOrEmpty( to_tag) ? CallProperties.CreateNewTag() : to_tag;

            // The request-URI user becomes the user part of the Contact that is set when the
            // transport is ready.
            this.SendResponse(resp, req_delivery_transport, request.URI.User);
        }

        public void Reply_405_Method_Not_Allowed(SIPRequest request, ISipTransport req_delivery_transport, string to_tag = null)
        {
            var resp = SIPTransport.GetResponse(request, SIPResponseStatusCodesEnum.MethodNotAllowed, "Method Not Allowed");
            resp.Header.Allow = _context.AllowedSipMethods.ToString();
            resp.Header.To.ToTag = string.IsNullOrEmpty(to_tag) ? CallProperties.CreateNewTag() : to_tag;

            this.SendResponse(resp, req_delivery_transport, request.URI.User);
        }

        public void Reply_481_Call_Transaction_Does_Not_Exist(SIPRequest request, ISipTransport req_delivery_transport, string to_tag = null)
        {
            var resp = SIPTransport.GetResponse(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, "Call/Transaction Does Not Exist");
            resp.Header.Allow = _context.AllowedSipMethods.ToString();
            resp.Header.To.ToTag = string.IsNullOrEmpty(to_tag) ? CallProperties.CreateNewTag() : to_tag;

            this.SendResponse(resp, req_delivery_transport, request.URI.User);
        }

        public void Reply_491_Request_Pending(SIPRequest request, ISipTransport req_delivery_transport, string to_tag)
        {
            var resp = SIPTransport.GetResponse(request, SIPResponseStatusCodesEnum.RequestPending, "Request Pending");
            resp.Header.Allow = _context.AllowedSipMethods.ToString();
            resp.Header.To.ToTag = string.IsNullOrEmpty(to_tag) ? CallProperties.CreateNewTag() : to_tag;

            this.SendResponse(resp, req_delivery_transport, request.URI.User);
        }

        public void Reply_488_Not_Acceptable_Here(SIPRequest request, ISipTransport req_delivery_transport, string to_tag)
        {
            var resp = SIPTransport.GetResponse(request, SIPResponseStatusCodesEnum.NotAcceptableHere, "Not Acceptable Here");
            resp.Header.Allow = _context.AllowedSipMethods.ToString();
            resp.Header.To.ToTag = string.IsNullOrEmpty(to_tag) ? CallProperties.CreateNewTag() : to_tag;

            this.SendResponse(resp, req_delivery_transport, request.URI.User);
        }

        public void Reply_200_OK(SIPRequest request, ISipTransport req_delivery_transport, string to_tag = null)
        {
            var resp = SIPTransport.GetResponse(request, SIPResponseStatusCodesEnum.Ok, "OK");
            resp.Header.Allow = _context.AllowedSipMethods.ToString();
            resp.Header.To.ToTag = string.IsNullOrEmpty(to_tag) ? CallProperties.CreateNewTag() : to_tag;

            this.SendResponse(resp, req_delivery_transport, request.URI.User);
        }

        #endregion

        public StatelessUas(IDialogContext ctx)
        {
            this._context = ctx;
        }
    }
}
