/*
 * Holds three integers, the called-party number, line instance and call identifier, in a fixed
 * 16-byte message. The called-party number is a single integer, not a string, so ParsePacket and
 * BuildPacket treat it like the other two fields.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class DialedNumberMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 16 bytes is the type word plus three 4-byte fields; no other length is accepted.
            if (Image.Length != 16) { throw new Exception("Invalid DialedNumber length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            CalledPartyNumber = p.GetInt();
            LineInstance = p.GetInt();
            CallIdentifier = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(CalledPartyNumber);
            array.Add(LineInstance);
            array.Add(CallIdentifier);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.DialedNumberMessage; } }
        public override string Summary { get { return "Dialed Number"; } }
        public int CalledPartyNumber { get; private set; }
        public int LineInstance { get; private set; }
        public int CallIdentifier { get; private set; }

        /// <summary>
        /// The base call allocates and checks the buffer; BuildPacket then writes the three values
        /// in the same order ParsePacket reads them.
        /// </summary>
        public DialedNumberMessage(int called_party_number, int line_instance, int call_identifier) : base(16)
        {
            CalledPartyNumber = called_party_number;
            LineInstance = line_instance;
            CallIdentifier = call_identifier;

            BuildPacket();
        }

        public DialedNumberMessage(byte[] image) : base(image) { }
    }
}
