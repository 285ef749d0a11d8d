/*
 * Represents a stop-tone message: a leading word, the line instance and call identifier, then any
 * further words kept as UnknownPart. The field constructor sizes the image and calls BuildPacket,
 * and ParsePacket reads the fields back in the same order. SkinnyPacketFactory has no case for
 * this id, so received stop-tone frames become UnknownMessage.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class StopToneMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 12 bytes is the leading word plus the two fixed fields.
            if (Image.Length < 12)
                throw new Exception("Invalid StopTone message length: " + Image.Length);
        }

        protected override void ParsePacket()
        {
            PacketParser parser = new PacketParser(Image);
            LineInstance = parser.GetInt();
            CallIdentifier = parser.GetInt();
            // This is null, not empty, when the image has no whole word after the first 12 bytes.
            UnknownPart = parser.GetIntArrayTillEnd();
        }

        protected override void BuildPacket()
        {
            PacketParser parser = new PacketParser(Image);
            parser.Add(LineInstance);
            parser.Add(CallIdentifier);
            parser.Add(UnknownPart);
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.StopToneMessage; }
        }

        public override string Summary
        {
            get
            {
                return "Stop Tone";
            }
        }

        public int LineInstance
        {
            get;
            private set;
        }

        public int CallIdentifier
        {
            get;
            private set;
        }

        public int[] UnknownPart
        {
            get;
            private set;
        }

        /// <summary>
        /// The size is (3 + n) * 4 bytes for n trailing words, so two trailing words give 20;
        /// unknown_part must not be null.
        /// </summary>
        public StopToneMessage(int line_instance,
                               int call_identifier,
                               int[] unknown_part)
            : base((3 + unknown_part.Length) * 4)
        {
            LineInstance = line_instance;
            CallIdentifier = call_identifier;
            UnknownPart = unknown_part;

            BuildPacket();
        }

        public StopToneMessage(byte[] image)
            : base(image)
        {
        }
    }
}
