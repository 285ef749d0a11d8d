/*
 * Models the line status request, whose body is a single 32-bit line number, read and written as
 * one field. Summary includes that number, so a log line shows which line was asked for.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_LineStatRequest : SkinnyPacketBase
    {
        public SkinnyPacket_LineStatRequest(int line_number)
        {
            this.LineNumber = line_number;
        }

        public SkinnyPacket_LineStatRequest(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.LineStatReqMessage; }
        }

        public int LineNumber
        {
            get;
            private set;
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            // Requires the 4-byte line number that is read.
            if (msg_len < 4)
                throw new Exception("Invalid LineStatReq content length: " + msg_len.ToString());

            this.LineNumber = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The body is just the four bytes of the line number, which matches MaxContentSize of
            // 4.
            return Write(dst, this.LineNumber);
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
                // For LineNumber 3 this yields "LineStatRequest Message for LineNumber=3".
                return "LineStatRequest Message for LineNumber=" + this.LineNumber;
            }
        }
    }
}
