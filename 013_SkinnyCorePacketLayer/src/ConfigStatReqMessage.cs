/*
 * A configuration status request with no payload; the 4-byte image holds only the PacketType word
 * written by the base constructor.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class ConfigStatReqMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Exactly one word is allowed; trailing bytes are rejected.
            if (Image.Length != 4) { throw new Exception("Invalid ConfigStatReq message length: " + Image.Length); }
        }

        protected override void ParsePacket() { }

        protected override void BuildPacket() { }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.ConfigStatReqMessage; } }
        public override string Summary { get { return "Configuration Status Request"; } }

        public ConfigStatReqMessage() : base(4) { }
        public ConfigStatReqMessage(byte[] image) : base(image) { }
    }
}
