/*
 * Plays incoming 16-bit blocks through NAudio: HandleSamples copies each block into a
 * BufferedWaveProvider that a WaveOut reads. SetStartCondition must run first, to size the copy
 * buffer and prime the player with silence. StartPlaying then starts output and marks the sink
 * started.
 */
using System;
using NAudio.Wave;
using Logging;
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSinks
{
    public class AudioPlayerSink : AudioSinkBase
    {
        private const int _silencePacketsCount = 20;

        /// <summary>
        /// Output format is fixed at 8000 Hz, 16-bit mono; the frame length from the start
        /// condition does not change it.
        /// </summary>
        WaveFormat _waveFormat = new WaveFormat(8000, 16, 1);

        BufferedWaveProvider _bufferedWaveProvider;
        WaveOut _waveOut;

        int _frameLen;

        byte[] _byteBuff;

        /// <summary>
        /// Copies _frameLen 16-bit samples as bytes, so the array must hold at least that many. It
        /// buffers them even before StartPlaying, and returns whether playback has started.
        /// </summary>
        public override bool HandleSamples( Array samples )
        {
            Buffer.BlockCopy(samples, 0, _byteBuff, 0, _frameLen * sizeof(short));
            _bufferedWaveProvider.AddSamples(_byteBuff, 0, _frameLen * sizeof(short));

            return IsStarted;
        }

        public void StartPlaying()
        {
            _waveOut.Play();
            IsStarted = true;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            _frameLen = (start_conditions as AudioChannelStartCondition).FrameSizeMs * (start_conditions as AudioChannelStartCondition).SamplingRate / 1000;
            _byteBuff = new byte[_frameLen * sizeof(short)];

            // Primes the buffer with _frameLen * 20 zero bytes; with 20 ms frames at 8000 Hz that
            // is 3200 bytes, 1600 samples, or 200 ms of silence.
            _bufferedWaveProvider.AddSamples(new byte[_frameLen * _silencePacketsCount], 0, _frameLen * _silencePacketsCount);
        }

        public override void Close()
        {
            // Only a started sink stops the output and raises SinkStopped through the base class.
            if (IsStarted)
            {
                _waveOut.Stop();
                base.Close();
            }
        }

        public AudioPlayerSink(IDispatcher dispatcher)
            : base(dispatcher)
        {
            _bufferedWaveProvider = new BufferedWaveProvider(_waveFormat);
            // Capacity in bytes: 800000 bytes at 16000 bytes per second is 50 seconds of audio.
            _bufferedWaveProvider.BufferLength = 800000;
            _waveOut = new WaveOut();
            _waveOut.Init(_bufferedWaveProvider);
        }
    }
}
