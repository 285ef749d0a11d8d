/*
 * Wraps one non-blocking IPv4 TCP connection to a remote endpoint. The connect result reaches the
 * creator through a callback posted on the dispatcher. Sending builds each packet into a reused
 * buffer and writes until every byte is out. Reading is driven from outside through
 * TouchReadBuffer, which appends the available bytes, extracts every complete packet and raises
 * PacketReceived on the dispatcher. Socket errors are kept in _lastException for the poller to act
 * on, and Shutdown closes the socket and reports not ready through the same callback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using skinny_stack.PacketModels;
using Logging;
using NetworkingUtils;
using BuildingBlocksForThreadedDesigns.General;

namespace skinny_stack.Transport
{
    public class TcpSkinnyTransport : ISkinnyTransport
    {
        /// <summary>
        /// A built packet must fit in 8192 bytes; the 32768-byte receive buffer holds an unparsed
        /// partial packet plus newly read bytes.
        /// </summary>
        private const int SEND_BUFFER_SIZE = 8192;
        private const int RECEIVE_BUFFER_SIZE = 32768;

        private void _degugLogMessage(string format, params object[] args)
        {
        }

        private void _FireTransportReady(TcpSkinnyTransport transport, bool is_ready, string not_ready_reason)
        {
            // Posted to the dispatcher so the callback runs on that thread rather than on the
            // socket completion thread.
            _uaCoreDispatcher.BeginInvoke(() => transport._transport_ready(transport, is_ready, not_ready_reason));
        }

        private void _handleConnect(IAsyncResult ar)
        {
            // After Shutdown the completion is ignored without EndConnect, since Shutdown has
            // already reported the transport as not ready.
            if (_terminated)
            {
                return;
            }

            TcpSkinnyTransport transport = ar.AsyncState as TcpSkinnyTransport;

            try 
            {
                // EndConnect throws on failure, which routes the error message to the callback;
                // when it returns, IsCompleted is true and success is reported.
                _socket.EndConnect(ar);
                _FireTransportReady(transport,ar.IsCompleted, "");
            }
            catch(Exception exc)
            {
                _FireTransportReady(transport,false, exc.Message);
            }
        }

        public override string ToString() 
        { 
            return _str_id; 
        }

        public TcpSkinnyTransport(IPEndPoint dst, IDispatcher ua_core_dispatcher, Action<ISkinnyTransport, bool, string> transport_ready)
        {
            _transport_ready = transport_ready;
            _uaCoreDispatcher = ua_core_dispatcher;
            _socket = null;
            _receive_buffer = null;
            _send_buffer = null;

            // Create socket and bind to it
            IPAddress default_nic_ip = IpRoutingTable.GetDefaultNICByDestinationIpAddress(dst.Address);
            // Binds to the local address the routing table picks for the destination; port 0 lets
            // the OS choose a free port.
            IPEndPoint local_ep = new IPEndPoint(default_nic_ip, 0);
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Non-blocking mode lets reads return without stalling the polling thread, and lets a
            // full send buffer raise WouldBlock, which BeginSendPacket handles.
            _socket.Blocking = false;
            _socket.ReceiveTimeout = 100;     
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
            // A disabled linger option makes Close return at once without waiting for unsent data.
            _socket.LingerState = new LingerOption(false, 0);

            _socket.Bind(local_ep);
            // The transport itself is passed as the async state, and _handleConnect reads it back
            // to report readiness.
            _socket.BeginConnect(dst.Address, dst.Port, _handleConnect, this);
            // Uses the hash code as eight hex digits, e.g. 0x1A2B gives TcpSkinny_00001A2B.
            _str_id = string.Format("TcpSkinny_{0:X8}", this.GetHashCode());
            _degugLogMessage("SkinnyTcpTransport: BeginConnect called, local={0}, remote={1}", local_ep, dst);
        }

        // ISkinnyTransport Implementation
        public SkinnyTransportType EndpointType
        {
            get { return SkinnyTransportType.TCP; }
        }

        public void BeginSendPacket(ISkinnyPacket packet, IPEndPoint dst)
        {
            // After Shutdown, sends are dropped without an error.
            if (_terminated)
            {
                return;
            }
            _degugLogMessage("{0}: Sending {1}", _str_id, packet.Summary);
            try
            {
                if (_send_buffer == null)
                {
                    _send_buffer = new ByteBuffer(SEND_BUFFER_SIZE);
                }
                // Reset on each send, so after BuildPacket the WritePos equals the packet length
                // in bytes.
                _send_buffer.Reset();

                // If BuildPacket returns false, nothing is sent and no error is recorded.
                if (packet.BuildPacket(_send_buffer))
                {
                    // Send on a non-blocking socket may send fewer bytes than asked, so it is
                    // repeated until the whole packet is sent.
                    int sent = 0;
                    while (sent < _send_buffer.WritePos)
                    {
                        try
                        {
                            sent += _socket.Send(_send_buffer.Data, sent, _send_buffer.WritePos - sent, SocketFlags.None);
                        }
                        catch (SocketException send_exc)
                        {
                            if (send_exc.SocketErrorCode != SocketError.WouldBlock)
                            {
                                throw;
                            }
                            // Blocks the calling thread until the socket can accept more data,
                            // then the loop retries from the unsent offset.
                            _socket.Poll(-1, SelectMode.SelectWrite);
                        }
                    }
                }
            }
            catch(SocketException exc)
            {
                // Other socket errors end the send and are stored; the poller checks them only
                // when this socket next shows up as readable.
                _lastException = exc;
            }            
        }

        public void TouchReadBuffer()
        {
            if (_terminated)
            {
                return;
            }

            // Available is the number of bytes that can be read without blocking.
            if (_socket.Available > 0)
            {
                if (_receive_buffer == null)
                {
                    _receive_buffer = new ByteBuffer(RECEIVE_BUFFER_SIZE);
                }
                EndPoint src = new IPEndPoint(IPAddress.Any, 0);
                int bytes_read = 0;
                try
                {
                    // New bytes are appended after any unparsed data, from WritePos up to the end
                    // of the buffer.
                    bytes_read = _socket.ReceiveFrom(_receive_buffer.Data, _receive_buffer.WritePos, 
                        _receive_buffer.Size - _receive_buffer.WritePos, SocketFlags.None, ref src);
                }
                catch (SocketException exc)
                {
                    // A read error is stored for the poller, and bytes_read stays 0, so nothing is
                    // parsed.
                    _lastException = exc;
                }
                try
                {
                    if (bytes_read > 0)
                    {
                        // Update write pos in receive buffer
                        _receive_buffer.WritePos += bytes_read;
                        
                        // Try to extract packets
                        while (_receive_buffer.ReadPos < _receive_buffer.WritePos)
                        {
                            // ExtractPacket consumes one packet from ReadPos; each packet is
                            // raised separately on the dispatcher, in arrival order.
                            ISkinnyPacket packet = SkinnyPacketFactory.ExtractPacket(_receive_buffer);
                            if (packet == null)
                            {
                                break ;// Not enough data for complete packet in receive buffer
                            }
                        
                            // Dispatch received packet
                            _uaCoreDispatcher.BeginInvoke(() => PacketReceived.Raise(this, new RefEventArgs<ISkinnyPacket>(packet)));
                        }
                        // Remove processed data from receive buffer
                        _receive_buffer.Shrink();
                    }
                }
                catch(Exception exc)
                {
                    // Parse or dispatch errors are only logged and not stored, so the transport
                    // stays pooled; Shrink is skipped in that case.
                    LogServices.Log.EnqueueErrorMessage("Exception in TcpSkinnyTransport TouchReadBuffer. " + exc.Message + " " + exc.StackTrace);
                }
            }
            else
            {
                // A socket reported readable with nothing to read was closed by the call manager;
                // the noted error makes the manager's poll loop remove this transport.
                _lastException = new SocketException((int)SocketError.ConnectionReset);
            }
        }
        
        public Socket GetSocket()
        {
            return _socket;
        }
        
        public Exception GetLastException()
        {
            return _lastException;
        }

        public IPEndPoint LocalEndpoint
        {
            get { return _socket.LocalEndPoint as IPEndPoint; }
        }

        // ISkinnyTransport Events
        public event EventHandler<RefEventArgs<ISkinnyPacket>> PacketReceived;

        public bool IsReliable
        {
            get { return true; }
        }
        
        public int DefaultPort
        {
            // Resolves to 2000 through the manager's port map.
            get { return skinny_stack.Transport.SkinnyTransportManager.GetDefaultPort(this.EndpointType); }
        }
        
        // Transport
        public void Shutdown()
        {
            // The flag is set first, so a pending connect completion and later sends and reads
            // become no-ops.
            _terminated = true;
            _socket.Close();
            _receive_buffer = null;
            _send_buffer = null;
            // Reports not ready through the creator's callback, posted on the dispatcher.
            _FireTransportReady(this, false,"Shutdown");
        }

        // FIELDS      
        Socket _socket ;
        
        IDispatcher _uaCoreDispatcher;
        
        /// <summary>
        /// Both buffers are allocated on first use and released by Shutdown.
        /// </summary>
        ByteBuffer _receive_buffer = null;
        ByteBuffer _send_buffer = null;
        
        EventHandler _disposed;

        Action<ISkinnyTransport, bool, string> _transport_ready;
        bool _terminated;
        /// <summary>
        /// Holds the last socket error; it is never cleared, so once it is set the poller removes
        /// the transport.
        /// </summary>
        SocketException _lastException;

        string _str_id;
    }
}
