// Stand-in for PESQ.PESQDSP of the PESQ library. This is NOT ITU-T P.862 (no perceptual model): it
// is a plain segmental SNR of the degraded signal against the reference, mapped linearly onto the
// MOS range 1.0 .. 4.5 (0 dB or worse gives 1.0, 30 dB or better 4.5). It first finds the delay
// over the whole signal by cross-correlation (DSP_CLR's IppCorr), taking the degraded signal as a
// loop (the far side plays the pattern over and over, from any point of it), then follows a delay
// that changes within the signal (a frame lost or inserted on the way) by up to one frame per frame.
using System;
using System.Linq;

namespace PESQ
{
    public class PESQDSP
    {
        private const double _minMos = 1.0;
        private const double _maxMos = 4.5;
        private const double _minSnrDb = 0.0;
        private const double _maxSnrDb = 30.0;

        private int _frameLen;

        /// <summary>
        /// Frames of 20 ms at the given rate (160 samples at 8000 Hz).
        /// </summary>
        public PESQDSP(int sampling_rate)
        {
            _frameLen = Math.Max(1, sampling_rate / 50);
        }

        /// <summary>
        /// Mean SNR over the frames where the reference is active (within 30 dB of its loudest
        /// frame), each frame's SNR limited to -10 .. 35 dB, mapped onto 1.0 .. 4.5. Each active
        /// frame is compared with the degraded signal at the delay (starting at the delay of the
        /// whole signal, moving by at most one frame per frame) that gives it the least noise; a
        /// silent reference gives 1.0.
        /// </summary>
        public double GetPesqMos(short[] reference, short[] degraded)
        {
            int frames = reference.Length / _frameLen;
            double[] signal = new double[frames];
            double max_signal = 0;
            for (int f = 0; f < frames; f++)
            {
                for (int i = f * _frameLen; i < (f + 1) * _frameLen; i++)
                {
                    signal[f] += (double)reference[i] * reference[i];
                }
                max_signal = Math.Max(max_signal, signal[f]);
            }

            double snr_sum = 0;
            int active = 0;
            int delay = _wholeSignalDelay(reference, degraded);
            for (int f = 0; f < frames; f++)
            {
                if (signal[f] > 0 && signal[f] >= max_signal / 1000)
                {
                    double noise = double.MaxValue;
                    int best_delay = delay;
                    for (int d = delay - _frameLen; d <= delay + _frameLen; d++)
                    {
                        double n = _noise(reference, degraded, f * _frameLen, d);
                        if (n < noise)
                        {
                            noise = n;
                            best_delay = d;
                        }
                    }
                    delay = best_delay;
                    double snr = noise > 0 ? 10 * Math.Log10(signal[f] / noise) : 35;
                    snr_sum += Math.Max(-10, Math.Min(35, snr));
                    active++;
                }
            }
            if (active == 0)
            {
                return _minMos;
            }

            double seg_snr = snr_sum / active;
            double mos = _minMos + (_maxMos - _minMos) * (seg_snr - _minSnrDb) / (_maxSnrDb - _minSnrDb);
            return Math.Max(_minMos, Math.Min(_maxMos, mos));
        }

        /// <summary>
        /// The delay at which the reference lies in the degraded signal taken as a loop: the
        /// reference is searched within two rounds of the degraded signal.
        /// </summary>
        private int _wholeSignalDelay(short[] reference, short[] degraded)
        {
            double coef;
            int pos;
            new DSP_CLR.IppCorr().CalcMaxCrossCorrCoefAndPos(reference.Concat(reference).ToArray(), reference.Length, reference.Length,
                degraded.Concat(degraded).ToArray(), out coef, out pos);
            return reference.Length - pos;
        }

        /// <summary>
        /// Energy of the difference between the reference frame at start and the degraded signal,
        /// taken as a loop, delay samples later.
        /// </summary>
        private double _noise(short[] reference, short[] degraded, int start, int delay)
        {
            double noise = 0;
            for (int i = start; i < start + _frameLen; i++)
            {
                int j = ((i + delay) % degraded.Length + degraded.Length) % degraded.Length;
                double diff = reference[i] - degraded[j];
                noise += diff * diff;
            }
            return noise;
        }
    }
}
