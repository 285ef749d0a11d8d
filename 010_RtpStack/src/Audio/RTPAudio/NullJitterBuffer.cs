using System;
using System.Collections.Generic;

namespace RtpStack.Audio.RTPAudio
{
    /// <summary>
    /// No buffering: packets are handed on in arrival order as soon as they come, and a jump in
    /// the sequence number is reported as missed packets.
    /// </summary>
    public class NullJitterBuffer : IJitterBuffer
    {
        private Queue<Tuple<int, byte[], AudioCodec>> _packets = new Queue<Tuple<int, byte[], AudioCodec>>();
        private int _lastSequenceNumber = -1;

        public bool IsReady
        {
            get { lock (_packets) { return _packets.Count > 0; } }
        }

        public bool ImmediateDataAvailability
        {
            get { return true; }
        }

        public bool AddPacketData(int sequence_num, byte[] data, AudioCodec codec, uint timestamp)
        {
            lock (_packets)
            {
                _packets.Enqueue(new Tuple<int, byte[], AudioCodec>(sequence_num, data, codec));
            }
            return true;
        }

        public byte[] GetPacketData(out int missed_packets_count, out AudioCodec codec, out bool additional_packet_available)
        {
            lock (_packets)
            {
                var packet = _packets.Dequeue();
                missed_packets_count = 0;
                if (_lastSequenceNumber >= 0)
                {
                    // Forward distance on the 16-bit circle; a reordered (earlier) packet counts none.
                    int gap = (UInt16)(packet.Item1 - _lastSequenceNumber) - 1;
                    if (gap > 0 && gap < 32768)
                        missed_packets_count = gap;
                }
                _lastSequenceNumber = packet.Item1;

                codec = packet.Item3;
                additional_packet_available = _packets.Count > 0;
                return packet.Item2;
            }
        }
    }
}
