/*
 * A soft key set request with no payload; the 4-byte image is only the PacketType word, so parsing
 * and building do nothing.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class SoftKeySetReqMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Only the single type word is accepted.
            if (Image.Length != 4) { throw new Exception("Invalid SoftKeySetReq message length: " + Image.Length); }
        }

        protected override void ParsePacket() { }

        protected override void BuildPacket() { }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SoftKeySetReqMessage; } }
        public override string Summary { get { return "Soft Key Set Request"; } }

        public SoftKeySetReqMessage() : base(4) { }
        public SoftKeySetReqMessage(byte[] image) : base(image) { }
    }
}
