/*
 * Models the register acknowledgement. ParsePacket keeps only the keep-alive interval and steps
 * over the 16 bytes after it, either by moving ReadPos or by reading and dropping an integer.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_RegisterAck : SkinnyPacketBase
    {
        /// <summary>
        /// Width of the date template field that ParsePacket steps over.
        /// </summary>
        const int cStationDateTemplateSize = 6;
        public SkinnyPacket_RegisterAck(int keep_alive_interval)
        {
            this.KeepAliveInterval = keep_alive_interval;
        }

        public SkinnyPacket_RegisterAck(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.RegisterAckMessage; }
        }

        public int KeepAliveInterval
        {
            get;
            private set;
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            if (msg_len < 20)
                throw new Exception("Invalid RegisterAck content length: " + msg_len.ToString());

            this.KeepAliveInterval = ReadInt32(data);
            // Layout: interval 4, date template 6, reserved 2, dropped integer 4, final skip 4; 4
            // + 6 + 2 + 4 + 4 = 20, the minimum checked above.
            data.ReadPos += cStationDateTemplateSize;
            data.ReadPos += 2;  // reserved for future expansion (OEM)
            // The value is read only to advance ReadPos by four bytes.
            ReadInt32(data);
            data.ReadPos += 4;
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            return false;
        }

        public override int MaxContentSize
        {
            get
            {
                return 20;
            }
        }

        public override string Summary
        {
            get
            {
                return "Register Ack Message";
            }
        }
    }
}
