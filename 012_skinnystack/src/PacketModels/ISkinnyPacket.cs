/*
 * Contract for packet models: a message type, a text summary, and serialization into a ByteBuffer.
 */
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public interface ISkinnyPacket
    {
        SkinnyPacketType PacketType
        {
            get;
        }
        string Summary
        {
            get;
        }
        bool BuildPacket(ByteBuffer dst);
    }
}
