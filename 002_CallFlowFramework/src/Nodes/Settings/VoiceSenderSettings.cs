using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    /// <summary>
    /// Settings for playing a file into the call. The timeout is not an error here, so playback
    /// simply ends on time. It is paired with the almost-real (adaptive) jitter buffer.
    /// </summary>
    [Serializable]
    public class VoiceSenderSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.VoiceSender; } }
        public override bool TreatTimeoutAsError { get { return false; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string FileName { get; private set; }
        public bool LoopPlayback { get; private set; }        

        public VoiceSenderSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name, bool loop_playback)
            : base(call_name, ctx, timeout)
        {
            FileName = file_name;
            LoopPlayback = loop_playback;
        }        
    }
}
