// Stand-in for PESQ.PESQDSP of the PESQ library. This is NOT ITU-T P.862 (no perceptual model, no
// time alignment): it is a plain segmental SNR of the degraded signal against the reference,
// mapped linearly onto the MOS range 1.0 .. 4.5 (0 dB or worse gives 1.0, 30 dB or better 4.5).
using System;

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
        /// frame), each frame's SNR limited to -10 .. 35 dB, mapped onto 1.0 .. 4.5. Signals are
        /// compared sample by sample over the shorter length; a silent reference gives 1.0.
        /// </summary>
        public double GetPesqMos(short[] reference, short[] degraded)
        {
            int frames = Math.Min(reference.Length, degraded.Length) / _frameLen;
            double[] signal = new double[frames];
            double[] noise = new double[frames];
            double max_signal = 0;
            for (int f = 0; f < frames; f++)
            {
                for (int i = f * _frameLen; i < (f + 1) * _frameLen; i++)
                {
                    double diff = reference[i] - degraded[i];
                    signal[f] += (double)reference[i] * reference[i];
                    noise[f] += diff * diff;
                }
                max_signal = Math.Max(max_signal, signal[f]);
            }

            double snr_sum = 0;
            int active = 0;
            for (int f = 0; f < frames; f++)
            {
                if (signal[f] > 0 && signal[f] >= max_signal / 1000)
                {
                    double snr = noise[f] > 0 ? 10 * Math.Log10(signal[f] / noise[f]) : 35;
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
    }
}
