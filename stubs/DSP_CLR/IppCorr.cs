// Stand-in for DSP_CLR's IppCorr (a wrapper of Intel IPP's cross-correlation that can't be had):
// a normalised cross-correlation whose FFT is handed on to MathNet.Numerics.
using System;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace DSP_CLR
{
    public class IppCorr
    {
        /// <summary>
        /// Finds where the window buf[start, start + len) lies within etalon. For each offset j of
        /// the window in etalon the coefficient is the correlation of the two divided by both
        /// energies (1 for identical shapes); max_coef is the largest (0 when none is positive)
        /// and max_pos = start - j, the index in buf at which etalon would begin. Offsets that
        /// would put the etalon start before buf[0] are not considered.
        /// </summary>
        public void CalcMaxCrossCorrCoefAndPos(short[] buf, int start, int len, short[] etalon, out double max_coef, out int max_pos)
        {
            max_coef = 0;
            max_pos = 0;
            int lags = Math.Min(etalon.Length - len, start) + 1;
            if (len <= 0 || lags <= 0)
                return;

            int n = 1;
            while (n < etalon.Length + len)
                n <<= 1;

            var w = new Complex[n];
            var e = new Complex[n];
            double window_energy = 0;
            for (int i = 0; i < len; i++)
            {
                w[i] = buf[start + i];
                window_energy += (double)buf[start + i] * buf[start + i];
            }
            for (int i = 0; i < etalon.Length; i++)
                e[i] = etalon[i];
            if (window_energy <= 0)
                return;

            Fourier.Forward(w, FourierOptions.Matlab);
            Fourier.Forward(e, FourierOptions.Matlab);
            for (int i = 0; i < n; i++)
                e[i] = Complex.Conjugate(w[i]) * e[i];
            Fourier.Inverse(e, FourierOptions.Matlab);

            // Energy of etalon[j, j + len) kept as a running sum.
            double segment_energy = 0;
            for (int i = 0; i < len; i++)
                segment_energy += (double)etalon[i] * etalon[i];

            for (int j = 0; j < lags; j++)
            {
                if (j > 0)
                {
                    segment_energy += (double)etalon[j + len - 1] * etalon[j + len - 1]
                                      - (double)etalon[j - 1] * etalon[j - 1];
                }
                if (segment_energy > 0)
                {
                    double coef = e[j].Real / Math.Sqrt(window_energy * segment_energy);
                    if (coef > max_coef)
                    {
                        max_coef = Math.Min(coef, 1.0);
                        max_pos = start - j;
                    }
                }
            }
        }
    }
}
