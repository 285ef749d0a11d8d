using System;
using System.Net;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    /// <summary>
    /// Carries the media port the endpoint listens on, held in a 32-bit field.
    /// </summary>
    public class SkinnyPacket_IPPort : SkinnyPacketBase
    {
        public SkinnyPacket_IPPort(short rtp_media_port)
        {
            this.RtpMediaPort = rtp_media_port;
        }

        public SkinnyPacket_IPPort(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.IPPortMessage; }
        }

        public short RtpMediaPort
        {
            get;
            private set;
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            // Needs the 4 bytes that are read.
            if (msg_len < 4)
                throw new Exception("Invalid IpPort content length: " + msg_len.ToString());

            // The port is in network order in the low 16 bits of the field, as it is written.
            this.RtpMediaPort = IPAddress.NetworkToHostOrder((short)ReadInt32(data));
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // HostToNetworkOrder(short) swaps the 16-bit value. It is then widened to int without
            // sign extension before it is written.
            return Write(dst, (int)(ushort)IPAddress.HostToNetworkOrder(this.RtpMediaPort));
        }

        public override int MaxContentSize
        {
            get
            {
                return 4;
            }
        }

        public override string Summary
        {
            get
            {
                return "IPPort Message";
            }
        }
    }
}
