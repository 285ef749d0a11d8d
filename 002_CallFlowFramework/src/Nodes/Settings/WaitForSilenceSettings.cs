/*
 * Settings for the WaitForSilence talk. They hold the file to record and the length of silence to
 * wait for. The AlmostReal jitter buffer is used, and the timeout is an error.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class WaitForSilenceSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.WaitForSilence; } }
        public override bool TreatTimeoutAsError { get { return true; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string FileNameToRecord { get; private set; }
        /// <summary>
        /// Not checked against the timeout; a value longer than the timeout is accepted here.
        /// </summary>
        public TimeSpan SilenceDuration { get; private set; }

        public WaitForSilenceSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, TimeSpan silence_duration)
            : base(call_name, ctx, timeout)
        {
            FileNameToRecord = file_name_to_record;
            SilenceDuration = silence_duration;
        }        
    }
}
