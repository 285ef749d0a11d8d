/*
 * Serves a wave file's samples as fixed-size packets that loop forever. The constructor loads all
 * samples, SetStartCondition sizes a packet from the sampling rate and frame length, and each read
 * or skip advances a position that wraps at the last whole packet.
 */
using System;
using NAudio.Wave;
using RtpStack.Audio.RTPAudio;
using DSP_CLR;

namespace RtpStack.Audio.MediaSource
{
    [Obsolete("Under reconstruction. Use FirstPassEncodingFileSenderSource instead.", true)]
    //
    // Lets read file with wave and send it
    //
    public class FileSenderSource : IMediaSource
    {
        short[] _data; // Audio data
        int _pos; // Next data portion position
        int _packetDataLen; // Packet data len in samples

        public bool IsStarted { get; private set; }
        public bool IsDataPrecoded { get { return false; } }

        public event EventHandler<SinkSourceStoppedEventArgs> SourceStopped = delegate {};

        public Array GetSamples()
        {
            short[] p = new short[_packetDataLen];
            Array.Copy(_data, _pos, p, 0, _packetDataLen);
            _pos += _packetDataLen;
            // Wrapping at the largest multiple of the packet length drops the trailing partial
            // packet. With 1000 samples and 160-sample packets the wrap is at 960, so position 800
            // advances to 960 and becomes 0.
            _pos %= _data.Length / _packetDataLen * _packetDataLen;

            return p;
        }
        public void GetSamples(out Array data, out int pos)
        {
            data = _data;
            pos = _pos;
            _pos += _packetDataLen;
            _pos %= _data.Length / _packetDataLen * _packetDataLen;
        }
        public void Skip(int packets_count)
        {
            _pos += packets_count * _packetDataLen;
            _pos %= _data.Length / _packetDataLen * _packetDataLen;
        }
        public void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            AudioChannelStartCondition asc = start_conditions as AudioChannelStartCondition;
            _packetDataLen = asc.SamplingRate * asc.FrameSizeMs / 1000;

            // A zero packet length, e.g. from a 0 ms frame, leaves the source unstarted; the wrap
            // arithmetic would divide by zero with it.
            if (_packetDataLen > 0)
            {
                IsStarted = true;
            }
        }

        public void Close()
        {
        }

        public FileSenderSource(string file_name, int sampling_rate)
        {
            WaveReader wr = new WaveReader(file_name, sampling_rate);
            _data = wr.Data;

            _pos = 0;
            IsStarted = false;
        }
    }
}
