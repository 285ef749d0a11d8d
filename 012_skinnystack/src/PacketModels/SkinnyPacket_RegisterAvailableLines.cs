/*
 * Models the register available lines message, whose body is one 32-bit line count. The sending
 * constructor and ParsePacket both reject a count of zero or below, so LineCount is positive
 * however the object is built. WritePacketFields writes it back as the same 4 bytes.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_RegisterAvailableLines: SkinnyPacketBase
    {
        public SkinnyPacket_RegisterAvailableLines(int line_count)
        {
            // A count of 0 or below throws, for example 0 lines or -1.
            if(line_count <= 0)
                throw new Exception("Invalid line count");

            this.LineCount = line_count;
        }

        public SkinnyPacket_RegisterAvailableLines(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.RegisterAvailableLinesMessage; }
        }

        public int LineCount
        {
            get;
            private set;
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            // 4 bytes are required for the single 4-byte read.
            if(msg_len < 4)
                throw new Exception("Invalid RegisterAvailableLines content length: " + msg_len.ToString());

            int line_count = ReadInt32(data);
            // Same rule as the constructor, but here a count of 0 throws only after its 4 bytes
            // have been read.
            if(line_count <= 0)
                throw new Exception("Invalid line count in RegisterAvailableLines: " + line_count.ToString());
            this.LineCount = line_count;
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            return Write(dst, this.LineCount);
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
                return "RegisterAvailableLines Message";
            }
        }
    }
}
