/*
 * Holds a single line instance in an 8-byte message: the PacketType word plus one integer, built
 * from a value or parsed from received bytes.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class ActivateCallPlaneMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // An exact check: one type word plus one field word, so trailing data is rejected.
            if (Image.Length != 8) { throw new Exception("Invalid ActivateCallPlane message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            LineInstance = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(LineInstance);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.ActivateCallPlaneMessage; } }
        public override string Summary { get { return "Activate Call Plane"; } }
        public int LineInstance { get; private set; }

        /// <summary>
        /// BuildPacket follows the assignment so the buffer holds the given value rather than zero.
        /// </summary>
        public ActivateCallPlaneMessage(int line_instance) : base(8)
        {
            LineInstance = line_instance;

            BuildPacket();
        }

        public ActivateCallPlaneMessage(byte[] image) : base(image) { }
    }
}
