/*
 * Stores sound-detector settings and builds a new SoundDetectorSink from them on each CreateSink
 * call.
 */
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSinks
{
    public class SoundDetectorSinkSpecification : IMediaSinkSpecification
    {
        private int _minSoundLenMs;
        private double _soundThresholdCoef;
        private IDispatcher _dispatcher;
        private bool _neverStop;

        public IMediaSink CreateSink()
        {
            return new SoundDetectorSink(_minSoundLenMs, _soundThresholdCoef, _dispatcher, _neverStop);
        }

        public SoundDetectorSinkSpecification(int min_sound_len_ms, double sound_threshold_coef, IDispatcher dispatcher, bool never_stop = false)
        {
            // Kept in milliseconds; the sink converts it to samples only when it gets start
            // conditions, e.g. 200 ms at 8000 Hz gives 1600 samples.
            _minSoundLenMs = min_sound_len_ms;
            _soundThresholdCoef = sound_threshold_coef;
            _dispatcher = dispatcher;
            _neverStop = never_stop;
        }
    }
}
