/*
 * Settings for the WaitForPrompt talk, with a record file, a pattern file and a percentage
 * threshold. A timeout counts as an error, and the AlmostReal jitter buffer is used.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class WaitForPromptSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.WaitForPrompt; } }
        public override bool TreatTimeoutAsError { get { return true; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string FileNameToRecord { get; private set; }
        public string PatternFileName { get; private set; }
        /// <summary>
        /// Stored unchecked; no 0–100 range is enforced here.
        /// </summary>
        public int ThresholdPercent { get; private set; }

        public WaitForPromptSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string pattern_file_name, int threshold_percent)
            : base(call_name, ctx, timeout)
        {
            // File names may be null or empty; nothing here rejects them.
            FileNameToRecord = file_name_to_record;
            PatternFileName = pattern_file_name;
            ThresholdPercent = threshold_percent;
        }        
    }
}
