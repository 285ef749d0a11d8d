/*
 * Models the unregister message, which has no body. ParsePacket consumes nothing,
 * WritePacketFields writes nothing and returns true, and MaxContentSize is 0. Only its packet type
 * and Summary text set it apart from the other empty messages.
 */
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_Unregister : SkinnyPacketBase
    {
        public SkinnyPacket_Unregister()
        {
        }

        public SkinnyPacket_Unregister(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.UnregisterMessage; }
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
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
                return "Unregister Message";
            }
        }
    }
}
