using System;
using System.Net;


using SIPSorcery.SIP;
using SipStack.PacketModels;
using SipStack.Transport;

namespace SipStack.Core
{
    /// <summary>
    /// Works out where a response is sent, using its top Via header.
    /// </summary>
    public class ResponseRouteInformation
    {
        private SIPResponse _response;

        private void _extractDestinationUri( SIPResponse response, ISipTransport delivery_transport )
        {
            // RFC3261:18.2.2 Sending Responses.
            // The server transport uses the value of the top Via header field in
            // order to determine whom to send the response to - the server
            // transport will use the sent-by parameter when
            // for all transport types TCP, UDP, SCTP and TLS.
            // For TCP the server puts the response on the existing TCP connection.

            SIPViaHeader via_header = response.Header.Vias.TopViaHeader;
            TransportType = (SipTransportType)via_header.Transport;

            // A Via with no port uses the transport's default port.
            if ( via_header.Port > 0 ) {
                DestinationPort = via_header.Port;
            } else {
                DestinationPort = TransportManager.GetDefaultPort( TransportType );
            }

            string received;

            // For transports other than UDP, received overrides the sent-by host, and maddr and
            // rport are not read.
            if ( via_header.Transport != SIPProtocolsEnum.udp ) 
            {
                received = via_header.ViaParameters.Get( "received" );
                DestinationHost = !String.IsNullOrEmpty( received ) ? received : via_header.Host;
            } else {
                // For UDP, maddr wins, and then rport and received are not read. Otherwise a
                // numeric rport replaces the port and received replaces the host. For example,
                // sent-by port 5070 with rport=40000 gives port 40000.
                string maddr = via_header.ViaParameters.Get( "maddr" );
                if ( !String.IsNullOrEmpty( maddr ) ) {
                    DestinationHost = maddr;
                } else {
                    int port = 0;
                    if ( Int32.TryParse( via_header.ViaParameters.Get( "rport" ), out port ) ) {
                        DestinationPort = port;
                    }

                    received = via_header.ViaParameters.Get( "received" );
                    DestinationHost = !String.IsNullOrEmpty( received ) ? received : via_header.Host;
                }
            }
        }

        public ISipPacket Response { get; private set; }

        public string DestinationHost { get; private set; }

        public int DestinationPort { get; private set; }

        /// <summary>
        /// Returns null when DestinationHost is a name rather than an IP literal.
        /// </summary>
        public IPAddress TryParseDestinationHost()
        {
            IPAddress ip = null;
            IPAddress.TryParse( DestinationHost, out ip );
            return ip;
        }

        public SipTransportType TransportType { get; private set; }

        public ResponseRouteInformation( SIPResponse response, ISipTransport delivery_transport ) 
        {
            _response = response;

            _extractDestinationUri( response, delivery_transport );

            Response = new SipPacket( response, null );
        }
    }
}
