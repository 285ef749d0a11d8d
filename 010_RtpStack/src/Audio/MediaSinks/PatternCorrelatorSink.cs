/*
 * Finds a recorded 16-bit mono PCM pattern in incoming audio using sliding normalized
 * cross-correlation. SetStartCondition loads the pattern file, sizes a ring buffer that holds the
 * tail of earlier audio, and precomputes RMS levels; StartDetecting then arms the sink. For a
 * pattern longer than the fragment length, each sample offset is first scored against a short
 * fragment (the loudest window of the pattern). When a score crosses the threshold, the peak over
 * the next fragment-length samples is re-scored against the full pattern. A confirmed match queues
 * PatternDetected with the coefficient and a stop notice on the dispatcher, and returns true.
 */
using System;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using NAudio.Wave;
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSinks
{
    public class PatternCorrelatorSink : AudioSinkBase
    {
        private string _patternFileName;
        private double _detectThresholdCoef;

        public event EventHandler<ValueEventArgs<double>> PatternDetected;

        public double MaxCorrCoef { get; private set; }

        /// <summary>
        /// Samples in the screening fragment, and also the number of samples searched for a peak
        /// after a threshold crossing; it is set to the pattern length when the pattern is not
        /// longer.
        /// </summary>
        int _preliminarySearchFragmentLen;
        private Int16[] _pattern;
        /// <summary>
        /// Ring buffer of the most recent earlier samples; _bufferPos marks the oldest one. Index k
        /// &lt; _buffer.Length of the combined stream is _buffer[(_bufferPos + k) % length], and
        /// later indices fall in the current block.
        /// </summary>
        private Int16[] _buffer;
        private int _bufferPos;
        
        private double _patternLvl;
        private int _globalPos;
        /// <summary>
        /// -1 while idle; otherwise the number of samples examined since the threshold crossing.
        /// </summary>
        private int _searchingMaxPos;
        /// <summary>
        /// Start index of the loudest fragment-length window in the pattern, used by the screening
        /// correlation.
        /// </summary>
        private int _maxPatternPos;
        /// <summary>
        /// Offset of the best score since the crossing, counted from the crossing sample.
        /// </summary>
        private int _maxCorrPos;
        private double _patternLvlSmall;
        private bool _correlWholePattern;

        private void _testWaveFormat(WaveFormat wave_format)
        {
            if (wave_format.SampleRate != AudioStartCondition.SamplingRate || wave_format.BitsPerSample != 16
                || wave_format.Channels != 1 || wave_format.Encoding != WaveFormatEncoding.Pcm)
            {
                throw new Exception("Unsupported wav file format");
            }
        }

        /// <summary>
        /// Slides a fragment-length sum of absolute values across the pattern; after step i the sum
        /// covers pattern[i+1 .. i+F]. Starts are limited to 0..L-2F, so the fragment plus one more
        /// fragment of look-ahead stays inside the pattern, and the result is 0 when L &lt; 2F.
        /// </summary>
        private void _getPatternMaxPos()
        {
            _maxPatternPos = 0;
            Double power = 0;
            int ind;
            for (ind = 0; ind < _preliminarySearchFragmentLen; ind++)
            {
                power += Math.Abs((Int32)_pattern[ind]);
            }
            double maxpower = power;
            for (int i = 0; i < _pattern.Length - 2 * _preliminarySearchFragmentLen; i++)
            {
                power += Math.Abs((Int32)_pattern[_preliminarySearchFragmentLen + i]) - Math.Abs((Int32)_pattern[i]);
                if (power > maxpower)
                {
                    maxpower = power;
                    _maxPatternPos = i + 1;
                }
            }
        }

        /// <summary>
        /// Returns |mean(sig·pattern)| / (rms(sig)·rms(pattern)), which lies between 0 and 1, for
        /// the pattern placed at combined-stream index n. With a buffer length of L-1+F, the window
        /// at n = i ends F samples before the current sample signal[i]. Returns 0 when either level
        /// is effectively zero.
        /// </summary>
        private double _getCorrCoef(Int16[] signal, int n)
        {
            double corr = 0, sigl = 0;
            int sig, shift;
            for (int j = 0; j < _pattern.Length; j++)
            {
                shift = n + j;
                if (shift < _buffer.Length)
                {
                    sig = _buffer[(_bufferPos + shift) % _buffer.Length];
                }
                else
                {
                    sig = signal[shift - _buffer.Length];
                }
                corr += sig * _pattern[j];
                sigl += sig * sig;
            }
            corr = Math.Abs(corr / _pattern.Length);
            sigl = Math.Sqrt(sigl / _pattern.Length);
            if (sigl * _patternLvl > Double.Epsilon)
            {
                return corr / (sigl * _patternLvl);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Same measure over the fragment only, with the pattern placed at combined index n+F, so
        /// the full pattern would end exactly at the current sample; the fragment itself is
        /// pattern[M .. M+F-1].
        /// </summary>
        private double _getCorrCoefSmall(Int16[] signal, int n)
        {
            double corr = 0, sigl = 0;
            n += _preliminarySearchFragmentLen;
            int sig, shift;
            for (int j = _maxPatternPos; j < _maxPatternPos + _preliminarySearchFragmentLen; j++)
            {
                shift = n + j;
                if (shift < _buffer.Length)
                {
                    sig = _buffer[(_bufferPos + shift) % _buffer.Length];
                }
                else
                {
                    sig = signal[shift - _buffer.Length];
                }
                corr += sig * _pattern[j];
                sigl += sig * sig;
            }
            corr = Math.Abs(corr / _preliminarySearchFragmentLen);
            sigl = Math.Sqrt(sigl / _preliminarySearchFragmentLen);
            if (sigl * _patternLvlSmall > Double.Epsilon)
            {
                return corr / (sigl * _patternLvlSmall);
            } 
            else
            {
                return 0;
            }
        }

        public override Boolean HandleSamples(Array samples)
        {
            Boolean unsubscribe = false;
            if (IsStarted)
            {
                Int16[] int16_samples = samples as Int16[];
                if (int16_samples != null)
                {
                    float[] floats = new float[int16_samples.Length];
                    for (int i = 0; i < int16_samples.Length; i++)
                    {
                        double coef;
                        if (_correlWholePattern)
                        {
                            coef = _getCorrCoef(int16_samples, i);
                        } 
                        else
                        {
                            coef = _getCorrCoefSmall(int16_samples, i);
                        }

                        floats[i] = (float)coef;

                        if (_searchingMaxPos < 0)
                        {
                            if (coef > _detectThresholdCoef)
                            {
                                _searchingMaxPos = 1;
                                _maxCorrPos = 0;
                                MaxCorrCoef = coef;
                            }
                        }
                        else
                        {
                            // Tracks the highest score inside the search window that opened at the
                            // threshold crossing.
                            if (coef > MaxCorrCoef)
                            {
                                MaxCorrCoef = coef;
                                _maxCorrPos = _searchingMaxPos;
                            }
                            ++_searchingMaxPos;
                            // The crossing happened at block index i-F+1, so the peak's pattern
                            // start (in fragment coordinates) is combined index _maxCorrPos+i+1.
                            // The full pattern is scored there, and this reaches at most index
                            // i+L-1+F, which is still inside buffer plus block.
                            if (_searchingMaxPos >= _preliminarySearchFragmentLen)
                            {
                                if (!_correlWholePattern)
                                {
                                    MaxCorrCoef = _getCorrCoef(int16_samples, _maxCorrPos + i + 1);
                                }
                                if (MaxCorrCoef > _detectThresholdCoef)
                                {
                                    IsStarted = false;
                                    Dispatcher.BeginInvoke(() => PatternDetected.Raise(this, new ValueEventArgs<double>(MaxCorrCoef)));
                                    RaiseSinkStoppedOnDispatcher(true, "Pattern detected");
                                    unsubscribe = true;
                                    // Stops scanning the block; the buffer is not updated because
                                    // IsStarted is now false.
                                    break;
                                }
                                else
                                {
                                    // Returns to idle, so the next sample can open a new search.
                                    _searchingMaxPos = -1;
                                }
                            }
                        }
                    }
                    
                    // Keeps the newest _buffer.Length samples in the ring. Example: buffer 19999,
                    // pos 19900, block 160: 99 samples go to 19900..19998, 61 go to 0..60, and pos
                    // becomes 61.
                    if (IsStarted)
                    {
                        int copy_len = Math.Min(_buffer.Length, int16_samples.Length);
                        int copy_len_part1 = Math.Min(_buffer.Length - _bufferPos, copy_len);
                        int copy_len_part2 = copy_len - copy_len_part1;
                        if (copy_len_part1 > 0)
                        {
                            Array.Copy(int16_samples, int16_samples.Length - copy_len, _buffer, _bufferPos, copy_len_part1);
                        }
                        if (copy_len_part2 > 0)
                        {
                            Array.Copy(int16_samples, int16_samples.Length - copy_len_part2, _buffer, 0, copy_len_part2);
                        }
                        _bufferPos = (_bufferPos + copy_len) % _buffer.Length;
                    }

                    _globalPos += int16_samples.Length;
                }
            }
            return unsubscribe;
        }

        /// <summary>
        /// SetStartCondition must run first, because it loads the pattern and allocates the buffer
        /// that HandleSamples reads.
        /// </summary>
        public void StartDetecting()
        {
            IsStarted = true;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            AudioStartCondition = start_conditions as AudioChannelStartCondition;
            using (WaveFileReader waveFileReader = new WaveFileReader(_patternFileName))
            {
                try
                {
                    _testWaveFormat(waveFileReader.WaveFormat);
                    // An empty pattern is rejected here; otherwise the level computations below
                    // would divide by a zero length.
                    if (waveFileReader.Length <= 0)
                    {
                        throw new Exception("Pattern is empty");
                    }
                    byte[] bytes = new byte[waveFileReader.Length];
                    waveFileReader.Read(bytes, 0, (int)waveFileReader.Length);
                    // Two bytes per 16-bit sample.
                    _pattern = new Int16[waveFileReader.Length / 2];
                    Buffer.BlockCopy(bytes, 0, _pattern, 0, (int)waveFileReader.Length);
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    waveFileReader.Close();
                }
            }
            // Example: a 16000-sample pattern with F = 4000 gives a 19999-sample buffer, enough to
            // hold a full-pattern window that ends F samples before the current one.
            if (_preliminarySearchFragmentLen < _pattern.Length)
            {
                _buffer = new Int16[_pattern.Length - 1 + _preliminarySearchFragmentLen];
            }
            else
            {
                // A pattern no longer than F is correlated as a whole at every offset, with no
                // screening step.
                _buffer = new Int16[_pattern.Length - 1];
                _preliminarySearchFragmentLen = _pattern.Length;
                _correlWholePattern = true;
            }
            _bufferPos = 0;
            _patternLvl = 0;
            for (int i = 0; i < _pattern.Length; i++)
            {
                _patternLvl += _pattern[i] * _pattern[i];
            }
            _patternLvl = Math.Sqrt(_patternLvl / _pattern.Length);
            if (!_correlWholePattern)
            {
                _getPatternMaxPos();
                _patternLvlSmall = 0;
                for (int i = _maxPatternPos; i < _maxPatternPos + _preliminarySearchFragmentLen; i++)
                {
                    _patternLvlSmall += _pattern[i] * _pattern[i];
                }
                _patternLvlSmall = Math.Sqrt(_patternLvlSmall / _preliminarySearchFragmentLen);
            }
        }

        /// <summary>
        /// The sink starts idle and unarmed; F defaults to 4000 samples.
        /// </summary>
        public PatternCorrelatorSink(string pattern_file_name, double detect_threshold_coef, IDispatcher dispatcher, int preliminary_search_fragment_len = 4000) :
            base(dispatcher)
        {
            _patternFileName = pattern_file_name;
            _detectThresholdCoef = detect_threshold_coef;
            _preliminarySearchFragmentLen = preliminary_search_fragment_len;
            _correlWholePattern = false;
            _globalPos = 0;
            MaxCorrCoef = 0;
            _searchingMaxPos = -1;
        }
    }

    /// <summary>
    /// Stores the arguments and builds a new PatternCorrelatorSink on each CreateSink call; the
    /// pattern file is read later, in the sink's SetStartCondition.
    /// </summary>
    public class PatternCorrelatorSinkSpecification : IMediaSinkSpecification
    {
        private string _patternFileName;
        private double _detectThresholdCoef;
        private int _preliminarySearchFragmentLen;
        private IDispatcher _dispatcher;

        public IMediaSink CreateSink()
        {
            return new PatternCorrelatorSink(_patternFileName, _detectThresholdCoef, _dispatcher, _preliminarySearchFragmentLen);
        }

        public PatternCorrelatorSinkSpecification(string pattern_file_name, double detect_threshold_coef, IDispatcher dispatcher, int preliminary_search_fragment_len = 4000)
        {
            _patternFileName = pattern_file_name;
            _detectThresholdCoef = detect_threshold_coef;
            _preliminarySearchFragmentLen = preliminary_search_fragment_len;
            _dispatcher = dispatcher;
        }
    }
}
