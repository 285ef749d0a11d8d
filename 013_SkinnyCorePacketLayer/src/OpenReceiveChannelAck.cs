/*
 * Answers a receive-channel request with a status, an IP address, a port and a party id, followed
 * by uninterpreted trailing integers. The address is handled as a System.Net.IPAddress and counts
 * as one word in the size formula. The field order is the same in ParsePacket and BuildPacket.
 */
using System;
using System.Net;

namespace SkinnyCore.PacketLayer
{
    public class OpenReceiveChannelAck : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 20 bytes is the minimum: the type word and four fixed fields. Longer images supply
            // UnknownPart.
            if (Image.Length < 20) { throw new Exception("Invalid OpenReceiveChannelAck message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            OpenReceiveChannelStatus = p.GetInt();
            IPAddress = p.GetIPAddress();
            PortNumber = p.GetInt();
            PathThruPartyID = p.GetInt();
            // Takes everything after PathThruPartyID, so it must remain the final read.
            UnknownPart = p.GetIntArrayTillEnd();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(OpenReceiveChannelStatus);
            array.Add(IPAddress);
            array.Add(PortNumber);
            array.Add(PathThruPartyID);
            array.Add(UnknownPart);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.OpenReceiveChannelAck; } }
        public override string Summary { get { return "Open Receive Channel Acknowledgement"; } }
        public int OpenReceiveChannelStatus { get; private set; }
        public IPAddress IPAddress { get; private set; }
        public int PortNumber { get; private set; }
        public int PathThruPartyID { get; private set; }
        public int[] UnknownPart { get; private set; }

        /// <summary>
        /// The first parameter is stored as OpenReceiveChannelStatus. The size is five words plus
        /// one per trailing integer, so an empty array gives exactly the 20-byte minimum.
        /// </summary>
        public OpenReceiveChannelAck(int conference_id, IPAddress ip_address, int port_number, int path_thru_party_id, int[] unknown_part)
            : base((5 + unknown_part.Length) * 4)
        {
            OpenReceiveChannelStatus = conference_id;
            IPAddress = ip_address;
            PortNumber = port_number;
            PathThruPartyID = path_thru_party_id;
            UnknownPart = unknown_part;

            BuildPacket();
        }

        public OpenReceiveChannelAck(byte[] image) : base(image) { }
    }
}
