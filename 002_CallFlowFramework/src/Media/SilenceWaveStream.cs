/*
 * NAudio wave stream that produces endless silence in the given format: each read fills the
 * requested bytes with zeros and reports all of them as read, so it never signals an end.
 */
using System;
using NAudio.Wave;

namespace CallFlowFramework.Media
{
    class SilenceWaveStream : WaveStream
    {
        private WaveFormat waveFormat;
        private long position;

        public SilenceWaveStream(WaveFormat waveFormat)
        {
            this.waveFormat = waveFormat;
            this.position = 0;
        }

        public override WaveFormat WaveFormat
        {
            get { return waveFormat; }
        }

        public override long Length
        {
            // Reported as Int64.MaxValue so readers treat the stream as having no end.
            get { return Int64.MaxValue; }
        }

        public override long Position
        {
            get { return position; }
            set { position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            Array.Clear(buffer, offset, count);

            // For 8 kHz mono 16-bit audio, a 1600-byte read adds 1600 / 2 / 1 = 800.
            this.position += count / this.WaveFormat.BlockAlign / this.WaveFormat.Channels; // position counts samples

            return count;
        }
    }
}
