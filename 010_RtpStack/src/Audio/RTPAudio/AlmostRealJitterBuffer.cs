using System;
using System.Collections.Generic;
using System.Linq;

namespace RtpStack.Audio.RTPAudio
{
    /// <summary>
    /// A play-out buffer taken from by RTPReceiverDispatcher one frame per frame period: it waits
    /// until start_packets are queued, then gives packets in sequence order, a missing one as null
    /// (one missed packet) while later ones are queued. Packets arriving after their turn are
    /// dropped; above max_packets the oldest is dropped. Packets are added on the receiving
    /// thread and taken on the dispatcher thread, hence the lock.
    /// </summary>
    public class AlmostRealJitterBuffer : IJitterBuffer
    {
        private int _maxPackets;
        private int _startPackets;
        private int _samplesPerPacket;

        private Dictionary<UInt16, Tuple<byte[], AudioCodec, uint>> _packets;
        private object _lock = new object();
        private bool _playing;
        private UInt16 _nextSequenceNumber;
        private AudioCodec _lastCodec;
        private uint _nextTimestamp;

        public bool IsReady
        {
            get
            {
                lock (_lock)
                {
                    if (!_playing && _packets.Count >= _startPackets)
                    {
                        _playing = true;
                        _nextSequenceNumber = _oldest();
                        _nextTimestamp = _packets[_nextSequenceNumber].Item3;
                    }
                    return _playing && _packets.Count > 0;
                }
            }
        }

        public bool ImmediateDataAvailability
        {
            get { return false; }
        }

        /// <summary>
        /// The queued number nearest after the play-out position on the 16-bit circle.
        /// </summary>
        private UInt16 _oldest()
        {
            var reference = _playing ? _nextSequenceNumber : _packets.Keys.First();
            return _packets.Keys.OrderBy(k => (short)(k - reference)).First();
        }

        public bool AddPacketData(int sequence_num, byte[] data, AudioCodec codec, uint timestamp)
        {
            lock (_lock)
            {
                var seq = (UInt16)sequence_num;
                if ((_playing && (short)(seq - _nextSequenceNumber) < 0) || _packets.ContainsKey(seq))
                    return false;

                _packets[seq] = new Tuple<byte[], AudioCodec, uint>(data, codec, timestamp);
                if (_packets.Count > _maxPackets)
                {
                    var oldest = _oldest();
                    _packets.Remove(oldest);
                    if (_playing)
                        _nextSequenceNumber = _oldest();
                }
                return true;
            }
        }

        public byte[] GetPacketData(out int missed_packets_count, out AudioCodec codec, out bool additional_packet_available)
        {
            int time_shift;
            uint rtp_time;
            int packet_size;
            return GetPacketData(out missed_packets_count, out codec, out additional_packet_available,
                                 out time_shift, out rtp_time, out packet_size);
        }

        /// <summary>
        /// time_shift is how far the packet's timestamp is from the one expected at this play-out
        /// position, in samples; rtp_time is the packet's timestamp and current_packet_size its
        /// payload length (0 for a missing packet).
        /// </summary>
        public byte[] GetPacketData(out int missed_packets_count, out AudioCodec codec, out bool additional_packet_available,
                                    out int time_shift, out uint rtp_time, out int current_packet_size)
        {
            lock (_lock)
            {
                byte[] data = null;
                Tuple<byte[], AudioCodec, uint> packet;
                missed_packets_count = 0;
                time_shift = 0;
                rtp_time = _nextTimestamp;
                current_packet_size = 0;

                if (_packets.TryGetValue(_nextSequenceNumber, out packet))
                {
                    _packets.Remove(_nextSequenceNumber);
                    data = packet.Item1;
                    _lastCodec = packet.Item2;
                    rtp_time = packet.Item3;
                    time_shift = (int)(packet.Item3 - _nextTimestamp);
                    current_packet_size = data.Length;
                    _nextTimestamp = packet.Item3;
                }
                else
                {
                    missed_packets_count = 1;
                }

                codec = _lastCodec;
                _nextSequenceNumber++;
                _nextTimestamp += (uint)_samplesPerPacket;
                additional_packet_available = false;
                return data;
            }
        }

        public AlmostRealJitterBuffer(int max_packets, int start_packets, int samples_per_packet)
        {
            _maxPackets = max_packets;
            _startPackets = start_packets;
            _samplesPerPacket = samples_per_packet;
            _packets = new Dictionary<UInt16, Tuple<byte[], AudioCodec, uint>>();
        }
    }
}
