/*
 * Reorders received audio packets by keeping them in a dictionary keyed by an unwrapped sequence
 * number that keeps counting past 65535. AddPacketData turns each 16-bit number into that key
 * relative to the highest key held, and refuses duplicates and packets too far behind.
 * GetPacketData always hands back the lowest key and reports the gap to the next key as missed
 * packets. IsReady only looks at how many packets are held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RtpStack.Audio;
using Logging;

namespace RtpStack.Audio.RTPAudio
{
    public class SimpleJitterBuffer: IJitterBuffer
    {
        private int _maxQueuePacketCount;
        private Dictionary<int, Tuple<byte[], AudioCodec>> _packetsQueue;

        #region IJitterBuffer Members

        public bool IsReady
        {
            get
            {
                return _packetsQueue.Count >= _maxQueuePacketCount - 1;
            }
        }

        public bool ImmediateDataAvailability
        {
            get
            {
                return true;
            }
        }

        public bool AddPacketData(int sequence_num, byte[] data, AudioCodec codec, uint timestamp)
        {
            // The highest key held is the reference for unwrapping; with an empty queue it is 0,
            // so a first number above 32767 becomes negative, e.g. 40000 becomes -25536.
            int maxSeqNum = _packetsQueue.Count > 0 ? _packetsQueue.Max(pair => pair.Key) : 0;

            sequence_num += (maxSeqNum / 65536) * 65536;
            if (maxSeqNum - sequence_num > 32767)
            {
                sequence_num += 65536;
            }
            else if (sequence_num - maxSeqNum > 32767)
            {
                sequence_num -= 65536;
            }

            if (_packetsQueue.ContainsKey(sequence_num))
            {
                return false;
            }

            // Rejects packets at least _maxQueuePacketCount behind the newest: with a limit of 10
            // and newest key 100, key 90 is refused and key 91 is kept.
            if (maxSeqNum >= sequence_num + _maxQueuePacketCount)
            {
                return false;
            }

            _packetsQueue.Add(sequence_num, new Tuple<byte[], AudioCodec>(data, codec));
            return true;
        }

        public byte[] GetPacketData(out int missed_packets_count, out AudioCodec codec, out bool additional_packet_available)
        {
            missed_packets_count = 0;

            KeyValuePair<int, Tuple<byte[], AudioCodec>> pair = _packetsQueue.OrderBy(pr => pr.Key).FirstOrDefault();
            if (pair.Value == null)
            {
                codec = default(AudioCodec);
                additional_packet_available = false;
                return null;
            }
            _packetsQueue.Remove(pair.Key);

            missed_packets_count = _packetsQueue.Count > 0 ? _packetsQueue.OrderBy(pr => pr.Key).FirstOrDefault().Key - pair.Key - 1 : 0;
            codec = pair.Value.Item2;
            additional_packet_available = false;
            return pair.Value.Item1;
        }

        #endregion

        #region ctor

        public SimpleJitterBuffer(int max_queue_packet_count)
        {
            _maxQueuePacketCount = max_queue_packet_count;
            _packetsQueue = new Dictionary<int, Tuple<byte[], AudioCodec>>(max_queue_packet_count);
        }

        #endregion
    }
}
