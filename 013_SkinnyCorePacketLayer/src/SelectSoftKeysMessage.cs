/*
 * Represents a soft-key selection message: a leading word followed by four 32-bit fields for line
 * instance, call identifier, soft-key set description and soft-key map. BuildPacket and
 * ParsePacket walk these fields in the same order through PacketParser, and the field constructor
 * fixes the image at 20 bytes before building.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class SelectSoftKeysMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 20 bytes is the leading word plus the four fields; longer images pass this check,
            // and ParsePacket ignores their extra bytes.
            if (Image.Length < 20)
                throw new Exception("Invalid SelectSoftKeys message length: " + Image.Length);
        }

        protected override void ParsePacket()
        {
            PacketParser parser = new PacketParser(Image);
            LineInstance = parser.GetInt();
            CallIdentifier = parser.GetInt();
            SoftKeySetDescription = parser.GetInt();
            SoftKeyMap = parser.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser parser = new PacketParser(Image);
            parser.Add(LineInstance);
            parser.Add(CallIdentifier);
            parser.Add(SoftKeySetDescription);
            parser.Add(SoftKeyMap);
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.SelectSoftKeysMessage; }
        }

        public override string Summary
        {
            get
            {
                return "Soft Keys Selector";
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

        public int SoftKeySetDescription
        {
            get;
            private set;
        }

        public int SoftKeyMap
        {
            get;
            private set;
        }

        /// <summary>
        /// 5 * 4 = 20 bytes holds one leading word and the four fields, and BuildPacket fills all
        /// of it.
        /// </summary>
        public SelectSoftKeysMessage(int line_instance,
                                     int call_identifier,
                                     int soft_key_set_description,
                                     int soft_key_map)
            : base(5 * 4)
        {
            LineInstance = line_instance;
            CallIdentifier = call_identifier;
            SoftKeySetDescription = soft_key_set_description;
            SoftKeyMap = soft_key_map;

            BuildPacket();
        }

        public SelectSoftKeysMessage(byte[] image)
            : base (image)
        {
        }
    }
}
