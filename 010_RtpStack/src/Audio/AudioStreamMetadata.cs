/*
 * Describes an audio stream as a list of codecs, which starts empty, plus per-codec defaults for
 * frame length and sampling rate. The defaults sit in two static tables that the static
 * constructor fills once. Every codec listed there defaults to 20 ms frames at 8000 samples per
 * second, which the sinks turn into 160 samples per frame. CreateChannelStartCondition only
 * packages the chosen codec, frame size, rate and destination; it does not check them against the
 * codec list or the defaults.
 */
using System.Collections.Generic;
using System.Net;

namespace RtpStack.Audio
{
    public class AudioStreamMetadata : RtpStack.IMediaStreamMetadata
    {
        /// <summary>
        /// Shared by all instances and only read after the static constructor; a codec missing from
        /// it makes GetDefaultSamplingRateSps throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<AudioCodec, int> _defaultSamplingRateMap = null;

        /// <summary>
        /// Frame lengths in milliseconds, keyed by the same codecs as the sampling-rate table.
        /// </summary>
        private static Dictionary<AudioCodec, int> _defaultFrameSizeMap = null;

        public List<AudioCodec> Codecs { get; private set; }

        static AudioStreamMetadata()
        {
            _defaultFrameSizeMap = new Dictionary<AudioCodec, int>();
            _defaultFrameSizeMap.Add(AudioCodec.G711a, 20);
            _defaultFrameSizeMap.Add(AudioCodec.G711u, 20);
            _defaultFrameSizeMap.Add(AudioCodec.G721, 20);
            _defaultFrameSizeMap.Add(AudioCodec.G722, 20);
            _defaultFrameSizeMap.Add(AudioCodec.G728, 20);
            _defaultFrameSizeMap.Add(AudioCodec.G729, 20);
            _defaultFrameSizeMap.Add(AudioCodec.GSM, 20);
            _defaultFrameSizeMap.Add(AudioCodec.Speex, 20);

            _defaultSamplingRateMap = new Dictionary<AudioCodec, int>();
            _defaultSamplingRateMap.Add(AudioCodec.G711a, 8000);
            _defaultSamplingRateMap.Add(AudioCodec.G711u, 8000);
            _defaultSamplingRateMap.Add(AudioCodec.G721, 8000);
            _defaultSamplingRateMap.Add(AudioCodec.G722, 8000);
            _defaultSamplingRateMap.Add(AudioCodec.G728, 8000);
            _defaultSamplingRateMap.Add(AudioCodec.G729, 8000);
            _defaultSamplingRateMap.Add(AudioCodec.GSM, 8000);
            _defaultSamplingRateMap.Add(AudioCodec.Speex, 8000);
        }

        public AudioStreamMetadata()
        {
            Codecs = new List<AudioCodec>();
        }

        /// <summary>
        /// The caller supplies every value; the defaults below are not applied here.
        /// </summary>
        public AudioChannelStartCondition CreateChannelStartCondition(AudioCodec codec, 
            int frame_size_ms, int sampling_rate, IPEndPoint dst)
        {
            return new AudioChannelStartCondition(codec, frame_size_ms, sampling_rate, dst);
        }

        public int GetDefaultSamplingRateSps(AudioCodec codec)
        {
            return _defaultSamplingRateMap[codec];
        }

        public int GetDefaultFrameSizeMs(AudioCodec codec)
        {
            return _defaultFrameSizeMap[codec];
        }
    }
}
