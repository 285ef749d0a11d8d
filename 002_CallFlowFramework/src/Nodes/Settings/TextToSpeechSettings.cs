/*
 * Settings for the TextToSpeech talk. They hold the text, the voice name, the rate and the volume,
 * use the AlmostReal jitter buffer and count a timeout as an error.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class TextToSpeechSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.TextToSpeech; } }
        public override bool TreatTimeoutAsError { get { return true; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string Text { get; private set; }
        public string VoiceName { get; private set; }
        /// <summary>
        /// Rate and Volume are stored as given; no range is enforced here.
        /// </summary>
        public int Rate { get; private set; }
        public int Volume { get; private set; }

        public TextToSpeechSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string text, string voice_name, int rate, int volume)
            : base(call_name, ctx, timeout)
        {
            // Text and VoiceName are not checked for null or empty values.
            Text = text;
            VoiceName = voice_name;
            Rate = rate;
            Volume = volume;
        }        
    }
}
