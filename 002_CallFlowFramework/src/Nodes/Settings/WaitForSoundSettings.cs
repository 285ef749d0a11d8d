/*
 * Settings for the WaitForSound talk. They hold the file to record and the length of sound to wait
 * for. The AlmostReal jitter buffer is used, and a timeout counts as an error.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class WaitForSoundSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.WaitForSound; } }
        public override bool TreatTimeoutAsError { get { return true; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string FileNameToRecord { get; private set; }
        /// <summary>
        /// Stored as given; zero or negative values are not rejected.
        /// </summary>
        public TimeSpan SoundDuration { get; private set; }
        
        public WaitForSoundSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, TimeSpan sound_duration)
            : base(call_name, ctx, timeout)
        {
            FileNameToRecord = file_name_to_record;
            SoundDuration = sound_duration;
        }        
    }
}
