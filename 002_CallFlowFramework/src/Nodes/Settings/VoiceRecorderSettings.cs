/*
 * Settings for the VoiceRecorder talk. They store the output file name and three flags, none
 * checked: measure the first packet time, skip DTMF, skip silence. A timeout is not an error, and
 * the AlmostReal jitter buffer is used.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class VoiceRecorderSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.VoiceRecorder; } }
        /// <summary>
        /// False, so the recording is expected to run until the timeout, and reaching it is normal
        /// completion.
        /// </summary>
        public override bool TreatTimeoutAsError { get { return false; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string FileName { get; private set; }
        public bool MeasureFirstPacketTime { get; private set; }
        public bool SkipDTMF { get; private set; }
        public bool SkipSilence { get; private set; }

        public VoiceRecorderSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name, bool measure_first_packet_time, bool skip_dtmf, bool skip_silence)
            : base(call_name, ctx, timeout)
        {
            // The file name is not checked for null or empty values.
            FileName = file_name;
            MeasureFirstPacketTime = measure_first_packet_time;
            SkipDTMF = skip_dtmf;
            SkipSilence = skip_silence;

        }
    }
}
