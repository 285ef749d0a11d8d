/*
 * Lists the receiver pipeline kinds that serve as the type argument of receiver pipeline
 * factories.
 */
namespace RtpStack.Audio
{
    public enum AudioStreamReceiverType
    {
        Null = 0,
        SimpleHeaderParser = 1,
        FileRecorder = 2,
        PatternCorrelator = 3,
        SilenceDetector = 4,
        VoiceQualityAnalyser = 5,
    }
}
