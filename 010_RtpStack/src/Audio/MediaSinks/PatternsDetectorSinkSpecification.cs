/*
 * Builds PatternsDetectorSink instances from one of two configurations: a list of pattern file
 * names with lengths and steps in milliseconds, or a ready PatternDetectorParams object. The
 * constructor used determines which fields are set. CreateSink uses the params path whenever a
 * PatternDetectorParams was stored, and the file-name path otherwise. Each call returns a new
 * sink, while a stored params object is shared by every sink this specification creates.
 */
using System;
using System.Collections.Generic;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using NAudio.Wave;
using SoundFingerprinting.Command;
using SoundFingerprinting.Configuration;

namespace RtpStack.Audio.MediaSinks
{
    public class PatternsDetectorSinkSpecification : IMediaSinkSpecification
    {
        private List<String> _patternFileNames;
        private Int32 _signalFingerprintLenMs;
        private Int32 _fingerprintHashingStepMs;
        private Int32 _etalonStepMs;
        private Double _detectThresholdCoef;
        private IDispatcher _dispatcher;
        private PatternDetectorParams _patternDetectorParams;

        public IMediaSink CreateSink()
        {
            // With no params stored, the file-name constructor is used; it receives null and zero
            // values if this specification was built through the object constructor.
            if (_patternDetectorParams == null)
            {
                return new PatternsDetectorSink(_patternFileNames, 
                    _signalFingerprintLenMs, 
                    _fingerprintHashingStepMs, 
                    _etalonStepMs, 
                    _detectThresholdCoef, 
                    _dispatcher);
            }
            else
            {
                return new PatternsDetectorSink(_patternDetectorParams, _detectThresholdCoef, _dispatcher);
            }
        }

        public PatternsDetectorSinkSpecification(List<String> pattern_file_names, 
            Int32 signal_fingerprint_len_ms, 
            Int32 fingerprint_hashing_step_ms, 
            Int32 etalon_step_ms, 
            Double detect_threshold_coef, 
            IDispatcher dispatcher)
        {
            _patternFileNames = pattern_file_names;
            _signalFingerprintLenMs = signal_fingerprint_len_ms;
            _fingerprintHashingStepMs = fingerprint_hashing_step_ms;
            _etalonStepMs = etalon_step_ms;
            _detectThresholdCoef = detect_threshold_coef;
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// The argument is cast with "as", so null or any other type leaves _patternDetectorParams
        /// null, and CreateSink then falls back to the file-name path.
        /// </summary>
        public PatternsDetectorSinkSpecification(object pattern_detector_params, Double detect_threshold_coef, IDispatcher dispatcher)
        {
            _patternDetectorParams = pattern_detector_params as PatternDetectorParams;
            _detectThresholdCoef = detect_threshold_coef;
            _dispatcher = dispatcher;
        }
    }
}
