using System;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace RtpStack.Audio.MediaSinks
{
    /// <summary>
    /// Detects sound in audio stream
    /// </summary>
    public class SoundDetectorSink : AudioSinkBase
    {
        /// <summary>
        /// _curSoundLen is reset when detection starts but is never read by the detection logic.
        /// </summary>
        private int _minSoundLenMs;
        private int _minSoundLen;
        private int _soundThreshold;
        private int _curSoundLen;
        private bool _neverStop;

        private int _threshold;
        private int _floatingSum;
        private int[] _packetSums;
        private int _packetSumsPos;

        /// <summary>
        /// Occurs when sound detected
        /// </summary>
        public event EventHandler SoundDetected = delegate { };

        /// <summary>
        /// Realization of abstract method
        /// </summary>
        /// <param name="samples">Audio samples</param>
        public override bool HandleSamples(Array samples)
        {
            bool sound_detected = false;

            if (IsStarted)
            {
                if (samples is short[])
                {
                    short[] s = samples as short[];
                    int sum = 0;

                    for (int i = 0; i < s.Length; i++)
                    {
                        sum += Math.Abs((int)s[i]);
                    }

                    // Keeps a running sum over the ring of recent packet sums: the oldest packet's
                    // sum is subtracted and the newest one added.
                    _floatingSum -= _packetSums[_packetSumsPos];
                    _packetSums[_packetSumsPos] = sum;
                    _floatingSum += _packetSums[_packetSumsPos];

                    // The ring index wraps around. A zero-length _packetSums, which happens when
                    // the minimum sound length is shorter than one frame, would make this a
                    // division by zero.
                    _packetSumsPos = (_packetSumsPos + 1) % _packetSums.Length;
                }

                // The threshold is _minSoundLen * _soundThreshold, so the whole window must reach
                // the mean amplitude on average.
                sound_detected = _floatingSum >= _threshold;

                // The last three packets must each be loud on their own as well, so one short
                // burst inside the window does not count as sound. When _packetSums holds fewer
                // than three entries, only the entries it holds are checked.
                for (int i = 1; i < 4 && i <= _packetSums.Length; i++)
                {
                    sound_detected =  sound_detected && !(_packetSums[(_packetSumsPos + _packetSums.Length - i) % _packetSums.Length] < _soundThreshold * samples.Length);
                }

                if ((_neverStop == false) && (_minSoundLen > 0))
                {
                    if (sound_detected)
                    {
                        IsStarted = false;

                        Dispatcher.BeginInvoke(() => SoundDetected.Raise(this));
                        RaiseSinkStoppedOnDispatcher(true, "Sound detected");
                    }
                }
            }

            return sound_detected;
        }

        /// <summary>
        /// Starts detect sound
        /// </summary>
        public void StartDetecting()
        {
            _curSoundLen = 0;
            IsStarted = true;
        }

        /// <summary>
        /// Realization of virtual method
        /// </summary>
        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            // Converts milliseconds to samples. Example: 300 ms at 8000 Hz gives 2400 samples.
            _minSoundLen = _minSoundLenMs * ((start_conditions as AudioChannelStartCondition).SamplingRate) / 1000;
            // The ring holds one sum per frame in the window. Example: 2400 samples with 20 ms
            // frames (160 samples each) gives 15 entries.
            _packetSums = new int[_minSoundLen / ((start_conditions as AudioChannelStartCondition).FrameSizeMs * ((start_conditions as AudioChannelStartCondition).SamplingRate) / 1000)];
            _threshold = _minSoundLen * _soundThreshold;
        }

        /// <summary>
        /// Creates SoundDetectorSink instance
        /// </summary>
        /// <param name="min_sound_len_ms">Sound length in ms to generate "sound detected" event</param>
        /// <param name="sound_threshold_coef">Sound threshold coefficient (ranged from 0.0 to 1.0)</param>
        /// <param name="dispatcher">Dispatcher to call events from</param>
        /// <param name="never_stop">To keep sink running after sound is detected</param>
        public SoundDetectorSink(int min_sound_len_ms, double sound_threshold_coef, IDispatcher dispatcher, bool never_stop) : base(dispatcher)
        {
            _minSoundLenMs = min_sound_len_ms;
            _soundThreshold = (short)(sound_threshold_coef * short.MaxValue);

            _curSoundLen = 0;
            _neverStop = never_stop;
        }
    }
}
