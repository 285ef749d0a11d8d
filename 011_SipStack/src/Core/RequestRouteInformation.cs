/*
 * Pairs a request URI with a route set in one object; both are set only by the constructor and are
 * read-only from outside.
 */
namespace SipStack.Core
{
    #region using


    using SIPSorcery.SIP;


    #endregion

    public class RequestRouteInformation
    {
        public SIPURI RequestUri { get; private set; }
        public SIPRouteSet RouteHeader { get; private set; }

        public RequestRouteInformation(SIPURI request_uri, SIPRouteSet route_hdr)
        {
            RequestUri = request_uri;
            RouteHeader = route_hdr;
        }
    }
}
