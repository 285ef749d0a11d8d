/*
 * Holds six integer parameters for opening a receive channel, followed by any number of further
 * integers kept uninterpreted in UnknownPart. The six fixed fields come first in both ParsePacket
 * and BuildPacket. Whatever follows them in a received image goes into UnknownPart and is written
 * back when building, so the trailing data is carried from parse to build.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class OpenReceiveChannel : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 28 bytes is the type word plus the six fixed fields (4 + 6 * 4). Anything shorter
            // throws; anything longer supplies UnknownPart.
            if (Image.Length < 28) { throw new Exception("Invalid OpenReceiveChannel message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            ConferenceID = p.GetInt();
            PathThruPartyID = p.GetInt();
            MS_Packet = p.GetInt();
            PayloadCapability = p.GetInt();
            EchoChannelType = p.GetInt();
            G723Bitrate = p.GetInt();
            // This must stay the last read, since it takes everything after the fixed fields.
            UnknownPart = p.GetIntArrayTillEnd();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(ConferenceID);
            array.Add(PathThruPartyID);
            array.Add(MS_Packet);
            array.Add(PayloadCapability);
            array.Add(EchoChannelType);
            array.Add(G723Bitrate);
            // Written last to mirror ParsePacket.
            array.Add(UnknownPart);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.OpenReceiveChannel; } }
        public override string Summary { get { return "Open Receive Channel"; } }
        public int ConferenceID { get; private set; }
        public int PathThruPartyID { get; private set; }
        public int MS_Packet { get; private set; }
        public int PayloadCapability { get; private set; }
        public int EchoChannelType { get; private set; }
        public int G723Bitrate { get; private set; }
        public int[] UnknownPart { get; private set; }

        /// <summary>
        /// The size is seven words (the type word plus six fields) plus one per trailing integer,
        /// so two extra integers give (7 + 2) * 4 = 36 bytes. A null array throws when its Length
        /// is read.
        /// </summary>
        public OpenReceiveChannel(int conference_id, int path_thru_party_id, int ms_packet, int payload_capability,
            int echo_channel_type, int g723_bitrate, int[] unknown_part) : base((7 + unknown_part.Length) * 4)
        {
            ConferenceID = conference_id;
            PathThruPartyID = path_thru_party_id;
            MS_Packet = ms_packet;
            PayloadCapability = payload_capability;
            EchoChannelType = echo_channel_type;
            G723Bitrate = g723_bitrate;
            UnknownPart = unknown_part;

            BuildPacket();
        }

        public OpenReceiveChannel(byte[] image) : base(image) { }
    }
}
