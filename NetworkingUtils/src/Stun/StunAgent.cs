using System;
using System.Net;
using System.Net.Sockets;

using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;

namespace NetworkingUtils.Stun
{
    /// <summary>
    /// Learns the public (server reflexive) endpoint of one socket with RFC 5389 Binding requests
    /// sent on that socket. Replies arrive on the socket owner's receive path and are handed in
    /// through ProcessPacketAsRequired; state changes are raised on the dispatcher.
    /// </summary>
    public class StunAgent
    {
        private const ushort _bindingRequest = 0x0001;
        private const ushort _bindingSuccessResponse = 0x0101;
        private const ushort _bindingErrorResponse = 0x0111;
        private const ushort _attrMappedAddress = 0x0001;
        private const ushort _attrXorMappedAddress = 0x0020;
        private const uint _magicCookie = 0x2112A442;

        /// <summary>
        /// Unanswered requests sent before the agent falls back to NotSet.
        /// </summary>
        private const int _maxRequests = 7;

        /// <summary>
        /// A complete binding is refreshed this often to keep the NAT mapping open.
        /// </summary>
        private static readonly TimeSpan _refreshInterval = TimeSpan.FromSeconds(30);

        private static readonly Random _random = new Random();

        private Socket _socket;
        private IDispatcher _dispatcher;
        private object _lock = new object();
        private IPEndPoint _server;
        private byte[] _transactionId;
        private int _requestsSent;
        private DateTime _lastSuccess;
        private StunAgentStateTag _state;

        public event EventHandler<StateChangeEventArgs<StunAgentStateTag>> StateChanged;

        public StunAgentStateTag CurrentState { get { lock (_lock) { return _state; } } }

        public IPEndPoint ReflexiveIpEndpoint { get; private set; }

        private void _setState(StunAgentStateTag new_state, string reason)
        {
            var old_state = _state;
            if (old_state == new_state)
                return;

            _state = new_state;
            var args = new StateChangeEventArgs<StunAgentStateTag>(old_state, new_state, reason);
            _dispatcher.BeginInvoke(() => StateChanged.Raise(this, args));
        }

        private void _sendRequest()
        {
            _transactionId = new byte[12];
            lock (_random)
            {
                _random.NextBytes(_transactionId);
            }

            var request = new byte[20];
            _writeUInt16(request, 0, _bindingRequest);
            _writeUInt16(request, 2, 0);
            _writeUInt32(request, 4, _magicCookie);
            Array.Copy(_transactionId, 0, request, 8, 12);

            _requestsSent++;
            try
            {
                _socket.SendTo(request, _server);
            }
            catch (SocketException)
            {
                // An unreachable server is treated like a lost request: the next pulse retries.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Resends an unanswered request, gives up after _maxRequests, and refreshes a complete
        /// binding every _refreshInterval.
        /// </summary>
        public void HandlePulse()
        {
            lock (_lock)
            {
                if (_server == null)
                    return;

                switch (_state)
                {
                    case StunAgentStateTag.PendingToSet:
                        if (_requestsSent >= _maxRequests)
                        {
                            _server = null;
                            _setState(StunAgentStateTag.NotSet, "STUN server did not answer");
                        }
                        else
                        {
                            _sendRequest();
                        }
                        break;
                    case StunAgentStateTag.Set:
                        if (DateTime.Now - _lastSuccess >= _refreshInterval)
                        {
                            _requestsSent = 0;
                            _sendRequest();
                        }
                        break;
                }
            }
        }

        public void Start(IPEndPoint stun_server)
        {
            lock (_lock)
            {
                _server = stun_server;
                _requestsSent = 0;
                ReflexiveIpEndpoint = null;
                _setState(StunAgentStateTag.PendingToSet, "STUN binding started");
                _sendRequest();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _server = null;
                _transactionId = null;
                ReflexiveIpEndpoint = null;
                _setState(StunAgentStateTag.NotSet, "STUN stopped");
            }
        }

        /// <summary>
        /// Returns false for anything that is not a STUN message, so the caller parses it as its
        /// own protocol; STUN messages are consumed, and an answer to the outstanding request sets
        /// the reflexive endpoint.
        /// </summary>
        public bool ProcessPacketAsRequired(byte[] data, IPEndPoint remote)
        {
            // STUN: two leading zero bits, the magic cookie, and a length that fills the datagram.
            if (data == null
                || data.Length < 20
                || (data[0] & 0xC0) != 0
                || _readUInt32(data, 4) != _magicCookie
                || _readUInt16(data, 2) + 20 != data.Length)
            {
                return false;
            }

            lock (_lock)
            {
                if (_server == null || _transactionId == null)
                    return true;

                for (int i = 0; i < 12; i++)
                {
                    if (data[8 + i] != _transactionId[i])
                        return true;
                }

                var type = _readUInt16(data, 0);
                if (type == _bindingErrorResponse)
                {
                    _transactionId = null;
                    _server = null;
                    _setState(StunAgentStateTag.NotSet, "STUN server returned an error");
                    return true;
                }
                if (type != _bindingSuccessResponse)
                    return true;

                IPEndPoint mapped = null;
                int pos = 20;
                while (pos + 4 <= data.Length)
                {
                    var attr_type = _readUInt16(data, pos);
                    var attr_len = _readUInt16(data, pos + 2);
                    var value = pos + 4;
                    if (value + attr_len > data.Length)
                        break;

                    // Family 0x01 is IPv4: 1 reserved byte, family, port, 4 address bytes.
                    if (attr_len >= 8 && data[value + 1] == 0x01
                        && (attr_type == _attrXorMappedAddress || (attr_type == _attrMappedAddress && mapped == null)))
                    {
                        int port = _readUInt16(data, value + 2);
                        var addr = new byte[4];
                        Array.Copy(data, value + 4, addr, 0, 4);
                        if (attr_type == _attrXorMappedAddress)
                        {
                            port ^= (int)(_magicCookie >> 16);
                            for (int i = 0; i < 4; i++)
                                addr[i] ^= data[4 + i];
                        }
                        mapped = new IPEndPoint(new IPAddress(addr), port);
                    }

                    // Attribute values are padded to a multiple of four bytes.
                    pos = value + ((attr_len + 3) & ~3);
                }

                if (mapped != null)
                {
                    _transactionId = null;
                    _lastSuccess = DateTime.Now;
                    ReflexiveIpEndpoint = mapped;
                    _setState(StunAgentStateTag.Set, "STUN binding complete");
                }
            }

            return true;
        }

        private static ushort _readUInt16(byte[] buf, int pos)
        {
            return (ushort)((buf[pos] << 8) | buf[pos + 1]);
        }

        private static uint _readUInt32(byte[] buf, int pos)
        {
            return ((uint)buf[pos] << 24) | ((uint)buf[pos + 1] << 16) | ((uint)buf[pos + 2] << 8) | buf[pos + 3];
        }

        private static void _writeUInt16(byte[] buf, int pos, ushort value)
        {
            buf[pos] = (byte)(value >> 8);
            buf[pos + 1] = (byte)value;
        }

        private static void _writeUInt32(byte[] buf, int pos, uint value)
        {
            buf[pos] = (byte)(value >> 24);
            buf[pos + 1] = (byte)(value >> 16);
            buf[pos + 2] = (byte)(value >> 8);
            buf[pos + 3] = (byte)value;
        }

        public StunAgent(Socket socket, IDispatcher dispatcher)
        {
            _socket = socket;
            _dispatcher = dispatcher;
            _state = StunAgentStateTag.NotSet;
        }
    }
}
