/*
 * Models the keep-alive acknowledgement, which has no body. ParsePacket consumes nothing,
 * WritePacketFields writes nothing and returns true, and MaxContentSize is 0. Only its packet type
 * and Summary text set it apart from the keep-alive itself.
 */
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_KeepAliveAck: SkinnyPacketBase
    {
        public SkinnyPacket_KeepAliveAck()
        {
        }

        public SkinnyPacket_KeepAliveAck(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.KeepAliveAckMessage; }
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // Returning true with no writes marks the empty body as fully written.
            return true;
        }

        public override int MaxContentSize
        {
            get
            {
                return 0;
            }
        }

        public override string Summary
        {
            get
            {
                return "Keep Alive Acknowledgment Message";
            }
        }
    }
}
