/*
 * Holds two integers, the accessory and its state, in a fixed 12-byte message. One constructor
 * builds the image from values. The other takes received bytes, and the base class checks their
 * length and parses them. ParsePacket and BuildPacket visit the fields in the same order, so a
 * built image parses back to the same values.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class AccessoryStatusMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 12 bytes is the first word, which holds the PacketType value written by the base
            // constructor, plus one 4-byte word per field; any other length throws.
            if (Image.Length != 12) { throw new Exception("Invalid AccessoryStatus length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            PhoneAccessories = p.GetInt();
            PhoneAccessoryState = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(PhoneAccessories);
            array.Add(PhoneAccessoryState);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.AccessoryStatusMessage; } }
        public override string Summary { get { return "Accessory Status"; } }
        public int PhoneAccessories { get; private set; }
        public int PhoneAccessoryState { get; private set; }

        /// <summary>
        /// The base call allocates and checks the buffer before the fields are set, so BuildPacket
        /// must run last or zeroed fields would be written.
        /// </summary>
        public AccessoryStatusMessage(int line_instance, int call_identifier) : base(12)
        {
            PhoneAccessories = line_instance;
            PhoneAccessoryState = call_identifier;

            BuildPacket();
        }

        public AccessoryStatusMessage(byte[] image) : base(image) { }
    }
}
