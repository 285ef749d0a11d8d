/*
 * Names each kind of talk node; every TalkSettings subclass reports one of these, for example
 * DTMFDetector or WaitForPrompts.
 */
namespace CallFlowFramework.Factories
{
    public enum TalkType
    {
        Echo,
        RTTTest,
        PESQMark,
        CrossPESQMark,
        WaitForPrompt,
        WaitForPrompt2,
        WaitForPrompts,
        WaitForSilence,
        WaitForSound,
        WaitForAudio,
        DTMFSender,
        DTMFDetector,
        TextToSpeech,
        VoiceSender,
        VoiceRecorder,
        AudioPlayer
    }
}
