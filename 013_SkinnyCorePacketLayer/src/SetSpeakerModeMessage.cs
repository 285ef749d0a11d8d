/*
 * Holds one integer speaker setting in a fixed 8-byte message, built from the value or parsed from
 * received bytes.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class SetSpeakerModeMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Exactly the type word and the one field word are allowed.
            if (Image.Length != 8) { throw new Exception("Invalid SetSpeakerMode message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            Speaker = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(Speaker);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SetSpeakerModeMessage; } }
        public override string Summary { get { return "Set Speaker Mode"; } }
        public int Speaker { get; private set; }

        /// <summary>
        /// BuildPacket runs after the assignment so the image holds the given setting.
        /// </summary>
        public SetSpeakerModeMessage(int speaker) : base(8)
        {
            Speaker = speaker;

            BuildPacket();
        }

        public SetSpeakerModeMessage(byte[] image) : base(image) { }
    }
}
