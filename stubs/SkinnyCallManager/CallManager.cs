// Stand-in for a Skinny (SCCP) call manager: a plain one written for this project's runs and
// tests, not a real one. It listens on 127.0.0.1 and speaks SCCP over TCP with 012's packet
// classes (skinny_stack.PacketModels); RegisterAck is written by hand, because 012's class can't
// write it, and the device name of Register is read by hand, because 012's class doesn't read it.
// Each known device gets one line (line instance 1) with its directory number (DN). Dialled digits
// are routed to the device with that DN; the two call legs go OffHook, RingOut/RingIn, Connected,
// Hold and OnHook. Media: each side gets OpenReceiveChannel (conference id = that side's call id)
// and, when both acks are in, StartMediaTransmission with the other side's RTP endpoint (G.711
// u-law, 20 ms); StopMediaTransmission on hold and hangup. KeypadButton is relayed in a call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using skinny_stack.PacketModels;
using skinny_stack.Transport;

namespace SkinnyCallManager
{
    public class CallManager : IDisposable
    {
        private class Device
        {
            public Socket Socket;
            public string Name;
            public string DirectoryNumber;
            public int KeepAliveCount;
        }

        private class Leg
        {
            public Device Device;
            public int CallId;
            public int LineInstance = 1;
            public string Digits = "";
            public Leg Other;
            public bool Connected;
            public bool Held;
            public IPEndPoint RtpEndpoint;
            public bool MediaStarted;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _directoryNumbers;
        private readonly int _keepAliveIntervalSeconds;
        private readonly List<Device> _devices = new List<Device>();
        private readonly List<Leg> _legs = new List<Leg>();
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _stopping;
        private int _lastCallId = 0x1000;

        public int Port { get; private set; }

        public event Action<string> Log;

