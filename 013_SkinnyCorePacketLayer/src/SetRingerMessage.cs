/*
 * Holds ring type, ring mode, line instance and call identifier, then any further integers kept
 * uninterpreted in UnknownPart. The four named fields come first in both directions and the
 * trailing array comes last, so the array absorbs any extra length.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class SetRingerMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 20 bytes, the type word plus four fields, is the minimum.
            if (Image.Length < 20) { throw new Exception("Invalid SetRinger message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            RingType = p.GetInt();
            RingMode = p.GetInt();
            LineInstance = p.GetInt();
            CallIdentifier = p.GetInt();
            // The last read, since it takes all remaining data.
            UnknownPart = p.GetIntArrayTillEnd();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(RingType);
            array.Add(RingMode);
            array.Add(LineInstance);
            array.Add(CallIdentifier);
            array.Add(UnknownPart);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SetRingerMessage; } }
        public override string Summary { get { return "Set Ringer"; } }
        public int RingType { get; private set; }
        public int RingMode { get; private set; }
        public int LineInstance { get; private set; }
        public int CallIdentifier { get; private set; }
        public int[] UnknownPart { get; private set; }

        /// <summary>
        /// The size is five words plus one per trailing integer, so one extra integer gives (5 + 1)
        /// * 4 = 24 bytes. A null array throws when its Length is read.
        /// </summary>
        public SetRingerMessage(int ring_type, int ring_mode, int line_instance, int call_identifier, int[] unknown_part)
            : base((5 + unknown_part.Length) * 4)
        {
            RingType = ring_type;
            RingMode = ring_mode;
            LineInstance = line_instance;
            CallIdentifier = call_identifier;
            UnknownPart = unknown_part;

            BuildPacket();
        }

        public SetRingerMessage(byte[] image) : base(image) { }
    }
}
