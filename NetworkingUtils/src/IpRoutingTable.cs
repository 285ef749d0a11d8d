using System.Net;
using System.Net.Sockets;

namespace NetworkingUtils
{
    /// <summary>
    /// Picks the local interface address the operating system routes a destination through.
    /// </summary>
    public static class IpRoutingTable
    {
        /// <summary>
        /// Connecting a UDP socket sends nothing; it only makes the system choose the route, whose
        /// local address is then read back (127.0.0.1 for a loopback destination).
        /// </summary>
        public static IPAddress GetDefaultNICByDestinationIpAddress(IPAddress dst)
        {
            using (var socket = new Socket(dst.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(new IPEndPoint(dst, 9));
                return ((IPEndPoint)socket.LocalEndPoint).Address;
            }
        }
    }
}
