/*
 * Holds a line instance and a call identifier in a fixed 12-byte message, built from the two
 * values or parsed from received bytes. Reading and writing use the same order, with the line
 * instance first.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class ClearPromptStatusMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 12 bytes is the type word plus two 4-byte fields; any other length throws.
            if (Image.Length != 12) { throw new Exception("Invalid ClearPromptStatus length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            LineInstance = p.GetInt();
            CallIdentifier = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(LineInstance);
            array.Add(CallIdentifier);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.ClearPromptStatusMessage; } }
        public override string Summary { get { return "Clear Prompt Status"; } }
        public int LineInstance { get; private set; }
        public int CallIdentifier { get; private set; }

        /// <summary>
        /// The fields are set after the base constructor has allocated and checked the buffer, then
        /// BuildPacket writes them.
        /// </summary>
        public ClearPromptStatusMessage(int line_instance, int call_identifier) : base(12)
        {
            LineInstance = line_instance;
            CallIdentifier = call_identifier;

            BuildPacket();
        }

        public ClearPromptStatusMessage(byte[] image) : base(image) { }
    }
}
