using System;
using System.Collections.Generic;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    /// <summary>
    /// The serialized structure for state setting of Waiting For Prompts node
    /// </summary>
    [Serializable]
    public class WaitForPromptsSettings : TalkSettings
    {
        /// <summary>
        /// Name of wav file to record wav file
        /// </summary>
        public string FileNameToRecord { get; private set; }
        /// <summary>
        /// List of pattern files for etalon wav  signal
        /// </summary>
        public List<string> PatternFileNames { get; private set; }
        /// <summary>
        /// Fingerprint length in Ms
        /// </summary>
        public int SignalFingerprintLenMs { get; private set; }
        /// <summary>
        /// Hashing step in Ms
        /// </summary>
        public int FingerprintHashingStepMs { get; private set; }
        /// <summary>
        /// Etalon forming step in Ms
        /// </summary>
        public int EtalonStepMs { get; private set; }
        /// <summary>
        /// Similarity percent to use match length to reduce comparing effort
        /// </summary>
        public int ThresholdPercent { get; private set; }
        /// <summary>
        /// Class stored parameters for different pattern detector
        /// </summary>
        public object PatternDetectorParameters { get; set; }

        /// <summary>
        /// Same fixed AlmostReal buffer and error-on-timeout behavior as the DTMF detector
        /// settings.
        /// </summary>
        public override RTPAudio.JitterBufferType JitterBufferType
        {
            get
            {
                return RTPAudio.JitterBufferType.AlmostReal;
            }
        }
        public override CallFlowFramework.Factories.TalkType TalkType
        {
            get
            {
                return CallFlowFramework.Factories.TalkType.WaitForPrompts;
            }
        }
        public override bool TreatTimeoutAsError
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Constructor for standard waiting for promts node
        /// </summary>
        /// <param name="call_name"></param>
        /// <param name="ctx"></param>
        /// <param name="timeout"></param>
        /// <param name="file_name_to_record"></param>
        /// <param name="pattern_file_names"></param>
        /// <param name="signal_fingerprint_len_ms"></param>
        /// <param name="fingerprint_hashing_step_ms"></param>
        /// <param name="etalon_step_ms"></param>
        /// <param name="threshold_percent"></param>
        public WaitForPromptsSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record,
            List<string> pattern_file_names,
            int threshold_percent,
            int signal_fingerprint_len_ms = 0, int fingerprint_hashing_step_ms = 0, int etalon_step_ms = 16) :base(call_name,ctx,timeout)
        {
            // A List<string> argument, or a plain null, binds to this overload because
            // List<string> is more specific than object. This overload leaves
            // PatternDetectorParameters null. The list is kept by reference, so later changes by
            // the caller show here. Defaults: fingerprint length 0, hashing step 0, etalon step 16
            // ms.
            FileNameToRecord = file_name_to_record;
            PatternFileNames = pattern_file_names;
            SignalFingerprintLenMs = signal_fingerprint_len_ms;
            FingerprintHashingStepMs = fingerprint_hashing_step_ms;
            EtalonStepMs = etalon_step_ms;
            ThresholdPercent = threshold_percent;
        }
        /// <summary>
        /// Constructor for non standard waiting for promts node
        /// </summary>
        /// <param name="call_name"></param>
        /// <param name="ctx"></param>
        /// <param name="timeout"></param>
        /// <param name="file_name_to_record"></param>
        /// <param name="pattern_detector_params"></param>
        /// <param name="signal_fingerprint_len_ms"></param>
        /// <param name="fingerprint_hashing_step_ms"></param>
        /// <param name="etalon_step_ms"></param>
        /// <param name="threshold_percent"></param>
        public WaitForPromptsSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record,
            object pattern_detector_params,
            int threshold_percent,
            int signal_fingerprint_len_ms = 0, int fingerprint_hashing_step_ms = 0, int etalon_step_ms = 16)
            : base(call_name, ctx, timeout)
        {
            // This overload leaves PatternFileNames null, so each constructor sets only one of the
            // two pattern sources.
            FileNameToRecord = file_name_to_record;
            // Declared as object, so with TypeNameHandling.Auto its runtime type is written as
            // $type. Unlike the other properties it has a public setter and can be replaced after
            // construction.
            PatternDetectorParameters = pattern_detector_params;
            SignalFingerprintLenMs = signal_fingerprint_len_ms;
            FingerprintHashingStepMs = fingerprint_hashing_step_ms;
            EtalonStepMs = etalon_step_ms;
            ThresholdPercent = threshold_percent;
        }
    }

}
