// Stand-in for DSP_CLR's G.711 classes (a native wrapper that can't be had): the companding
// itself is handed on to NAudio's A-law and mu-law codecs.
using NAudio.Codecs;

namespace DSP_CLR
{
    public static class G711aEncoder
    {
        public static byte[] Encode(short[] src)
        {
            var dst = new byte[src.Length];
            Encode(src, 0, dst, 0, src.Length);
            return dst;
        }

        /// <summary>
        /// len samples from src_pos become len bytes at dst_pos.
        /// </summary>
        public static void Encode(short[] src, int src_pos, byte[] dst, int dst_pos, int len)
        {
            for (int i = 0; i < len; i++)
                dst[dst_pos + i] = ALawEncoder.LinearToALawSample(src[src_pos + i]);
        }
    }

    public static class G711uEncoder
    {
        public static byte[] Encode(short[] src)
        {
            var dst = new byte[src.Length];
            Encode(src, 0, dst, 0, src.Length);
            return dst;
        }

        public static void Encode(short[] src, int src_pos, byte[] dst, int dst_pos, int len)
        {
            for (int i = 0; i < len; i++)
                dst[dst_pos + i] = MuLawEncoder.LinearToMuLawSample(src[src_pos + i]);
        }
    }

    public static class G711aDecoder
    {
        public static short[] Decode(byte[] src)
        {
            var dst = new short[src.Length];
            for (int i = 0; i < src.Length; i++)
                dst[i] = ALawDecoder.ALawToLinearSample(src[i]);
            return dst;
        }
    }

    public static class G711uDecoder
    {
        public static short[] Decode(byte[] src)
        {
            var dst = new short[src.Length];
            for (int i = 0; i < src.Length; i++)
                dst[i] = MuLawDecoder.MuLawToLinearSample(src[i]);
            return dst;
        }
    }
}
