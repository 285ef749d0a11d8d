/*
 * Describes a media payload as the protocol carries it: a payload code plus frames per packet, a
 * G.723 bit rate and one more integer. It also maps between these codes and the RTP stack's audio
 * codecs. FromAudioCodec turns a codec and a sampling rate into a payload, and TryGetAudioCodec
 * goes the other way. The mapping is not symmetric, because two payload codes lead to the same
 * codec.
 */
using System;
using System.Net.Sockets;

using skinny_stack.Transport;
using RtpStack.Audio;

namespace skinny_stack.PacketModels
{
    public class SkinnyPayload
    {
        public SkinnyPayload(int code, int frames_per_packet, int g723_bit_rate, int unknown)
        {
            // Integer codes not present in PayloadCode collapse to Unknown; for example, 17 and
            // 300 both give Unknown.
            Code = Enum.IsDefined(typeof(SkinnyPayload.PayloadCode), code) ? (SkinnyPayload.PayloadCode)code : SkinnyPayload.PayloadCode.Unknown;
            FramesPerPacket = frames_per_packet;
            G723BitRate = g723_bit_rate;
            Unknown = unknown;
        }

        public SkinnyPayload(SkinnyPayload.PayloadCode code)
        {
            Code = code;
            // A payload built from a code alone defaults to 40 frames per packet and zero for the
            // other two integers.
            FramesPerPacket = 40;
            G723BitRate = 0;
            Unknown = 0;
        }

        public PayloadCode Code { get; private set; }
        public int FramesPerPacket { get; private set; }
        public int G723BitRate { get; private set; }
        public int Unknown { get; private set; }

        public static SkinnyPayload FromAudioCodec(AudioCodec codec, int sampling_rate)
        {
            // Only four codecs are mapped, each only at 8000 Hz. Any other codec or rate, such as
            // G711u at 16000, falls through to null, so callers must check for null.
            switch (codec)
            {
                case AudioCodec.G711a:
                    if (8000 == sampling_rate)
                    {
                        return new SkinnyPayload(SkinnyPayload.PayloadCode.G711_A_64k);
                    }
                    break;
                case AudioCodec.G711u:
                    if (8000 == sampling_rate)
                    {
                        return new SkinnyPayload(SkinnyPayload.PayloadCode.G711_u_64k);
                    }
                    break;
                case AudioCodec.G722:
                    if (8000 == sampling_rate)
                    {
                        return new SkinnyPayload(SkinnyPayload.PayloadCode.G722_64k);
                    }
                    break;
                case AudioCodec.G729:
                    if (8000 == sampling_rate)
                    {
                        return new SkinnyPayload(SkinnyPayload.PayloadCode.G729);    // can use G729A as well
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// codec is assigned only on success; when false is returned it keeps whatever value the
        /// caller passed in.
        /// </summary>
        public static bool TryGetAudioCodec(SkinnyPayload.PayloadCode code, ref AudioCodec codec)
        {
            bool result = true;
            switch (code)
            {
                case SkinnyPayload.PayloadCode.G711_A_64k:
                    codec = AudioCodec.G711a;
                    break;
                case SkinnyPayload.PayloadCode.G711_u_64k:
                    codec = AudioCodec.G711u;
                    break;
                case SkinnyPayload.PayloadCode.G722_64k:
                    codec = AudioCodec.G722;
                    break;
                // G729 and G729A both map to G729, so a G729A code turned into a codec and back
                // through FromAudioCodec comes out as G729.
                case SkinnyPayload.PayloadCode.G729:
                case SkinnyPayload.PayloadCode.G729A:
                    codec = AudioCodec.G729;
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }
        
        /// <summary>
        /// The numbering has gaps (17, 21 to 24, 26 to 31 and others), and the constructor that
        /// takes an integer code treats values in those gaps as Unknown.
        /// </summary>
        public enum PayloadCode
        {
            Unknown = 0,
            NonStandard = 1,
            G711_A_64k = 2,         // Assumes 20ms packetization
            G711_A_56k = 3,
            G711_u_64k = 4,         // Assumes 20ms packetization
            G711_u_56k = 5,
            G722_64k = 6,           // Wideband audio codec
            G722_56k = 7,           // Wideband audio codec
            G722_48k = 8,           // Wideband audio codec
            G723_1 = 9,
            G728 = 10,
            G729 = 11,
            G729A = 12,
            IS11172_AudioCap = 13,
            IS13818_AudioCap = 14,
            G729B = 15,
            G729AB = 16,
            GSM_Full = 18,
            GSM_Half = 19,
            GSM_EFR = 20,
            Wideband_256k = 25,     // Wideband audio codec
            Data_64k = 32,          // Uncompresseed 64k data
            Data_56k = 33,          // Uncompressed 56k data
            GSM = 80,
            ActiveVoice = 81,
            G726_32K = 82,
            G726_24K = 83,
            G726_16K = 84,
            G729B1 = 85,
            G729B_LowComplexity = 86,
            H261 = 100,             // video
            H263 = 101,             // video
            Video = 102,
            T120 = 105,
            H224 = 106,
            RFC2833_DynPayload = 257,
        }
    }
}
