/*
 * Immutable settings for the WaitForPrompt2 talk. They hold the record file and pattern file
 * names, a match threshold in percent, and three millisecond values for fingerprint length,
 * hashing step and etalon step.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    /// <summary>
    /// Settings for the second prompt-waiting talk; a timeout counts as an error and the almost-real
    /// jitter buffer is used.
    /// </summary>
    [Serializable]
    public class WaitForPrompt2Settings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.WaitForPrompt2; } }
        public override bool TreatTimeoutAsError { get { return true; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string FileNameToRecord { get; private set; }
        public string PatternFileName { get; private set; }
        public int SignalFingerprintLenMs { get; private set; }
        public int FingerprintHashingStepMs { get; private set; }
        public int EtalonStepMs { get; private set; }
        public int ThresholdPercent { get; private set; }            

        /// <summary>
        /// Defaults: fingerprint length 0, hashing step 0, etalon step 16 ms. The threshold has no
        /// default and is stored last, although it comes before the optional parameters. Nothing is
        /// range-checked. A zero is kept as zero, and this class does not replace it with another
        /// value.
        /// </summary>
        public WaitForPrompt2Settings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string pattern_file_name, int threshold_percent, int signal_fingerprint_len_ms = 0, int fingerprint_hashing_step_ms = 0, int etalon_step_ms = 16)
            : base(call_name, ctx, timeout)
        {
            FileNameToRecord = file_name_to_record;
            PatternFileName = pattern_file_name;
            SignalFingerprintLenMs = signal_fingerprint_len_ms;
            FingerprintHashingStepMs = fingerprint_hashing_step_ms;
            EtalonStepMs = etalon_step_ms;
            ThresholdPercent = threshold_percent;            
        }        
    }
}
