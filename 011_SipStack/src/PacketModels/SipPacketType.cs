/*
 * Tells whether a SIP packet is a request or a response.
 */
namespace SipStack.PacketModels
{
    public enum SipPacketType
    {
        Request,
        Response
    }
}
