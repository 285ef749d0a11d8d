/*
 * A soft key template request with no payload: the base constructor writes the PacketType word
 * into the 4-byte image, and nothing else is parsed or built.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class SoftKeyTemplateReqMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Exactly one word; any other length throws.
            if (Image.Length != 4) { throw new Exception("Invalid SoftKeyTemplateReq message length: " + Image.Length); }
        }

        protected override void ParsePacket() { }

        protected override void BuildPacket() { }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SoftKeyTemplateReqMessage; } }
        public override string Summary { get { return "Soft Key Template Request"; } }

        public SoftKeyTemplateReqMessage() : base(4) { }
        public SoftKeyTemplateReqMessage(byte[] image) : base(image) { }
    }
}
