/*
 * Holds the settings an audio channel is started with: codec, frame length in milliseconds,
 * sampling rate and remote endpoint. The receiver multiplies the rate by the frame length and
 * divides by 1000 to get samples per frame, for example 8000 Hz and 20 ms give 160.
 */
using System.Net;

namespace RtpStack.Audio
{
    public class AudioChannelStartCondition : IMediaChannelStartCondition
    {
        public AudioCodec         Codec        { get; private set; }
        public int                FrameSizeMs  { get; private set; }
        public int                SamplingRate { get; private set; }
        public IPEndPoint         RemoteEnd    { get; private set; }

        /// <summary>
        /// Copies all four properties, so the copy holds a reference to the same IPEndPoint
        /// instance.
        /// </summary>
        public AudioChannelStartCondition(
            AudioChannelStartCondition audio_channel_start_condition
            )
        {
            RemoteEnd    = audio_channel_start_condition.RemoteEnd;
            Codec        = audio_channel_start_condition.Codec;
            FrameSizeMs  = audio_channel_start_condition.FrameSizeMs;
            SamplingRate = audio_channel_start_condition.SamplingRate;
        }

        public AudioChannelStartCondition(
            AudioCodec codec,
            int        frame_size_ms,
            int        sampling_rate,
            IPEndPoint remote
            )
        {
            RemoteEnd    = remote;
            Codec        = codec;
            FrameSizeMs  = frame_size_ms;
            SamplingRate = sampling_rate;
        }
    }
}
