/*
 * Provides a non-blocking UDP socket as a SIP transport that also acts as a STUN client. The
 * constructor binds the socket to a port within a local range on the interface that routes to the
 * destination, then attaches a StunAgent to the same socket. TransportManager workers call
 * TouchReadBuffer, which reads one datagram, lets the STUN agent claim it, and otherwise parses it
 * as SIP and raises PacketReceived on the UA-core dispatcher. Sends that would block are retried
 * through that dispatcher. InboundEndpoint reports either the STUN-learned reflexive address or
 * the local one.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetworkingUtils;
using NetworkingUtils.Stun;
using SipStack.PacketModels;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace SipStack.Transport
{
    public class UdpTransport : ISipTransport, IStunClient
    {
        private Socket _socket;
        private IDispatcher _uaCoreDispatcher;
        /// <summary>
        /// Holds one receive buffer per managed thread id, so several workers can read without
        /// sharing a buffer. Access is guarded by locking the dictionary itself.
        /// </summary>
        private Dictionary<int, byte[]> _threadBufferMap;
        private EventHandler _disposed;
        private StunAgent _stunAgent;

        

        private void _sendHandled(byte[] buf, IPEndPoint dst)
        {
            try
            {
                _socket.SendTo(buf, dst);
            }
            catch (SocketException e)
            {
                // A full send buffer on the non-blocking socket is not treated as an error: the
                // same send is queued on the dispatcher and retried, possibly repeatedly. Any
                // other socket error propagates to the caller.
                if (e.SocketErrorCode == SocketError.WouldBlock)
                {
                    _uaCoreDispatcher.BeginInvoke(() => _sendHandled(buf, dst));
                }
                else
                    throw e;
            }
        }

        private void _bindToFirstFreeLocalPortInRange(ushort local_port_range_low_bound, ushort local_port_range_high_bound, IPAddress local_ip)
        {
            //  If range is zero (both bounds are equal) - just bind socket to that port (0 means any available port)
            if (local_port_range_high_bound == local_port_range_low_bound)   
            {
                IPEndPoint local_ep = new IPEndPoint(local_ip, local_port_range_low_bound);
                _socket.Bind(local_ep);
                return;
            }
        
            //  Get all ports, witch are busy in [local_port_range_low_bound, local_port_range_high_bound] range
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] endPoints = properties.GetActiveUdpListeners();

            // Ports already held by UDP listeners are skipped up front; for example, range
            // 5060-5062 with 5060 in use leaves 5061 and 5062 to try in that order.
            IEnumerable<int> busyPorts = endPoints.Select(p => p.Port).Where(port => port >= local_port_range_low_bound && port <= local_port_range_high_bound).Distinct();

            //  Try to bind to the first free port
            var freePorts = Enumerable.Range(local_port_range_low_bound, local_port_range_high_bound - local_port_range_low_bound + 1).Except(busyPorts).ToList();
            bool binded = false; 
            foreach (var port in freePorts)
            {
                IPEndPoint local_ep = new IPEndPoint(local_ip, port);
                try
                {
                    // A bind that still fails, such as on a port taken since the listener scan, is
                    // swallowed and the next free port is tried.
                    _socket.Bind(local_ep);
                    binded = true;
                    break;
                }
                catch
                {
                }
            }
            if (!binded)
                throw new Exception(string.Format("There is no any free soket in range [{0}, {1}]", local_port_range_low_bound, local_port_range_high_bound));

        }

        event EventHandler IStunClient.Disposed
        {
            add
            {
                _disposed += value;
            }
            remove
            {
                _disposed -= value;
            }
        }

        void IStunClient.InvokeStun()
        {
            _stunAgent.HandlePulse();
        }
        
        void IStunClient.HandleStunEnabled(IPEndPoint stun_endpoint)
        {
            _stunAgent.Start(stun_endpoint);
        }
        
        void IStunClient.HandleStunDisabled()
        {
            _stunAgent.Stop();
        }

        public SipTransportType EndpointType { get { return SipTransportType.UDP; } }

        public void BeginSendPacket(ISipPacket packet, IPEndPoint dst)
        {
            var buf = packet.Serialize();
            _sendHandled(buf, dst);
        }

        public void TouchReadBuffer()
        {
            // Nothing is read unless the socket has bytes queued, so a worker call with no pending
            // data returns at once.
            if (_socket.Available > 0)
            {
                int thread_id = Thread.CurrentThread.ManagedThreadId;
                byte[] buffer = null;
                lock (_threadBufferMap)
                {
                    if (!_threadBufferMap.TryGetValue(thread_id, out buffer))
                    {
                        buffer = new byte[65535];
                        _threadBufferMap.Add(thread_id, buffer);
                    }
                }
                // 65535 bytes covers the largest UDP payload. Only the received count is copied
                // out, so the clearing does not change what is parsed.
                Array.Clear(buffer, 0, buffer.Length);
                EndPoint remote_ep = new IPEndPoint(IPAddress.Any, 0);
                int bytes_received;
                try
                {
                    bytes_received = _socket.ReceiveFrom(buffer, ref remote_ep);
                }
                catch (SocketException e)
                {
                    // Another worker may have taken the datagram, or the peer reported an unreachable port.
                    if (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.ConnectionReset)
                        return;
                    throw;
                }

                var actual_buffer = new byte[bytes_received];
                Array.Copy(buffer, actual_buffer, bytes_received);

                // The STUN agent sees every datagram first; when it returns true, the datagram is
                // not parsed as SIP.
                if (!_stunAgent.ProcessPacketAsRequired(actual_buffer, remote_ep as IPEndPoint))
                {
                    // Create returns null on parse failure; such a datagram is dropped here.
                    var packet = SipPacketFactory.Create(actual_buffer, (IPEndPoint)remote_ep);

                    if (packet != null)
                    _uaCoreDispatcher.BeginInvoke(() =>
                    {
                        // Raised on the UA-core dispatcher rather than the worker thread, so
                        // subscribers run in that dispatcher's context.
                        PacketReceived.Raise(this, new RefEventArgs<ISipPacket>(packet));
                    }
                    );
                }
            }
        }

        public Socket GetSocket()
        {
            return _socket;
        }

        public IPEndPoint InboundEndpoint
        {
            get
            {
                IPEndPoint result = null;
                // While the STUN agent is PendingToSet, neither case matches and the property
                // returns null.
                switch(_stunAgent.CurrentState)
                {
                    case StunAgentStateTag.Set:
                        result = _stunAgent.ReflexiveIpEndpoint;
                        break;
                    case StunAgentStateTag.NotSet:
                        result = LocalEndpoint;
                        break;
                }
                return result;
            }
        }

        public IPEndPoint LocalEndpoint { get { return (IPEndPoint)_socket.LocalEndPoint; } }

        public event EventHandler InboundEndpointSet;

        public event EventHandler<RefEventArgs<ISipPacket>> PacketReceived;

        public bool IsReliable {get { return false; }}

        /// <summary>
        /// Fixed timer values in milliseconds for an unreliable transport.
        /// </summary>
        public int T1_ms {get { return 500; } }

        public int T2_ms {get { return 4000; } }

        public int T4_ms {get { return 5000; } }

        public int DefaultPort {get { return 5060; } }

        public void Shutdown()
        {
            _socket.Close();
            // The socket closes on the calling thread, while stopping the STUN agent is queued
            // onto the dispatcher.
            _uaCoreDispatcher.BeginInvoke(() => _stunAgent.Stop());
        }

        public Exception GetLastException()
        {
            // Always null, so the manager retires a UDP transport only when Select reports its
            // socket in the error list.
            return null;
        }
        
        public UdpTransport(IPAddress dst, IDispatcher ua_core_dispatcher, ushort local_port_range_low_bound = 0, ushort local_port_range_high_bound = 0)
        {
            _uaCoreDispatcher = ua_core_dispatcher;
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Blocking = false;
            _socket.UseOnlyOverlappedIO = true;
            // Mono sets SO_REUSEADDR on every socket; without this a later UDP bind (an RTP socket
            // picking a random port) could take over this port and receive our signalling.
            _socket.ExclusiveAddressUse = true;
            
            // The local address is that of the interface the routing table would use to reach dst.
            var local_ip = IpRoutingTable.GetDefaultNICByDestinationIpAddress(dst);

            _threadBufferMap = new Dictionary<int,byte[]>();

            _bindToFirstFreeLocalPortInRange(local_port_range_low_bound, local_port_range_high_bound, local_ip);


            // Created after binding, so the agent receives the already bound socket.
            _stunAgent = new StunAgent(_socket, ua_core_dispatcher);
            _stunAgent.StateChanged += 
                (s, e) => 
                {
                    // Listeners are notified when the STUN agent reaches Set or NotSet, the two
                    // states in which InboundEndpoint returns an address; PendingToSet raises
                    // nothing.
                    switch (e.NewState)
                    {
                        case StunAgentStateTag.NotSet:
                            InboundEndpointSet.Raise(this);
                            break;
                        case StunAgentStateTag.PendingToSet:
                            break;
                        case StunAgentStateTag.Set:
                            InboundEndpointSet.Raise(this);
                            break;

                    }
                };

        }
    }
}
