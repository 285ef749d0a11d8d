/*
 * Abstraction over the socket carrying Skinny packets: callers start sending packet objects with
 * BeginSendPacket and get incoming ones as ISkinnyPacket through the PacketReceived event, wrapped
 * in RefEventArgs.
 */
using System;
using System.Net;
using System.Net.Sockets;
using BuildingBlocksForThreadedDesigns.General;
using skinny_stack.PacketModels;

namespace skinny_stack.Transport
{
    public enum SkinnyTransportType:int
    {
        /// <summary>
        /// TCP is the only transport type, with value 2.
        /// </summary>
        TCP=2
    }

    public interface ISkinnyTransport
    {
        bool IsReliable { get; }
        SkinnyTransportType EndpointType { get; }
        void BeginSendPacket(ISkinnyPacket packet, IPEndPoint dst);
        void TouchReadBuffer();
        Socket GetSocket();
        IPEndPoint LocalEndpoint { get; }
        event EventHandler<RefEventArgs<ISkinnyPacket>> PacketReceived;
        int DefaultPort { get; }
        void Shutdown();
        Exception GetLastException();
    }
}
