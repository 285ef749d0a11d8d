/*
 * Models the capabilities request, which has no body. Parsing reads nothing, writing adds nothing
 * and reports success, and MaxContentSize is 0. Only PacketType and Summary set it apart from the
 * other empty messages.
 */
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_CapabilitiesRequest : SkinnyPacketBase
    {
        public SkinnyPacket_CapabilitiesRequest()
        {
        }

        public SkinnyPacket_CapabilitiesRequest(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.CapabilitiesRequest; }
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
                return "CapabilitiesRequest Message";
            }
        }
    }
}
