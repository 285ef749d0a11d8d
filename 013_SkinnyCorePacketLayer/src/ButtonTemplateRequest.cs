/*
 * A request with no payload: its 4-byte image is only the PacketType word written by the base
 * constructor, so parsing and building have nothing to do.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class ButtonTemplateRequest : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Anything other than the single type word is rejected.
            if (Image.Length != 4) { throw new Exception("Invalid ButtonTemplateRequest message length: " + Image.Length); }
        }

        protected override void ParsePacket() { }

        protected override void BuildPacket() { }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.ButtonTemplateRequest; } }
        public override string Summary { get { return "Button Template Request"; } }

        public ButtonTemplateRequest() : base(4) { }
        public ButtonTemplateRequest(byte[] image) : base(image) { }
    }
}
