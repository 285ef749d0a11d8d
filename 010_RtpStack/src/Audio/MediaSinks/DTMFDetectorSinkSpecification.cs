/*
 * Stores DTMF detection settings and builds a new DTMFDetectorSink from them on each CreateSink
 * call, so each sink has its own detector state.
 */
using System;
using BuildingBlocksForThreadedDesigns;
using RtpStack.Audio;

namespace RtpStack.Audio.MediaSinks
{
    public class DTMFDetectorSinkSpecification : IMediaSinkSpecification
    {
        private IDispatcher _dispatcher;

        private TimeSpan _gapMaxDuration;
        private double _silenceThreshold;
        private TimeSpan _digitMinDuration;
        private TimeSpan _digitMaxDuration;
        private double _snThreshold;
        private double _enterThresholCoef;
        private double _leaveThresholCoef;

        private bool _neverStop;

        public IMediaSink CreateSink()
        {
            return new DTMFDetectorSink(_dispatcher, _gapMaxDuration, _silenceThreshold, _digitMinDuration, _digitMaxDuration, _snThreshold, _enterThresholCoef, _leaveThresholCoef, _neverStop);
        }
        
        /// <summary>
        /// Defaults: 60 s maximum gap, 38 dB silence level, 100 to 5000 ms digit length, 6 dB
        /// signal to noise, enter 0.8 and leave 0.7. Because they are passed explicitly, they take
        /// effect in place of DTMFDetector's own defaults of 20 dB and 0.6.
        /// </summary>
        public DTMFDetectorSinkSpecification(IDispatcher dispatcher, bool never_stop = false)
            :this(dispatcher, TimeSpan.FromMilliseconds(60000), 38.0, 
            TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(5000),
            6.0, 0.8, 0.7, never_stop)
        {
        }

        public DTMFDetectorSinkSpecification( 
            IDispatcher dispatcher,
            TimeSpan gap_max_duration, double silence_threshold_dB,
            TimeSpan digit_min_duration, TimeSpan digit_max_duration,
            double sn_threshold_dB, double enter_threshol_coef, double leave_threshol_coef, bool never_stop )
        {
            _dispatcher = dispatcher;
            _gapMaxDuration = gap_max_duration;
            _silenceThreshold = silence_threshold_dB;
            _digitMinDuration = digit_min_duration;
            _digitMaxDuration = digit_max_duration;
            _snThreshold = sn_threshold_dB;
            _enterThresholCoef = enter_threshol_coef;
            _leaveThresholCoef = leave_threshol_coef;
            _neverStop = never_stop;
        }
    }
}
