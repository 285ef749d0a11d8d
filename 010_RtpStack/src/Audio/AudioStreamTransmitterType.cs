/*
 * Lists the transmitter pipeline kinds; Null is zero, so it is the enum's default value.
 */
namespace RtpStack.Audio
{
    public enum AudioStreamTransmitterType
    {
        Null = 0,
        FileSender = 1,
        SilenceSender = 2,
        DTMFSender = 3,
        VoiceQualityAnalyser = 4,
    }

}