        /// <summary>
        /// device_directory_numbers maps each device name that may register to its DN.
        /// </summary>
        public CallManager(IDictionary<string, string> device_directory_numbers, int keep_alive_interval_seconds = 30)
        {
            _directoryNumbers = new Dictionary<string, string>(device_directory_numbers);
            _keepAliveIntervalSeconds = keep_alive_interval_seconds;
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0 takes a free port, see Port).
        /// </summary>
        public void Start(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(_acceptLoop) { IsBackground = true, Name = "SkinnyCallManager accept" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            _stopping = true;
            if (_listener != null)
            {
                _listener.Stop();
            }
            Device[] devices;
            lock (_lock)
            {
                devices = _devices.ToArray();
            }
            foreach (var device in devices)
            {
                _close(device);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Closes the connection of a registered device, as a call manager going away would.
        /// </summary>
        public void Disconnect(string device_name)
        {
            Device device;
            lock (_lock)
            {
                device = _devices.FirstOrDefault(d => d.Name == device_name);
            }
            if (device != null)
            {
                _close(device);
            }
        }

        public int KeepAliveCount(string device_name)
        {
            lock (_lock)
            {
                var device = _devices.FirstOrDefault(d => d.Name == device_name);
                return device != null ? device.KeepAliveCount : 0;
            }
        }

        private void _log(string format, params object[] args)
        {
            var log = Log;
            if (log != null)
            {
                log(string.Format(format, args));
            }
        }

        private void _acceptLoop()
        {
            while (!_stopping)
            {
                Socket socket;
                try
                {
                    socket = _listener.AcceptSocket();
                }
                catch (Exception)
                {
                    break;
                }
                var device = new Device { Socket = socket };
                lock (_lock)
                {
                    _devices.Add(device);
                }
                new Thread(() => _readLoop(device)) { IsBackground = true, Name = "SkinnyCallManager device" }.Start();
            }
        }

        private static bool _readExactly(Socket socket, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = socket.Receive(buffer, done, count - done, SocketFlags.None);
                if (n <= 0)
                {
                    return false;
                }
                done += n;
            }
            return true;
        }

        /// <summary>
        /// Frames: 4-byte length (message id + body), 4-byte version, then the id and the body.
        /// </summary>
        private void _readLoop(Device device)
        {
            var header = new byte[8];
            try
            {
                while (_readExactly(device.Socket, header, 8))
                {
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 4 || length > 65536)
                    {
                        break;
                    }
                    var buffer = new ByteBuffer(length);
                    if (!_readExactly(device.Socket, buffer.Data, length))
                    {
                        break;
                    }
                    buffer.WritePos = length;
                    int id = SkinnyPacketBase.ReadInt32(buffer);
                    lock (_lock)
                    {
                        _handle(device, (SkinnyPacketType)id, buffer, length);
                    }
                }
            }
            catch (Exception e)
            {
                if (!_stopping)
                {
                    _log("{0}: connection error {1}", device.Name, e.Message);
                }
            }
            _close(device);
        }

        private void _close(Device device)
        {
            lock (_lock)
            {
                if (!_devices.Remove(device))
                {
                    return;
                }
                _log("{0}: connection closed", device.Name);
                foreach (var leg in _legs.Where(l => l.Device == device).ToArray())
                {
                    _endCall(leg);
                }
            }
            try
            {
                device.Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            device.Socket.Close();
        }

        private void _send(Device device, ISkinnyPacket packet)
        {
            var buffer = new ByteBuffer(8192);
            if (packet.BuildPacket(buffer))
            {
                _sendBytes(device, buffer.Data, buffer.WritePos);
            }
            else
            {
                _log("{0}: can not build {1}", device.Name, packet.Summary);
            }
        }

        private void _sendBytes(Device device, byte[] data, int count)
        {
            try
            {
                device.Socket.Send(data, 0, count, SocketFlags.None);
            }
            catch (Exception e)
            {
                _log("{0}: send failed {1}", device.Name, e.Message);
            }
        }

        /// <summary>
        /// RegisterAck body: keepalive interval, date template (6), reserved (2), secondary
        /// keepalive interval, protocol version and features (4).
        /// </summary>
        private void _sendRegisterAck(Device device)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(4 + 20);
            writer.Write(0);
            writer.Write((int)SkinnyPacketType.RegisterAckMessage);
            writer.Write(_keepAliveIntervalSeconds);
            writer.Write(Encoding.ASCII.GetBytes("D/M/YA"));
            writer.Write((short)0);
            writer.Write(_keepAliveIntervalSeconds);
            writer.Write(0);
            writer.Flush();
            _sendBytes(device, stream.ToArray(), (int)stream.Length);
        }

        private void _sendCallState(Leg leg, SkinnyCallState state)
        {
            _send(leg.Device, new SkinnyPacket_CallState(state, leg.LineInstance, leg.CallId,
                SkinnyCallVisibility.DEFAULT, SkinnyCallPriority.NORMAL));
        }

        private Leg _findLeg(Device device, int call_id)
        {
            return _legs.FirstOrDefault(l => l.Device == device && l.CallId == call_id);
        }

        private void _handle(Device device, SkinnyPacketType type, ByteBuffer data, int end)
        {
            switch (type)
            {
                case SkinnyPacketType.RegisterMessage:
                    // The device name is the first field, 16 bytes wide.
                    var name = Encoding.ASCII.GetString(data.Data, data.ReadPos, Math.Min(16, end - data.ReadPos)).TrimEnd('\0');
                    string dn;
                    if (!_directoryNumbers.TryGetValue(name, out dn))
                    {
                        _log("{0}: unknown device, rejected", name);
                        _send(device, new SkinnyPacket_RegisterReject("Unknown device"));
                        break;
                    }
                    device.Name = name;
                    device.DirectoryNumber = dn;
                    _log("{0}: registers, DN {1}", name, dn);
                    _sendRegisterAck(device);
                    _send(device, new SkinnyPacket_CapabilitiesRequest());
                    break;
                case SkinnyPacketType.KeepAliveMessage:
                    device.KeepAliveCount++;
                    _send(device, new SkinnyPacket_KeepAliveAck());
                    break;
                case SkinnyPacketType.LineStatReqMessage:
                    var line_request = new SkinnyPacket_LineStatRequest(data, end);
                    if (device.DirectoryNumber != null)
                    {
                        _send(device, new SkinnyPacket_LineStat(line_request.LineNumber, device.DirectoryNumber,
                            device.DirectoryNumber, device.Name));
                    }
                    break;
                case SkinnyPacketType.UnregisterMessage:
                    // The device's DN is no longer reachable, and its connection is ended, which
                    // is how the device's registration leaves LeaveInProgress.
                    _log("{0}: unregisters", device.Name);
                    // The stub sends nothing back before closing the connection; in the SCCP
                    // protocol a call manager answers Unregister with an UnregisterAck message.
                    device.DirectoryNumber = null;
                    _close(device);
                    break;
                case SkinnyPacketType.SoftKeyEventMessage:
                    _handleSoftKey(device, new SkinnyPacket_SoftKeyEvent(data, end));
                    break;
                case SkinnyPacketType.KeyPadButtonMessage:
                    _handleKeypad(device, new SkinnyPacket_KeypadButton(data, end));
                    break;
                case SkinnyPacketType.OpenReceiveChannelAck:
                    _handleOpenReceiveChannelAck(device, new SkinnyPacket_OpenReceiveChannelAck(data, end));
                    break;
                default:
                    // IPPort, CapabilitiesResponse, RegisterAvailableLines, StartMediaTransmissionAck
                    // and the rest need no answer here.
                    break;
            }
        }

        private void _handleSoftKey(Device device, SkinnyPacket_SoftKeyEvent key)
        {
            _log("{0}: soft key {1} for call {2:X8}", device.Name, key.Key, key.CallID);
            var leg = _findLeg(device, key.CallID);
            switch (key.Key)
            {
                case SkinnySoftKey.NewCall:
                    leg = new Leg { Device = device, CallId = ++_lastCallId };
                    _legs.Add(leg);
                    _sendCallState(leg, SkinnyCallState.OffHook);
                    break;
                case SkinnySoftKey.Answer:
                    if (leg != null && leg.Other != null && !leg.Connected)
                    {
                        _connect(leg);
                    }
                    break;
                case SkinnySoftKey.Hold:
                    if (leg != null && leg.Connected && !leg.Held)
                    {
                        foreach (var l in new[] { leg, leg.Other })
                        {
                            l.Held = true;
                            _sendCallState(l, SkinnyCallState.Hold);
                            _stopMedia(l);
                        }
                    }
                    break;
                case SkinnySoftKey.Resume:
                    if (leg != null && leg.Held)
                    {
                        _connect(leg);
                    }
                    break;
                case SkinnySoftKey.EndCall:
                    if (leg != null)
                    {
                        _endCall(leg);
                    }
                    break;
            }
        }

        private void _handleKeypad(Device device, SkinnyPacket_KeypadButton button)
        {
            var leg = _findLeg(device, button.CallID);
            if (leg == null)
            {
                return;
            }
            if (leg.Other != null)
            {
                // In a call, the key goes on to the other side.
                _send(leg.Other.Device, new SkinnyPacket_KeypadButton(button.Button, leg.Other.LineInstance, leg.Other.CallId));
                return;
            }
            leg.Digits += button.Button.ToChar();
            var callee = _devices.FirstOrDefault(d => d != device && d.DirectoryNumber == leg.Digits);
            if (callee != null)
            {
                var other = new Leg { Device = callee, CallId = ++_lastCallId, Other = leg };
                leg.Other = other;
                _legs.Add(other);
                _log("{0}: calls {1} ({2})", device.Name, leg.Digits, callee.Name);
                _sendCallState(leg, SkinnyCallState.RingOut);
                _sendCallState(other, SkinnyCallState.RingIn);
            }
            else if (!_devices.Any(d => d != device && d.DirectoryNumber != null && d.DirectoryNumber.StartsWith(leg.Digits)))
            {
                // No DN begins with these digits: the call ends.
                _log("{0}: no DN {1}", device.Name, leg.Digits);
                _endCall(leg);
            }
        }

        /// <summary>
        /// Both legs go Connected and get a receive channel; media starts once both acks are in.
        /// </summary>
        private void _connect(Leg leg)
        {
            foreach (var l in new[] { leg, leg.Other })
            {
                l.Connected = true;
                l.Held = false;
                l.RtpEndpoint = null;
                _sendCallState(l, SkinnyCallState.Connected);
                _send(l.Device, new SkinnyPacket_OpenReceiveChannel(l.CallId, l.CallId, 20,
                    SkinnyPayload.PayloadCode.G711_u_64k, false, 0));
            }
        }

        private void _handleOpenReceiveChannelAck(Device device, SkinnyPacket_OpenReceiveChannelAck ack)
        {
            var leg = _findLeg(device, ack.PassThruPartyID);
            if (leg == null || leg.Other == null || !leg.Connected || leg.Held)
            {
                return;
            }
            if (ack.Status != SkinnyMediaStatus.Ok)
            {
                _log("{0}: receive channel refused ({1})", device.Name, ack.Status);
                return;
            }
            leg.RtpEndpoint = new IPEndPoint(ack.Address, ack.Port);
            if (leg.Other.RtpEndpoint != null)
            {
                foreach (var l in new[] { leg, leg.Other })
                {
                    var remote = l.Other.RtpEndpoint;
                    l.MediaStarted = true;
                    _send(l.Device, new SkinnyPacket_StartMediaTransmission(l.CallId, l.CallId,
                        remote.Address, remote.Port, 20, SkinnyPayload.PayloadCode.G711_u_64k, 0, false, 1, 0));
                }
            }
        }

        private void _stopMedia(Leg leg)
        {
            leg.RtpEndpoint = null;
            if (leg.MediaStarted)
            {
                leg.MediaStarted = false;
                _send(leg.Device, new SkinnyPacket_StopMediaTransmission(leg.CallId, leg.CallId, leg.CallId, 0));
            }
        }

        private void _endCall(Leg leg)
        {
            foreach (var l in new[] { leg, leg.Other })
            {
                if (l != null && _legs.Remove(l) && _devices.Contains(l.Device))
                {
                    _stopMedia(l);
                    _sendCallState(l, SkinnyCallState.OnHook);
                }
            }
        }
    }
}
