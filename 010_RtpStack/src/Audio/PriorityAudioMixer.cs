/*
 * Feeds an outgoing stream from exactly one of several media sources, chosen by priority instead
 * of summed, and encodes its samples in the configured codec. A started DTMF sender wins, else the
 * last started text-to-speech source, else the first started source. Precoded sources pass their
 * bytes through unchanged; others give short PCM that is encoded as G.711 A-law, G.711 µ-law,
 * G.722 or G.729. SetCodecAndSamplingRate must run before sampling with G.722 or G.729, since it
 * creates the encoder state those calls use.
 */
using System;
using RtpStack.Audio.RTPAudio;
using DSP_CLR;
using RtpStack.Audio;
using RtpStack.Audio.MediaSource;

namespace RtpStack.Audio
{
    public class PriorityAudioMixer : IMediaSourceMixer
    {
        private AudioCodec _codec;
        private int _samplingRate;
        private G722CodecState2 _g722State;
        private G729Codec _g729Codec;

        public IMediaSource[] _mediaSources { get; private set; }

        /// <summary>
        /// Returns -1 when no source is started. Example: [plain started, TTS started, DTMF
        /// stopped] gives 0 at i=0, then 1 at the TTS, so the result is 1; if the DTMF at index 2
        /// were started, the result would be 2 and the loop would stop there.
        /// </summary>
        private int _getPrioritySourceNum()
        {
            int source_num = -1;
            for (int i = 0; i < _mediaSources.Length; ++i)
            {
                if (_mediaSources[i].IsStarted)
                {
                    if (_mediaSources[i] is DTMFSenderSource)
                    {
                        source_num = i;
                        break;
                    }

                    if (_mediaSources[i] is TextToSpeechSource)
                    {
                        source_num = i;
                    }

                    // Takes the first started source only if nothing was picked yet, so a later
                    // TTS source still overrides it.
                    if (source_num < 0)
                        source_num = i;
                }
            }
            return source_num;
        }

        /// <summary>
        /// Returns null when there are no sources, none is started, or the codec is not one of the
        /// four encoded cases.
        /// </summary>
        public byte[] GetMixedSamples()
        {
            byte[] result = null;
            if (_mediaSources.Length > 0)
            {
                int source_num = _getPrioritySourceNum();
                if (source_num >= 0)
                {
                    if (_mediaSources[source_num].IsDataPrecoded)
                    {
                        result = _mediaSources[source_num].GetSamples() as byte[];
                    }
                    else
                    {
                        var array = _mediaSources[source_num].GetSamples();
                        switch (_codec)
                        {
                            case AudioCodec.G711a:
                                result = G711aEncoder.Encode(array as short[]);
                                break;
                            case AudioCodec.G711u:
                                result = G711uEncoder.Encode(array as short[]);
                                break;
                            case AudioCodec.G722:
                                result = G722Codec2.Encode(_g722State, array as short[]);
                                break;
                            case AudioCodec.G729:
                                result = _g729Codec.Encode(array as short[]);
                                break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same selection as GetMixedSamples, but the GetSamples overload also returns a
        /// position. audio_codec starts as the mixer codec and is replaced by the DTMF source's
        /// PacketAudioCodec when a DTMF source is chosen.
        /// </summary>
        public void GetMixedSamplesAndPayloadType(out byte[] data, out int pos, out AudioCodec audio_codec)
        {
            data = null;
            pos = 0;
            audio_codec = _codec;
            if (_mediaSources.Length > 0)
            {
                int source_num = _getPrioritySourceNum();
                if (source_num >= 0)
                {
                    System.Array array;
                    _mediaSources[source_num].GetSamples(out array, out pos);
                    var dtmf_source = _mediaSources[source_num] as DTMFSenderSource;
                    if (dtmf_source != null)
                    {
                        audio_codec = dtmf_source.PacketAudioCodec;
                    }
                    // A DTMF source that is not precoded is still encoded with _codec, even though
                    // audio_codec reports its PacketAudioCodec.
                    if (_mediaSources[source_num].IsDataPrecoded)
                    {
                        data = array as byte[];
                    }
                    else
                    {
                        switch (_codec)
                        {
                            case AudioCodec.G711a:
                                data = G711aEncoder.Encode(array as short[]);
                                break;
                            case AudioCodec.G711u:
                                data = G711uEncoder.Encode(array as short[]);
                                break;
                            case AudioCodec.G722:
                                data = G722Codec2.Encode(_g722State, array as short[]);
                                break;
                            case AudioCodec.G729:
                                data = _g729Codec.Encode(array as short[]);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only G.722 and G.729 get per-stream encoder objects here, and calling this again
        /// replaces them; the G.711 encoders are static calls that keep no state here.
        /// </summary>
        public void SetCodecAndSamplingRate(AudioCodec codec, int sampling_rate)
        {
            _codec = codec;
            _samplingRate = sampling_rate;
            switch (_codec)
            {
                case AudioCodec.G722:
                    // The first argument is _samplingRate times 8; for example, 8000 gives 64000.
                    _g722State = new G722CodecState2(_samplingRate * 8, NAudio.Codecs.G722Flags.SampleRate8000);
                    break;
                case AudioCodec.G729:
                    _g729Codec = new G729Codec();
                    break;
            }
        }

        /// <summary>
        /// Keeps the caller's array reference. An empty array makes both sample methods return null
        /// data.
        /// </summary>
        public PriorityAudioMixer(IMediaSource[] media_sources)
        {
            _mediaSources = media_sources;
        }
    }
}
