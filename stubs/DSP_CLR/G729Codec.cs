// Stand-in for DSP_CLR's G.729 class (a native wrapper that can't be had): coding is handed on
// to Debian's bcg729 library (package libbcg729-0). One instance keeps one encoder and one
// decoder channel; a 10 ms frame is 80 samples <-> 10 bytes.
using System;
using System.Runtime.InteropServices;

namespace DSP_CLR
{
    public class G729Codec
    {
        private const string _lib = "libbcg729.so.0";
        private const int _frameSamples = 80;
        private const int _frameBytes = 10;

        [DllImport(_lib)]
        private static extern IntPtr initBcg729EncoderChannel(byte enable_vad);
        [DllImport(_lib)]
        private static extern void closeBcg729EncoderChannel(IntPtr ctx);
        [DllImport(_lib)]
        private static extern void bcg729Encoder(IntPtr ctx, short[] input_frame, byte[] bit_stream, out byte bit_stream_length);
        [DllImport(_lib)]
        private static extern IntPtr initBcg729DecoderChannel();
        [DllImport(_lib)]
        private static extern void closeBcg729DecoderChannel(IntPtr ctx);
        [DllImport(_lib)]
        private static extern void bcg729Decoder(IntPtr ctx, byte[] bit_stream, byte bit_stream_length,
                                                 byte frame_erasure_flag, byte sid_frame_flag, byte rfc3389_payload_flag,
                                                 short[] signal);

        private IntPtr _encoder;
        private IntPtr _decoder;
        private short[] _frame = new short[_frameSamples];
        private byte[] _bits = new byte[_frameBytes];

        public byte[] Encode(short[] src)
        {
            var dst = new byte[src.Length / _frameSamples * _frameBytes];
            Encode(src, 0, dst, 0, src.Length);
            return dst;
        }

        /// <summary>
        /// len samples (whole frames) from src_pos become len / 8 bytes at dst_pos.
        /// </summary>
        public void Encode(short[] src, int src_pos, byte[] dst, int dst_pos, int len)
        {
            lock (this)
            {
                if (_encoder == IntPtr.Zero)
                    _encoder = initBcg729EncoderChannel(0);

                for (int i = 0; i + _frameSamples <= len; i += _frameSamples)
                {
                    Array.Copy(src, src_pos + i, _frame, 0, _frameSamples);
                    byte length;
                    bcg729Encoder(_encoder, _frame, _bits, out length);
                    Array.Copy(_bits, 0, dst, dst_pos + i / _frameSamples * _frameBytes, _frameBytes);
                }
            }
        }

        public short[] Decode(byte[] src)
        {
            var dst = new short[src.Length / _frameBytes * _frameSamples];
            lock (this)
            {
                if (_decoder == IntPtr.Zero)
                    _decoder = initBcg729DecoderChannel();

                for (int i = 0; i + _frameBytes <= src.Length; i += _frameBytes)
                {
                    Array.Copy(src, i, _bits, 0, _frameBytes);
                    bcg729Decoder(_decoder, _bits, _frameBytes, 0, 0, 0, _frame);
                    Array.Copy(_frame, 0, dst, i / _frameBytes * _frameSamples, _frameSamples);
                }
            }
            return dst;
        }

        ~G729Codec()
        {
            if (_encoder != IntPtr.Zero)
                closeBcg729EncoderChannel(_encoder);
            if (_decoder != IntPtr.Zero)
                closeBcg729DecoderChannel(_decoder);
        }
    }
}
