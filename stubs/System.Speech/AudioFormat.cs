// Stand-in for System.Speech.AudioFormat (System.Speech is absent on Mono): only the audio format
// types that the callers name.
namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample
    {
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1
    }

    /// <summary>
    /// Format of the raw PCM that the synthesizer writes to an output stream: 16-bit mono (the only
    /// one the callers ask for) at the given rate.
    /// </summary>
    public class SpeechAudioFormatInfo
    {
        internal int SamplesPerSecond { get; private set; }

        public SpeechAudioFormatInfo(int samples_per_second, AudioBitsPerSample bits_per_sample, AudioChannel channel)
        {
            SamplesPerSecond = samples_per_second;
        }
    }
}
