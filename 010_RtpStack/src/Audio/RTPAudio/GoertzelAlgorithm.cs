using System;

namespace RtpStack.Audio.RTPAudio
{
    /// <summary>
    /// Power of one frequency in a block of N samples, |X(f)|^2 / N^2: a tone of amplitude A gives
    /// about A^2 / 4 whatever the block length, so the detectors' dB thresholds are levels
    /// (38 dB = 6310, a tone of amplitude 159) and their ratios compare tones with each other.
    /// </summary>
    public static class GoertzelAlgorithm
    {
        /// <summary>
        /// f_over_fs is the frequency divided by the sampling rate, e.g. 697.0 / 8000.
        /// </summary>
        public static double GetFreqValue(short[] block, double f_over_fs)
        {
            return GetFreqValue(null, block, f_over_fs);
        }

        /// <summary>
        /// Runs over prev followed by cur, as one block of both lengths; prev may be null.
        /// </summary>
        public static double GetFreqValue(short[] prev, short[] cur, double f_over_fs)
        {
            double coef = 2.0 * Math.Cos(2.0 * Math.PI * f_over_fs);
            double s1 = 0, s2 = 0;
            int n = 0;

            if (prev != null)
            {
                foreach (short x in prev)
                {
                    double s = x + coef * s1 - s2;
                    s2 = s1;
                    s1 = s;
                }
                n += prev.Length;
            }
            foreach (short x in cur)
            {
                double s = x + coef * s1 - s2;
                s2 = s1;
                s1 = s;
            }
            n += cur.Length;

            if (n == 0)
                return 0;

            return (s1 * s1 + s2 * s2 - coef * s1 * s2) / ((double)n * n);
        }
    }
}
