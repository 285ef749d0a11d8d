/*
 * Stores silence-detector settings and builds a new SilenceDetectorSink from them on each
 * CreateSink call, so every sink starts its own silence count.
 */
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSinks
{
    public class SilenceDetectorSinkSpecification : IMediaSinkSpecification
    {
        private int _minSilenceLenMs;
        private double _silenceThresholdCoef;
        private IDispatcher _dispatcher;
        private bool _neverStop;

        public IMediaSink CreateSink()
        {
            return new SilenceDetectorSink(_minSilenceLenMs, _silenceThresholdCoef, _dispatcher, _neverStop);
        }

        public SilenceDetectorSinkSpecification(int min_silence_len_ms, double silence_threshold_coef, IDispatcher dispatcher, bool never_stop = false)
        {
            _minSilenceLenMs = min_silence_len_ms;
            // Passed through unchanged; the sink multiplies it by short.MaxValue to get a
            // per-sample amplitude threshold, e.g. 0.01 gives 327.
            _silenceThresholdCoef = silence_threshold_coef;
            _dispatcher = dispatcher;
            _neverStop = never_stop;
        }
    }
}
