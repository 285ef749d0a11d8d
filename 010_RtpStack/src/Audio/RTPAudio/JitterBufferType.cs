/*
 * Selects a jitter buffer variant; Null is zero, so it is the enum's default.
 */
namespace RtpStack.Audio.RTPAudio
{
    public enum JitterBufferType
    {
        Null = 0,
        NullForTransmitterNodes = 1,
        Simple = 2,
        SimpleWithZeroFilling = 3,
        AlmostReal = 4,
    }
}
