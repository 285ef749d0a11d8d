/*
 * Direction of a media stream: receive, send, both or neither.
 */
namespace SipStack.Core.TransactionOperations.Fixtures_InviteRelated
{
    public enum MediaStreamMode
    {
        recvonly,
        sendrecv,
        sendonly,
        inactive
    }
}
