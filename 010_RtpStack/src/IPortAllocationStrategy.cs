/*
 * Supplies the port number, as an int, for a new stream.
 */
namespace RtpStack
{
    public interface IPortAllocationStrategy
    {
        int GetPort();
    }
}
