using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;

using Logging;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;
using NetworkingUtils;
using NetworkingUtils.Stun;

using SipStack.PacketModels;

namespace SipStack.Transport
{
    public class TcpTransport: ISipTransport, IStunClient
    {
        /// <summary>
        /// A fixed 65535-byte receive buffer; Pos is the count of buffered bytes not yet consumed,
        /// and a single message larger than this can never be reassembled.
        /// </summary>
        private class Buffer
        {
            public int Pos { get; set; }
            public byte[] Data { get; private set; }
            public Int32 Size { get; private set; }
            public Buffer ()
            {
                Size = 65535;
                Data = new byte[Size];
                Pos = 0;
            }

        } // end of class Buffer

        private Socket _socket;
        private IDispatcher _uaCoreDispatcher;
        private Dictionary<int, Buffer> _threadBufferMap;
        private EventHandler _disposed;
        private StunAgent _stunAgent;
        event EventHandler IStunClient.Disposed 
        {
            add{ _disposed += value; }
            remove{ _disposed -= value; }
        }

        void IStunClient.InvokeStun () 
        {
            _stunAgent.HandlePulse();
        } 

        void IStunClient.HandleStunEnabled (IPEndPoint stun_endpoint) 
        {
            _stunAgent.Start(stun_endpoint);
        }

        void IStunClient.HandleStunDisabled () 
        {
            _stunAgent.Stop();
        }

        /// <summary>
        /// Gives each calling thread its own reassembly buffer keyed by managed thread id, so bytes
        /// read on one thread are never joined with bytes read on another; the map lock guards only
        /// lookup and insert.
        /// </summary>
        private Buffer _getThreadBuffer ()
        {
            lock (_threadBufferMap )
            {
                int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
                Buffer buf = null;
                if (!_threadBufferMap .TryGetValue(tid, out buf))
                {
                    buf = new Buffer();
                    _threadBufferMap.Add(tid, buf);
                }
                return buf;
            }
        }

        private void _handleConnect(IAsyncResult ar)
        {
            // Once Shutdown has set the flag the callback ends here, so a closed socket is not
            // touched and no ready callback is raised.
            if (_terminated) return;
            TcpTransport transport = (TcpTransport)ar.AsyncState;
            try
            {
                _socket .EndConnect(ar);
                // The ready callback always runs on the call-control dispatcher, reporting success
                // or the exception text.
                _uaCoreDispatcher.BeginInvoke( () => transport._transport_ready(transport, ar.IsCompleted, ""));
            } 
            catch (Exception e)
            {
                _uaCoreDispatcher.BeginInvoke( () => transport._transport_ready(transport, false, e.Message));
            }
        } 

        private void _handleAccept(IAsyncResult ar)
        {
            if (_terminated) return;

            TcpTransport transport = (TcpTransport)ar.AsyncState;
            try
            {
                var new_conn = _socket.EndAccept(ar);       
                // Each accepted connection gets its own transport with its own buffers; it has no
                // ready callback and no accept loop.
                var new_conn_wrapper = new TcpTransport(new_conn, _uaCoreDispatcher);
                if (TcpSocketAccepted != null) TcpSocketAccepted(this, new RefEventArgs<TcpTransport>(new_conn_wrapper));
            } 
            catch (Exception e)
            {
                LogServices.Log.EnqueueErrorMessage("TcpTransport._handleAccept: " + e.Message);
            }
            finally
            {
                // Begin to accept new incoming connection.
                _socket.BeginAccept(new AsyncCallback(_handleAccept), ar.AsyncState);
            }
        }

