// Stand-in for System.Speech.AudioFormat (System.Speech is absent on Mono): only the audio format
// types that the callers name.
namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample
    {
        Eight = 8,
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1,
        Stereo = 2
    }

    /// <summary>
    /// Format of the raw PCM that the synthesizer writes to an output stream.
    /// </summary>
    public class SpeechAudioFormatInfo
    {
        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int ChannelCount { get; private set; }

        public SpeechAudioFormatInfo(int samples_per_second, AudioBitsPerSample bits_per_sample, AudioChannel channel)
        {
            SamplesPerSecond = samples_per_second;
            BitsPerSample = (int)bits_per_sample;
            ChannelCount = (int)channel;
        }
    }
}
