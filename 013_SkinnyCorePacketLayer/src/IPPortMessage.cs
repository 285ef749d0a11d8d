/*
 * Holds a single integer port value in a fixed 8-byte message, built from the value or parsed from
 * received bytes.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class IPPortMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 8 bytes is the type word plus the one port word.
            if (Image.Length != 8) { throw new Exception("Invalid IPPort message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            StationIpPort = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(StationIpPort);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.IPPortMessage; } }
        public override string Summary { get { return "IP Port"; } }
        public int StationIpPort { get; private set; }

        /// <summary>
        /// The port is stored as an int; BuildPacket writes it after the assignment so the image
        /// does not keep a zero.
        /// </summary>
        public IPPortMessage(int station_ip_port) : base(8)
        {
            StationIpPort = station_ip_port;

            BuildPacket();
        }

        public IPPortMessage(byte[] image) : base(image) { }
    }
}
