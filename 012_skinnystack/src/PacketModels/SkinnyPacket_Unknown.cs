/*
 * Represents a message type that has no model of its own: its body is neither parsed nor written,
 * and only its type number is kept for the summary.
 */
using System;

using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_Unknown : SkinnyPacketBase
    {
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // Returning false makes every attempt to write this packet's body report failure.
            return false;
        }
        
        public override int MaxContentSize { get { return 0; } }
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.UnknownMessage; } }
        public override string Summary
        {
            get
            {
                // The summary shows the name when the number is defined in SkinnyPacketType, and
                // an empty name otherwise, followed by four hex digits; for example, 154 prints as
                // 0x009A.
                return string.Format("Unimplemented message {0} (0x{1:X4})",
                    Enum.IsDefined(typeof(SkinnyPacketType), InnerPacketType) ? ((SkinnyPacketType)InnerPacketType).ToString() : "", 
                    InnerPacketType);
            }
        }

        public int InnerPacketType { get; private set; }

        public SkinnyPacket_Unknown(int inner_packet_type)
        {
            InnerPacketType = inner_packet_type;
        }

        public SkinnyPacket_Unknown(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }
    }
}
