/*
 * Two ways to hand audio packets from a sink back to a sender: EchoBufferOld is a bounded
 * first-in, first-out queue, while EchoBuffer keeps only the latest packet.
 */
using System;
using System.Collections.Generic;

namespace RtpStack.Audio
{
    public class EchoBufferOld
    {
        private int _maxCapacity;

        private Queue<Array> _packetsQueue;

        public void PushPacket(Array packet)
        {
            // Checked before enqueuing, so the queue can hold max_capacity + 1 packets. With a
            // capacity of 3, a fourth push finds 3 and keeps all; a fifth finds 4, drops the
            // oldest and ends at 4 again.
            if (_packetsQueue.Count > _maxCapacity)
            {
                //освободимся от устаревших пакетов данных
                _packetsQueue.Dequeue();
            }

            _packetsQueue.Enqueue(packet);
        }

        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        public Array PopPacket()
        {
            if (_packetsQueue.Count > 0)
            {
                return _packetsQueue.Dequeue();
            }

            return null;
        }

        public EchoBufferOld(int max_capacity)
        {
            _maxCapacity = max_capacity;
            _packetsQueue = new Queue<Array>(_maxCapacity);
        }
    }

    public class EchoBuffer
    {
        private Array _packet = null;

        public void PushPacket(Array packet)
        {
            _packet = packet;
        }

        /// <summary>
        /// Does not clear the slot, so the same packet comes back until the next push; returns null
        /// before the first push.
        /// </summary>
        public Array PopPacket()
        {
            return _packet;
        }

        public EchoBuffer()
        {
            _packet = null;
        }
    }
}
