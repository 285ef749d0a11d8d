/*
 * The constructor only copies its six arguments into fields, and CreateSink passes them back in
 * the same order to PatternDetectorSink, which wraps the file name in a one-item list for
 * PatternsDetectorSink.
 */
using System;
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSinks
{
    /// <summary>
    /// Holds the settings for a PatternDetectorSink so that each CreateSink call returns a new
    /// detector.
    /// </summary>
    public class PatternDetectorSinkSpecification : IMediaSinkSpecification
    {
        private String _patternFileName;
        private Int32 _signalFingerprintLenMs;
        private Int32 _fingerprintHashingStepMs;
        private Int32 _etalonStepMs;
        private Double _detectThresholdCoef;
        private IDispatcher _dispatcher;

        /// <summary>
        /// The same dispatcher instance goes to every sink made here, so they all raise their
        /// events through it.
        /// </summary>
        public IMediaSink CreateSink()
        {
            return new PatternDetectorSink(_patternFileName, _signalFingerprintLenMs, _fingerprintHashingStepMs,
                _etalonStepMs, _detectThresholdCoef, _dispatcher);
        }

        /// <summary>
        /// Millisecond lengths stay as given; a sink turns them into sample counts later, once
        /// SetStartCondition supplies the sampling rate.
        /// </summary>
        public PatternDetectorSinkSpecification(String pattern_file_name, Int32 signal_fingerprint_len_ms, Int32 fingerprint_hashing_step_ms,
            Int32 etalon_step_ms, Double detect_threshold_coef, IDispatcher dispatcher)
        {
            _patternFileName = pattern_file_name;
            _signalFingerprintLenMs = signal_fingerprint_len_ms;
            _fingerprintHashingStepMs = fingerprint_hashing_step_ms;
            _etalonStepMs = etalon_step_ms;
            _detectThresholdCoef = detect_threshold_coef;
            _dispatcher = dispatcher;
        }
    }
}
