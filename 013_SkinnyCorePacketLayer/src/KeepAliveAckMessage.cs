/*
 * A keep-alive acknowledgement with no payload: its 4-byte image is just the PacketType word, so
 * ParsePacket and BuildPacket are empty.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class KeepAliveAckMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Only the bare type word is valid.
            if (Image.Length != 4) { throw new Exception("Invalid KeepAliveAck message length: " + Image.Length); }
        }

        protected override void ParsePacket() { }

        protected override void BuildPacket() {}

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.KeepAliveAckMessage; } }
        public override string Summary { get { return "Keep Alive Acknowledgement"; } }

        public KeepAliveAckMessage() : base(4){}
        public KeepAliveAckMessage(byte[] image) : base(image) { }
    }
}
