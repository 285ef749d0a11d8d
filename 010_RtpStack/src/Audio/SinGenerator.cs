/*
 * Builds test signals as sums of sine tones sharing one amplitude, as 32-bit integers, 16-bit
 * integers or floats, either in a new array or added into an existing one. The byte variants
 * generate the same samples and copy them out in machine byte order, 4 bytes per sample for int
 * and float and 2 for short. In every overload but the positioned 16-bit one, the angle of sample
 * i is freq*i/sampling_rate radians, with no 2π factor.
 */
using System;
using RtpStack.Audio.RTPAudio;


namespace RtpStack.Audio
{
    public static class SinGenerator
    {
        public static int[] Generate32s(int sampling_rate, int[] sin_freqs, int magn, int len)
        {
            int[] signal = new int[len];
            foreach (uint freq in sin_freqs)
            {
                for (int i = 0; i < len; ++i)
                {
                    signal[i] += (int)(magn * Math.Sin(freq * i / (double)sampling_rate));
                } 
            }
            return signal;
        }

        /// <summary>
        /// Adds onto what the array already holds, so tones can be mixed into existing audio; the
        /// array needs at least len elements.
        /// </summary>
        public static void Generate32s(int[] signal, int sampling_rate, int[] sin_freqs, int magn, int len)
        {
            foreach (uint freq in sin_freqs)
            {
                for (int i = 0; i < len; ++i)
                {
                    signal[i] += (int)(magn * Math.Sin(freq * i / (double)sampling_rate));
                }
            }
        }

        public static byte[] GenerateBytes32s(int sampling_rate, int[] sin_freqs, int magn, int len)
        {
            int[] signal = Generate32s(sampling_rate, sin_freqs, magn, len);
            byte[] result = new byte[len * 4];
            Buffer.BlockCopy(signal, 0, result, 0, len * 4);
            return result;
        }

        public static short[] Generate16s(int sampling_rate, int[] sin_freqs, int magn, int len)
        {
            short[] signal = new short[len];
            foreach (uint freq in sin_freqs)
            {
                for (int i = 0; i < len; ++i)
                {
                    // Each tone is cast to short and summed with wraparound, so the combined
                    // amplitude of all tones must stay within -32768 to 32767.
                    signal[i] += (short)(magn * Math.Sin(freq * i / (double)sampling_rate));
                }
            }
            return signal;
        }

        public static void Generate16s(short[] signal, int signal_pos, int sampling_rate, int[] sin_freqs, int magn, int len, int phase)
        {
            foreach (uint freq in sin_freqs)
            {
                for (int i = 0; i < len; ++i)
                {
                    // Includes 2π, so freq is in hertz: 1000 Hz at 8000 Hz repeats every 8
                    // samples. Passing the count of samples already generated as phase continues
                    // the wave across blocks, e.g. phase 160 for the second 160-sample block.
                    signal[signal_pos + i] += (short)(magn * Math.Sin((phase + i) * freq / (double)sampling_rate * 2 * Math.PI));
                }
            }
        }

        public static byte[] GenerateBytes16s(int sampling_rate, int[] sin_freqs, int magn, int len)
        {
            short[] signal = Generate16s(sampling_rate, sin_freqs, magn, len);
            byte[] result = new byte[len * 2];
            Buffer.BlockCopy(signal, 0, result, 0, len * 2);
            return result;
        }

        public static float[] Generate32f(int sampling_rate, int[] sin_freqs, int magn, int len)
        {
            float[] signal = new float[len];
            foreach (uint freq in sin_freqs)
            {
                for (int i = 0; i < len; ++i)
                {
                    signal[i] += (float)(magn * Math.Sin(freq * i / (double)sampling_rate));
                }
            }
            return signal;
        }

        public static void Generate32f(float[] signal, int sampling_rate, int[] sin_freqs, int magn, int len)
        {
            foreach (uint freq in sin_freqs)
            {
                for (int i = 0; i < len; ++i)
                {
                    signal[i] += (float)(magn * Math.Sin(freq * i / (double)sampling_rate));
                }
            }
        }

        public static byte[] GenerateBytes32f(int sampling_rate, int[] sin_freqs, int magn, int len)
        {
            float[] signal = Generate32f(sampling_rate, sin_freqs, magn, len);
            byte[] result = new byte[len * 4];
            Buffer.BlockCopy(signal, 0, result, 0, len * 4);
            return result;
        }
    }
}
