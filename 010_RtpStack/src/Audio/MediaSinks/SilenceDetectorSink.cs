using System;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace RtpStack.Audio.MediaSinks
{
    /// <summary>
    /// Detects silence in audio stream.
    /// </summary>
    public class SilenceDetectorSink : AudioSinkBase
    {
        /// <summary>
        /// The length is given in milliseconds and only turned into a sample count once the
        /// sampling rate is known.
        /// </summary>
        private int _minSilenceLenMs;
        private int _minSilenceLen;
        private int _silenceThreshold;
        private int _curSilenceLen;
        private bool _neverStop;

        /// <summary>
        /// Occurs when silence detected
        /// </summary>
        public event EventHandler SilenceDetected = delegate { };

        /// <summary>
        /// Realization of abstract method
        /// </summary>
        /// <param name="samples">Audio samples (energy only analysis)</param>
        public override bool HandleSamples(Array samples)
        {
            bool silence_detected = false;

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

                    // Compares the mean absolute amplitude with the threshold without dividing:
                    // sum <= threshold * count. Example: a threshold of 327 over 160 samples
                    // allows a sum of up to 52320.
                    if (sum <= _silenceThreshold * samples.Length)
                    {
                        // Silence accumulates in samples, not packets, so it matches
                        // _minSilenceLen, which is also in samples.
                        _curSilenceLen += s.Length;
                    }
                    else
                    {
                        _curSilenceLen = 0;
                    }
                }

                // The return value reports silence even when _neverStop keeps the sink running, so
                // callers can poll it frame by frame.
                silence_detected = _curSilenceLen > _minSilenceLen;

                // A zero minimum length, which is the value before SetStartCondition runs, never
                // stops the sink.
                if ((_neverStop == false) && (_minSilenceLen > 0) && (_curSilenceLen > _minSilenceLen))
                {
                    // Cleared before the events are queued, so later calls do nothing and the
                    // events are queued only once.
                    IsStarted = false;

                    Dispatcher.BeginInvoke(() => SilenceDetected.Raise(this));
                    RaiseSinkStoppedOnDispatcher(true, "Silence detected");
                }
            }

            return silence_detected;
        }

        /// <summary>
        /// Starts detect silence
        /// </summary>
        public void StartDetecting()
        {
            _curSilenceLen = 0;
            IsStarted = true;
        }

        /// <summary>
        /// Realization of virtual method
        /// </summary>
        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            // Converts milliseconds to samples. Example: 500 ms at 8000 Hz gives 4000 samples.
            _minSilenceLen = _minSilenceLenMs * ((start_conditions as AudioChannelStartCondition).SamplingRate) / 1000;
        }

        /// <summary>
        /// Creates SilenceDetectorSink instance
        /// </summary>
        /// <param name="min_silence_len_ms">Silence length in ms to generate "silence detected" event</param>
        /// <param name="silence_threshold_coef">Silence threshold coefficient (ranged from 0.0 to 1.0)</param>
        /// <param name="dispatcher">Dispatcher to call events from</param>
        /// <param name="never_stop">To keep sink running after silence is detected</param>
        public SilenceDetectorSink(int min_silence_len_ms, double silence_threshold_coef, IDispatcher dispatcher, bool never_stop) : base(dispatcher)
        {
            _minSilenceLenMs = min_silence_len_ms;
            // Scales the 0.0 to 1.0 coefficient to the 16-bit amplitude range. Example: 0.01 gives
            // 327.
            _silenceThreshold = (short)(silence_threshold_coef * short.MaxValue);

            _curSilenceLen = 0;
            _neverStop = never_stop;
        }
    }
}