        private void _bindToFirstFreeLocalPortInRange(ushort local_port_range_low_bound,
            ushort local_port_range_high_bound, IPAddress local_ip)
        {
            // If defined lower port == upper port, use this port.
            if (local_port_range_high_bound == local_port_range_low_bound)
            {
                // With equal bounds, including both 0, the single port is bound with no free-port
                // check, and Bind failures propagate.
                var local_port_ep = new IPEndPoint(local_ip, local_port_range_low_bound);
                // (it is the responsibility of the SIP end point to ensure thread-safe work with ports)
                _socket.Bind(local_port_ep);
            }
            else
            {
                // Get only used TCP pors (no need to listen)
                var ipGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                IPEndPoint[] tcpEndPoints = ipGlobalProperties.GetActiveTcpListeners();
                // Get only used ports
                IEnumerable<int> tcpUsedPorts = tcpEndPoints.Select(p => p.Port);
                // Get only ports of given range
                Func<int, bool> isInPortRange = (port) => port >= local_port_range_low_bound && port <= local_port_range_high_bound;
                // Only active listeners are excluded; a port held by a connected socket is still
                // tried and, if Bind fails, skipped by the loop below.
                tcpUsedPorts = tcpUsedPorts.Where(isInPortRange).Distinct();
                // Take all range
                // Compute differense of sets
                List<int> freePorts = Enumerable.Range(local_port_range_low_bound, (local_port_range_high_bound - local_port_range_low_bound + 1)).Except(tcpUsedPorts).ToList();
                // Go trought our range, while we do not find out straightly free port.
                bool bind_ok = false;
                // Ports are tried in ascending order; a port that turns busy between the check and
                // Bind throws and the next one is tried.
                foreach (int freePort in freePorts) 
                {
                    IPEndPoint new_local_port_ep = new IPEndPoint(local_ip, freePort);
                    try
                    {                       
                        // It is not 100 % thread safe. Must be handled by end service protocol (exception must be catched)
                        _socket.Bind(new_local_port_ep);
                        bind_ok = true;
                        break; // We are gut
                    }
                    // If socket is locked, othe socket (or whatewer) is uding it
                    catch {}
                } // end of foreach (int port in freePorts) 

                // Thrown when every port in the range is taken, including when the range has no
                // ports.
                if (!bind_ok) throw new Exception(string.Format("There is no any free soket in range [{0}, {1}]", local_port_range_low_bound, local_port_range_high_bound));
            }
        }

        // TEST processing
        public SipTransportType EndpointType { get { return SipTransportType.TCP; } }
        public void BeginSendPacket(ISipPacket packet, IPEndPoint dst) 
        {
            if (_terminated) return;
            try
            {
                byte[] data = packet.Serialize();
                int sent = 0;
                while (sent < data.Length)
                {
                    try
                    {
                        sent += _socket.SendTo(data, sent, data.Length - sent, SocketFlags.None, dst);
                    }
                    catch (SocketException se)
                    {
                        if (se.SocketErrorCode != SocketError.WouldBlock) throw;
                        _socket.Poll(-1, SelectMode.SelectWrite);
                    }
                }
            }
            catch(SocketException e)
            {
                _lastException = e;
            }
        }

