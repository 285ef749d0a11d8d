/*
 * A SIP request or response that can serialize itself and report its sender, dialog id and top Via
 * branch.
 */
using System.Net;
using SipStack.Core;

namespace SipStack.PacketModels
{
    public interface ISipPacket
    {
        byte[] Serialize();
        IPEndPoint ReceivedFrom { get; }
        object PacketModel { get; }
        SipPacketType PacketType { get; }
        DialogId GetDialogId();
        string GetTopViasBranch();
    }
}
