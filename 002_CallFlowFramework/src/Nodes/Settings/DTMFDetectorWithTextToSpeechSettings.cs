using System;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    /// <summary>
    /// The serialized structure for settings of state of DTMF detector node with TTS
    /// </summary>
    [Serializable]
    public class DTMFDetectorWithTextToSpeechSettings : TalkSettings
    {
        /// <summary>
        /// Name of wav file to record wav file
        /// </summary>
        public string FileNameToRecord { get; private set; }
        /// <summary>
        /// The expected DTMF sequence
        /// </summary>
        public string DetectedSequence { get; private set; }
        /// <summary>
        /// The DTMF detected flag - set true if no DTMF required and skipped
        /// </summary>
        public bool SkipDTMF { get; private set; }
        /// <summary>
        /// Skip silence flag. The flag defines an execution mode - the behavior on the silence detection
        /// </summary>
        public bool SkipSilence { get; private set; }
        /// <summary>
        /// The text to be spoken
        /// </summary>
        public string Text { get; private set; }
        /// <summary>
        /// The voice name for TTS 
        /// </summary>
        public string VoiceName { get; private set; }
        /// <summary>
        /// Rate value of TTS voice
        /// </summary>
        public int Rate { get; private set; }
        /// <summary>
        /// Volume of TTS voice
        /// </summary>
        public int Volume { get; private set; }

        /// <summary>
        /// Fixed by this settings type rather than configurable: this node always asks for the
        /// AlmostReal buffer.
        /// </summary>
        public override RTPAudio.JitterBufferType JitterBufferType
        {
            get
            {
                return RTPAudio.JitterBufferType.AlmostReal;
            }
        }
        /// <summary>
        /// TalkType is computed rather than stored, so it is not a constructor parameter.
        /// </summary>
        public override CallFlowFramework.Factories.TalkType TalkType
        {
            get
            {
                return CallFlowFramework.Factories.TalkType.DTMFDetector;
            }
        }
        /// <summary>
        /// Always true: as TalkSettings describes, a timeout on this node is an error that finishes
        /// the call.
        /// </summary>
        public override bool TreatTimeoutAsError
        {
            get
            {
                return true;
            }
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="call_name"></param>
        /// <param name="ctx"></param>
        /// <param name="timeout"></param>
        /// <param name="file_name_to_record"></param>
        /// <param name="detected_sequence"></param>
        /// <param name="skip_dtmf"></param>
        /// <param name="skip_silence"></param>
        /// <param name="text"></param>
        /// <param name="voice_name"></param>
        /// <param name="rate"></param>
        /// <param name="volume"></param>
        public DTMFDetectorWithTextToSpeechSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record,
            string detected_sequence, bool skip_dtmf, bool skip_silence,
            string text, string voice_name, int rate, int volume)
            : base(call_name, ctx, timeout)
        {
            // Values are stored as given: there is no range check on Rate or Volume, and null
            // strings pass through.
            FileNameToRecord = file_name_to_record;
            DetectedSequence = detected_sequence;
            SkipDTMF = skip_dtmf;
            SkipSilence = skip_silence;
            Text = text;
            VoiceName = voice_name;
            Rate = rate;
            Volume = volume;
        }
    }
}