        SocketException _lastException;
        public void TouchReadBuffer() 
        {
            if (_terminated) return;
            if (_socket.Available > 0) 
            {
                Buffer threadBuffer = _getThreadBuffer();

                // Zeroes only the unused part after Pos, so a partial message carried over from
                // the last read is kept.
                Array.Clear (threadBuffer.Data, threadBuffer.Pos, threadBuffer.Data.Length - threadBuffer.Pos);
                EndPoint peer = new IPEndPoint(IPAddress.Any, 0);
                Int32 len = 0; 
                try
                {
                    // The read fills from Pos, appending to earlier bytes; the window shrinks as
                    // the buffer fills, and len stays 0 on a socket error so nothing is parsed.
                    len = _socket.ReceiveFrom(threadBuffer.Data, threadBuffer .Pos , threadBuffer. Size  - threadBuffer.Pos, SocketFlags.None, ref peer);
                }
                catch(SocketException e)
                {
                    _lastException = e;
                }

                    try 
                    { 
                        if (len > 0)
                        {
                            // Append new bytes to the buffer.
                            threadBuffer .Pos += len;

                            // Try to process a SIP packet.
                            Int32 skipped = 0;
                            // ProcessReceive only returns a message once the headers, the blank
                            // line and Content-Length body bytes are all buffered; a partial
                            // message returns null and stays in the buffer until the next read
                            // appends to it.
                            Byte[] packetData = TcpTransportHelper.ProcessReceive(threadBuffer.Data, 0, threadBuffer.Pos, out skipped);

                            while (packetData != null)
                            {
                                ISipPacket packet = SipPacketFactory.Create(packetData, (IPEndPoint)peer);                                            
                                // The packet is raised on the call-control dispatcher, not on the
                                // reading thread.
                                _uaCoreDispatcher.BeginInvoke( () => PacketReceived.Raise(this, new RefEventArgs<ISipPacket>(packet)) );
                                // Remove processed packet from stream.
                                threadBuffer.Pos -= (packetData.Length + skipped);
                                if (threadBuffer.Pos == 0) break;
                                // The tail is moved to the front because ProcessReceive is always
                                // called from offset 0.
                                Array.Copy(threadBuffer.Data, packetData.Length + skipped, threadBuffer.Data, 0, threadBuffer.Pos );

                                packetData = TcpTransportHelper.ProcessReceive(threadBuffer.Data, 0, threadBuffer.Pos, out skipped);
                            } 

                            // A message that does not fit into the buffer cannot be reassembled; drop the buffered bytes.
                            if (threadBuffer.Pos >= threadBuffer.Size)
                            {
                                LogServices.Log.EnqueueErrorMessage("TcpTransport TouchReadBuffer: message exceeds receive buffer size, buffered data discarded.");
                                threadBuffer.Pos = 0;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        LogServices.Log.EnqueueErrorMessage("Exception in TcpTransport TouchReadBuffer. " + e.Message);
                    }
                } // end of if (_socket.Available > 0) 
        }

        public Socket GetSocket() 
        {
            return _socket;
        }

        public Exception GetLastException()
        {
            return _lastException;
        }
        // TEST processing

        public IPEndPoint InboundEndpoint 
        { 
            get { return LocalEndpoint; }
        }

        public IPEndPoint LocalEndpoint 
        {
            get { return (IPEndPoint)_socket.LocalEndPoint; }
        }

        public event EventHandler InboundEndpointSet;
        public event EventHandler<RefEventArgs<ISipPacket>> PacketReceived;
        public event EventHandler<RefEventArgs<TcpTransport>> TcpSocketAccepted;

        public bool IsReliable { get { return true; } }
        /// <summary>
        /// T1 500 ms and T2 4000 ms; T4 0 as the transport is reliable.
        /// </summary>
        public int T1_ms { get { return 500; } }
        public int T2_ms { get { return 4000; } }
        public int T4_ms { get { return 0; } }

        public int DefaultPort { get { return 5060; } }

        public void Shutdown()
        {
            // Set before closing so pending accept and connect callbacks and later reads and sends
            // return early.
            _terminated = true;

            _socket.Close();

            // Release buffers.
            _threadBufferMap.Clear();
        }

        private bool _terminated;

        private Action<TcpTransport, bool, string> _transport_ready;

        /// <summary>
        /// Creates a new TcpTransport instance - used for the server.
        /// </summary>
        /// <param name="new_conn">The socket for the new channel.</param>
        /// <param name="ua_core_dispatcher">Dispatcher to use for message processing.</param>
        private TcpTransport(Socket new_conn, IDispatcher ua_core_dispatcher)
        {
            _socket = new_conn;
            _uaCoreDispatcher = ua_core_dispatcher;

            _threadBufferMap = new Dictionary<int, Buffer> ();
           }

        /// <summary>
        /// Creates a transport able to listen a TCP socket.
        /// </summary>
        /// <param name="dst">Destination local point to connect to</param> (IP addess must be contained in any interface or [IPAddress.None] constant. In latter case no binding provided)
        /// <param name="local_port_range_low_bound">Lower local port bound. (0 means no local port configured, and next parameter has no effect)</param>
        /// <param name="local_port_range_high_bound">Hight local port bound. (can be equal to lower bound)</param>
        public TcpTransport(IPEndPoint dst, IDispatcher ua_core_dispatcher, Action<TcpTransport, bool, string> transport_ready, UInt16 local_port_range_low_bound = 0, UInt16 local_port_range_high_bound = 0)
        {
            _transport_ready = transport_ready;
            _uaCoreDispatcher = ua_core_dispatcher;
            _socket = null;
            _threadBufferMap = new Dictionary<int, Buffer> ();

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _socket.Blocking = false;
            _socket.ReceiveTimeout = 100; //ms
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
            _socket.LingerState = new LingerOption (false, 0);

            // IPAddress.None means listen-only mode; any other address starts an outbound connect.
            if (dst.Address == IPAddress.None)
            {
                // No endpoint defined, so do not connect to any endpoint, only listen.
                _bindToFirstFreeLocalPortInRange (local_port_range_low_bound, 
                    local_port_range_high_bound, IPAddress.Any);

                // Up to 10 pending connections are queued before accept.
                _socket.Listen(10);
                _socket.BeginAccept(new AsyncCallback(_handleAccept), this);
            }
            else
            {
                // Destination is not equal to [IPAddress.None], so connect to it
                // Determine the network interface on this device by IP address
                IPAddress local_ip = IpRoutingTable.GetDefaultNICByDestinationIpAddress(dst.Address);
                _bindToFirstFreeLocalPortInRange (local_port_range_low_bound, local_port_range_high_bound, local_ip);

                _socket.BeginConnect(dst.Address, dst.Port, new AsyncCallback(_handleConnect), this);
            }
        }
    }
}
