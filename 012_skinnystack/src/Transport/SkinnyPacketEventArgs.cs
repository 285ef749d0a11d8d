/*
 * Hands a skinny packet to event handlers together with the transport it belongs to, both fixed at
 * construction and read-only afterwards.
 */
using System;
using skinny_stack.PacketModels;

namespace skinny_stack.Transport
{
    public class SkinnyPacketEventArgs : EventArgs
    {
        // EVENT ARGS PROPERTIES
        public ISkinnyTransport Transport { get; private set; }
        public ISkinnyPacket Packet { get; private set; }

        public SkinnyPacketEventArgs(ISkinnyPacket pkt, ISkinnyTransport transp) 
        {
            Transport = transp ; Packet = pkt; 
        }
    }
}
