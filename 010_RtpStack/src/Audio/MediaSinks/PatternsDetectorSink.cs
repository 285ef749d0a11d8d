using System;
using System.Collections.Generic;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;

namespace RtpStack.Audio.MediaSinks
{
    /// <summary>
    /// Finds which of several patterns (16-bit mono PCM WAV files at the channel rate) arrives. Each
    /// pattern has its own PatternCorrelatorSink fed the same samples; the first one to detect its
    /// pattern stops the sink and names the pattern.
    /// </summary>
    public class PatternsDetectorSink : AudioSinkBase
    {
        private List<String> _patternFileNames;
        private Int32 _signalFingerprintLenMs;
        private Int32 _fingerprintHashingStepMs;
        private Int32 _etalonStepMs;
        private Double _detectThresholdCoef;
        private PatternDetectorParams _patternDetectorParams;
        private List<PatternCorrelatorSink> _correlators;
        private PatternCorrelatorSink _detected;

        public event EventHandler<ValueEventArgs<double>> PatternDetected;

        /// <summary>
        /// Similarity (0..1) of the detected pattern or, while none is detected, the best one seen.
        /// </summary>
        public double MaxSimilarityCoef
        {
            get
            {
                PatternCorrelatorSink best = _best();
                return best == null ? 0 : best.MaxCorrCoef;
            }
        }

        /// <summary>
        /// File name of the pattern that MaxSimilarityCoef belongs to, null before any was seen.
        /// </summary>
        public String MaxSimilarityPattern
        {
            get
            {
                PatternCorrelatorSink best = _best();
                return best == null ? null : _patternDetectorParams.PaternFileNames[_correlators.IndexOf(best)];
            }
        }

        private PatternCorrelatorSink _best()
        {
            if (_detected != null || _correlators == null)
            {
                return _detected;
            }
            PatternCorrelatorSink best = null;
            foreach (var correlator in _correlators)
            {
                if (correlator.MaxCorrCoef > 0 && (best == null || correlator.MaxCorrCoef > best.MaxCorrCoef))
                {
                    best = correlator;
                }
            }
            return best;
        }

        /// <summary>
        /// The correlators search with a fragment of the pattern as long as the signal fingerprint
        /// (hashes count times hashing step); with no fingerprint length they use their default
        /// fragment. The etalon step has no counterpart, since every offset is correlated.
        /// </summary>
        public static PatternDetectorParams PreparePatternDetectorParams(List<string> pattern_file_names, int sampling_rate, int signal_fingerprint_len_ms, int fingerprint_hashing_step_ms, int etalon_step_ms)
        {
            int hashing_step_len = fingerprint_hashing_step_ms * sampling_rate / 1000;
            int hashes_count = fingerprint_hashing_step_ms > 0 ? signal_fingerprint_len_ms / fingerprint_hashing_step_ms : 0;
            return new PatternDetectorParams(pattern_file_names, hashes_count, hashing_step_len, null, null, null);
        }

        public override Boolean HandleSamples(Array samples)
        {
            Boolean unsubscribe = false;
            if (IsStarted)
            {
                foreach (var correlator in _correlators)
                {
                    // A correlator stops itself when it has detected its pattern.
                    if (correlator.HandleSamples(samples) && !correlator.IsStarted)
                    {
                        _detected = correlator;
                        IsStarted = false;
                        double coef = correlator.MaxCorrCoef;
                        Dispatcher.BeginInvoke(() => PatternDetected.Raise(this, new ValueEventArgs<double>(coef)));
                        RaiseSinkStoppedOnDispatcher(true, "Pattern detected");
                        unsubscribe = true;
                        break;
                    }
                }
            }
            return unsubscribe;
        }

        public void StartDetecting()
        {
            foreach (var correlator in _correlators)
            {
                correlator.StartDetecting();
            }
            IsStarted = true;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            base.SetStartCondition(start_conditions);
            if (_patternDetectorParams == null)
            {
                _patternDetectorParams = PreparePatternDetectorParams(_patternFileNames, AudioStartCondition.SamplingRate,
                    _signalFingerprintLenMs, _fingerprintHashingStepMs, _etalonStepMs);
            }
            int fragment_len = _patternDetectorParams.SignalFingerprintHashesCount * _patternDetectorParams.FingerprintHashingStepLen;
            _correlators = new List<PatternCorrelatorSink>();
            _detected = null;
            foreach (var pattern_file_name in _patternDetectorParams.PaternFileNames)
            {
                var correlator = fragment_len > 0
                    ? new PatternCorrelatorSink(pattern_file_name, _detectThresholdCoef, Dispatcher, fragment_len)
                    : new PatternCorrelatorSink(pattern_file_name, _detectThresholdCoef, Dispatcher);
                correlator.SetStartCondition(start_conditions);
                // A channel restarted while detecting goes on detecting, as a PatternCorrelatorSink does.
                if (IsStarted)
                {
                    correlator.StartDetecting();
                }
                _correlators.Add(correlator);
            }
        }

        public PatternsDetectorSink(List<String> pattern_file_names, Int32 signal_fingerprint_len_ms, Int32 fingerprint_hashing_step_ms,
            Int32 etalon_step_ms, Double detect_threshold_coef, IDispatcher dispatcher)
            : base(dispatcher)
        {
            _patternFileNames = pattern_file_names;
            _signalFingerprintLenMs = signal_fingerprint_len_ms;
            _fingerprintHashingStepMs = fingerprint_hashing_step_ms;
            _etalonStepMs = etalon_step_ms;
            _detectThresholdCoef = detect_threshold_coef;
        }

        public PatternsDetectorSink(PatternDetectorParams pattern_detector_params, Double detect_threshold_coef, IDispatcher dispatcher)
            : base(dispatcher)
        {
            _patternDetectorParams = pattern_detector_params;
            _detectThresholdCoef = detect_threshold_coef;
        }
    }
}
