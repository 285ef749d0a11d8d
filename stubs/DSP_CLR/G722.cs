// Stand-in for DSP_CLR's G.722 classes (a native wrapper that can't be had): coding is handed on
// to NAudio's G722Codec; the state object keeps one coder's history between packets.
using NAudio.Codecs;

namespace DSP_CLR
{
    public class G722CodecState2
    {
        internal G722CodecState State { get; private set; }
        internal G722Codec Codec { get; private set; }

        /// <summary>
        /// With G722Flags.SampleRate8000 one code byte stands for one 8 kHz sample at 64000 bit/s.
        /// </summary>
        public G722CodecState2(int rate, G722Flags options)
        {
            State = new G722CodecState(rate, options);
            Codec = new G722Codec();
        }
    }

    public static class G722Codec2
    {
        public static byte[] Encode(G722CodecState2 state, short[] src)
        {
            var dst = new byte[src.Length];
            int count = state.Codec.Encode(state.State, dst, src, src.Length);
            if (count != dst.Length)
                System.Array.Resize(ref dst, count);
            return dst;
        }

        public static void Encode(G722CodecState2 state, short[] src, int src_pos, byte[] dst, int dst_pos, int len)
        {
            var input = new short[len];
            System.Array.Copy(src, src_pos, input, 0, len);
            var encoded = Encode(state, input);
            System.Array.Copy(encoded, 0, dst, dst_pos, encoded.Length);
        }

        public static short[] Decode(G722CodecState2 state, byte[] src)
        {
            // The 16 kHz mode gives two samples per code byte, the 8 kHz mode one.
            var dst = new short[src.Length * 2];
            int count = state.Codec.Decode(state.State, dst, src, src.Length);
            System.Array.Resize(ref dst, count);
            return dst;
        }
    }
}
