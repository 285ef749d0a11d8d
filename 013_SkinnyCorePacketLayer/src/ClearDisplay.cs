/*
 * Holds a message whose content past the PacketType word is kept as an uninterpreted array of
 * integers, passed through when built or parsed.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class ClearDisplay : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Only the type word is required, so an image with no payload passes.
            if (Image.Length < 4) { throw new Exception("Invalid ClearDisplay message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            UnknownPart = p.GetIntArrayTillEnd();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(UnknownPart);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.ClearDisplay; } }
        public override string Summary { get { return "Clear Display"; } }
        public int[] UnknownPart { get; private set; }

        /// <summary>
        /// The size is one type word plus one word per element, so 3 integers give (1 + 3) * 4 = 16
        /// bytes. A null array throws when its Length is read, before the base constructor runs.
        /// </summary>
        public ClearDisplay(int[] unknown_part) : base((1 + unknown_part.Length) * 4)
        {
            UnknownPart = unknown_part;

            BuildPacket();
        }

        public ClearDisplay(byte[] image) : base(image) { }
    }
}
