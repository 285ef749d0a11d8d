/*
 * Plays packets out in strict sequence order, one number per GetPacketData call, and returns null
 * with one missed packet for every number that has not arrived, so the caller can fill the gap.
 * _lastPacketNum is -1 until the first read, which starts playout at the lowest key held. After
 * that, each read advances it by exactly one whether or not a packet was found. AddPacketData
 * unwraps 16-bit numbers into growing keys and refuses duplicates and numbers already played, and
 * IsReady decides when reading may begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RtpStack.Audio;
using Logging;

namespace RtpStack.Audio.RTPAudio
{
    public class SimpleJitterBufferWithZeroFilling: IJitterBuffer
    {
        private int _maxQueuePacketCount;
        private Dictionary<int, Tuple<byte[], AudioCodec>> _packetsQueue;
        private int _lastPacketNum;

        #region IJitterBuffer Members
        public bool IsReady
        {
            get
            {
                // Ready with at least 10 packets queued, or, once playout has started, when the
                // newest key is _maxQueuePacketCount or more past the last played one; before the
                // first read only the count of 10 applies.
                return (_packetsQueue.Count > 0 && (_packetsQueue.Count >= 10 || 
                    (_lastPacketNum >= 0 && (_packetsQueue.Keys.Max() >= _lastPacketNum + _maxQueuePacketCount))));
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
            int received_sequence_num = sequence_num;
            if (_packetsQueue.Count > 0)
            {
                int maxSeqNum = _packetsQueue.Max(pair => pair.Key);

                // Adds the 65536 multiples of the newest key, then moves by one cycle when more
                // than half the range away: newest 65535 and received 2 gives 65538.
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
                    LogServices.Log.EnqueueWarningMessage("Jitter buffer adding packet. ContainsKey. In seq_num = {0}, out = {1}, _lastPacketNum = {2}, packet nums = {3}",
                        received_sequence_num, sequence_num, _lastPacketNum, _packetsQueue.Keys.Select((val) => val.ToString()).Aggregate((res, str) => res + " " + str));
                    return false;
                }

                if (sequence_num <= _lastPacketNum)
                {
                    LogServices.Log.EnqueueWarningMessage("Jitter buffer adding packet. sequence_num <= _lastPacketNum. In seq_num = {0}, out = {1}, _lastPacketNum = {2}, packet nums = {3}",
                        received_sequence_num, sequence_num, _lastPacketNum, _packetsQueue.Keys.Select((val) => val.ToString()).Aggregate((res, str) => res + " " + str));
                    return false;
                }
            }
            else if (_lastPacketNum >= 0)
            {
                // With an empty queue the last played number anchors the unwrapping, so a late
                // packet arriving after the queue drained is still recognised as already played.
                sequence_num += (_lastPacketNum / 65536) * 65536;
                if (_lastPacketNum - sequence_num > 32767)
                {
                    sequence_num += 65536;
                }
                else if (sequence_num - _lastPacketNum > 32767)
                {
                    sequence_num -= 65536;
                }

                if (sequence_num <= _lastPacketNum)
                {
                    LogServices.Log.EnqueueWarningMessage("Jitter buffer adding packet. sequence_num <= _lastPacketNum. In seq_num = {0}, out = {1}, _lastPacketNum = {2}",
                        received_sequence_num, sequence_num, _lastPacketNum);
                    return false;
                }
            }

            // When nothing has been played yet and the queue is empty, the raw number is stored as
            // is.
            _packetsQueue.Add(sequence_num, new Tuple<byte[], AudioCodec>(data, codec)); 
            return true;
        }

        public byte[] GetPacketData(out int missed_packets_count, out AudioCodec codec, out bool additional_packet_available)
        {
            missed_packets_count = 0;
            additional_packet_available = false;

            Tuple<byte[], AudioCodec> pair = null;
            // On an empty queue FirstOrDefault yields key 0 with no value, so playout starts at 0
            // and the call reports one missed packet.
            if (_lastPacketNum == -1)
            {
                KeyValuePair<int, Tuple<byte[], AudioCodec>> p = _packetsQueue.OrderBy(pr => pr.Key).FirstOrDefault();
                _lastPacketNum = p.Key;
                pair = p.Value;
            }
            else
            {
                ++_lastPacketNum;
                _packetsQueue.TryGetValue(_lastPacketNum, out pair);
            }

            if (pair != null)
            {
                _packetsQueue.Remove(_lastPacketNum);

                codec = pair.Item2;
                return pair.Item1;
            }
            else
            {
                missed_packets_count = 1;
                codec = AudioCodec.G711u;
                return null;
            }
        }
        #endregion

        #region ctor
        public SimpleJitterBufferWithZeroFilling(int max_queue_packet_count)
        {
            _maxQueuePacketCount = max_queue_packet_count;
            _packetsQueue = new Dictionary<int, Tuple<byte[], AudioCodec>>(max_queue_packet_count);
        
            _lastPacketNum = -1;
        }
        #endregion
    }
}
