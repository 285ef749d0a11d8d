/*
 * Abstraction of one SIP transport socket: packets go out through BeginSendPacket and arrive
 * through PacketReceived. The transport also reports its type, whether it is reliable, its
 * endpoints, its default port and its T1, T2 and T4 timer values in milliseconds.
 */
using BuildingBlocksForThreadedDesigns.General;
using SipStack.PacketModels;
using System;
using System.Net;
using System.Net.Sockets;

namespace SipStack.Transport
{
    public interface ISipTransport
    {
        void BeginSendPacket(ISipPacket packet, IPEndPoint dst);
        void TouchReadBuffer();
        Socket GetSocket();
        bool IsReliable { get; }
        SipTransportType EndpointType { get; }
        IPEndPoint LocalEndpoint { get; }
        IPEndPoint InboundEndpoint { get; }
        event EventHandler InboundEndpointSet;
        event EventHandler<RefEventArgs<ISipPacket>> PacketReceived;
        int T1_ms { get; }
        int T2_ms { get; }
        int T4_ms { get; }
        int DefaultPort { get; }
        void Shutdown();
        Exception GetLastException();
    }
}
