/*
 * Holds the outcome of an SDP offer/answer: the audio stream mode, the stream and the SDP body.
 * When a stream is present, it also holds a channel start condition built from the stream's audio
 * metadata for the preferred codec, that codec's default frame size and sampling rate, and the
 * remote audio endpoint.
 */
using RtpStack;
using RtpStack.Audio;
using System.Net;

namespace SipStack.Core.TransactionOperations.Fixtures_InviteRelated
{
    public class OfferAnswerNegotiationResult
    {
        public IMediaChannelStartCondition AudioChannelStartCondition { get; private set; }
        public IMediaStream AudioStream { get; private set; }
        public MediaStreamMode AudioStreamMode { get; private set; }

        public string SdpBody { get; private set; }

        public OfferAnswerNegotiationResult(MediaStreamMode audio_stream_mode, AudioCodec preferred_audio_codec, IMediaStream audio_stream, IPEndPoint audio_dst, string sdp_body)
        {
            this.AudioStreamMode = audio_stream_mode;
            this.AudioStream = audio_stream;
            // Without an audio stream, AudioChannelStartCondition stays null.
            if (audio_stream != null)
            {
                var audio_stream_meta = audio_stream.Metadata<AudioStreamMetadata>();
                this.AudioChannelStartCondition = audio_stream_meta.CreateChannelStartCondition(
                   preferred_audio_codec,
                   audio_stream_meta.GetDefaultFrameSizeMs(preferred_audio_codec),
                   audio_stream_meta.GetDefaultSamplingRateSps(preferred_audio_codec),
                   audio_dst
                   );
            }
            this.SdpBody = sdp_body;
        }
    }
}
