/*
 * Pairs a SIP packet with the transport it arrived on; both are set in the constructor and
 * read-only to other classes.
 */
using System;
using SipStack.PacketModels;

namespace SipStack.Transport
{
    public class SipPacketEventArgs: EventArgs
    {
        public ISipTransport Transport { get; private set; }
        public ISipPacket Packet { get; private set; }
        public SipPacketEventArgs(ISipPacket pkt, ISipTransport transp)
        {
            Transport = transp;
            Packet = pkt;
        }
    }
}
