using System;
using System.Collections.Generic;
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSinks
{
    /// <summary>
    /// Detects one pattern read from a WAV file: a PatternsDetectorSink with a single pattern.
    /// </summary>
    public class PatternDetectorSink : PatternsDetectorSink
    {
        public PatternDetectorSink(String pattern_file_name, Int32 signal_fingerprint_len_ms, Int32 fingerprint_hashing_step_ms,
            Int32 etalon_step_ms, Double detect_threshold_coef, IDispatcher dispatcher)
            : base(new List<String> { pattern_file_name }, signal_fingerprint_len_ms, fingerprint_hashing_step_ms,
                  etalon_step_ms, detect_threshold_coef, dispatcher)
        {
        }
    }
}
