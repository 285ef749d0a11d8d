/*
 * Recognizes DTMF digits in blocks of 16-bit audio and parses RTP telephone-event payloads in the
 * RFC 4733 layout. For each block, ProcessBlock measures the eight DTMF tones with the Goertzel
 * algorithm and _getSymbolFromCoefs turns them into an instant symbol. _addInstantSymbolToHist
 * slides that symbol into a window one minimum digit long, and _getSymbolFromHist applies enter
 * and leave thresholds to the window. ProcessBlock reports a symbol only on the block where the
 * smoothed result changes, and tracks how long it has lasted. Blocks must reach one instance in
 * time order, since the window, its position and the current symbol carry over between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RtpStack.Audio
{
    public class DTMFDetector
    {
        #region RTP events

        /// <summary>
        /// Four-byte telephone-event payload: the event code, then the E bit (0x80), R bit (0x40)
        /// and 6-bit volume, then a 16-bit big-endian duration.
        /// </summary>
        public class RTPEvent
        {
            /// <summary>
            /// Maps event codes 0 to 15 to keypad characters; the constructor looks codes up by key
            /// and MakePacket searches by value.
            /// </summary>
            static Dictionary<byte, char> _payloadEvents = new Dictionary<byte, char>()
            {
                {0, '0'},
                {1, '1'},
                {2, '2'},
                {3, '3'},
                {4, '4'},
                {5, '5'},
                {6, '6'},
                {7, '7'},
                {8, '8'},
                {9, '9'},
                {10, '*'},
                {11, '#'},
                {12, 'A'},
                {13, 'B'},
                {14, 'C'},
                {15, 'D'}
            };

            public char Event { get; private set; }

            public bool End { get; private set; }

            public bool Reserved { get; private set; }

            public int Volume { get; private set; }

            public int Duration { get; private set; }

            /// <summary>
            /// A symbol not in the table gets FirstOrDefault's default pair, so its code is 0, the
            /// same as '0'. Volume fills the low six bits of the second byte, so it is meant to be
            /// 0 to 63. Duration keeps only its low 16 bits, high byte first; for example 800 gives
            /// 0x03, 0x20.
            /// </summary>
            public static byte[] MakePacket(char dtmf_symbol, bool end, int volume, int duration)
            {
                return new byte[]
                {
                    _payloadEvents.FirstOrDefault(pair => pair.Value == dtmf_symbol).Key,
                    (byte)((end ? 0x80 : 0) | volume), //по 3ей строке фиксируем что пакет E=1
                    (byte)(duration >> 8),
                    (byte)(duration & 0x00ff)
                };
            }

            /// <summary>
            /// Needs at least four bytes; a shorter array makes the indexing throw
            /// IndexOutOfRangeException.
            /// </summary>
            public RTPEvent(byte[] data)
            {
                // Codes outside 0 to 15 become '\x00', the same character ResultSymbols uses for
                // silence.
                if (_payloadEvents.ContainsKey(data[0]))
                    Event = _payloadEvents[data[0]];
                else
                    Event = '\x00';

                End = ((data[1] & 0x80) == 0x80);
                Reserved = ((data[1] & 0x40) == 0x40);
                Volume = (data[1] & 0x3f);
                // Big-endian: bytes 0x03, 0x20 give 3 * 256 + 32 = 800.
                Duration = (data[2] << 8) + data[3];
            }
        }

        #endregion

        #region Symbols recognition

        /// <summary>
        /// Indices 0 to 15 follow the keypad grid, with the low tone as the row and the high tone
        /// as the column, matching _getSymbolFromCoefs's result. Index 16 is silence, and 17 is
        /// returned on every block that brings no change.
        /// </summary>
        public static char[] ResultSymbols = new char[18] {  '1', '2', '3', 'A', //0-3
                                                             '4', '5', '6', 'B', //4-7
                                                             '7', '8', '9', 'C', //8-11
                                                             '*', '0', '#', 'D', //12-15
                                                             '\x00',             //16 - silence      
                                                             '+' };              //17 - disable

        double _samplingRate; //sampling rate, Hz

        /// <summary>
        /// Holds a count of blocks: the constructor divides the millisecond value by the block
        /// length, and the two digit counts below are converted the same way.
        /// </summary>
        int _gapMaxBlocksCount; //maximum performances count between symbols (default 60 000 ms)
        /// <summary>
        /// Linear value 10^(dB/10) computed by the constructor; _snThreshold is converted the same
        /// way.
        /// </summary>
        double _silenceThreshold; //minimum frequency level
        int _digitMinBlocksCount; //minimum symbol performance length (ms)
        int _digitMaxBlocksCount; //maximum symbol performance length (ms)
        double _snThreshold; //symbol to noise ratio
        double _enterThresholCoef; //right threshold crossing coefficient (0 - 1)
        double _leaveThresholCoef; //left threshold crossing coefficient (0 - 1)

        /// <summary>
        /// One Goertzel value per DTMF tone, overwritten each block; indices 0 to 3 are the low
        /// group (697 to 941 Hz) and 4 to 7 the high group (1209 to 1633 Hz).
        /// </summary>
        double[] _dtmfCoefs = new double[DTMFSignal.DTMFFreqs.Length];

        /// <summary>
        /// Circular window of the last _digitMinBlocksCount instant symbols; _bufferPos points at
        /// the oldest entry, which is the next one overwritten.
        /// </summary>
        int[] _instantSymbolBuffer; //current block symbol
        int _bufferPos;
        /// <summary>
        /// Count of each digit 0 to 15 in the window. It must stay in step with the buffer, because
        /// an entry leaves the count only when its slot is overwritten.
        /// </summary>
        int[] _digitHistogram;

        /// <summary>
        /// Smoothed symbol from the last block (0 to 16, or 17 before the first block), and the
        /// number of consecutive blocks it has lasted.
        /// </summary>
        int _currentSymbolNum;
        int _currentSymbolLen;

        #endregion

        #region Low level

        /// <summary>
        /// Values 16 (silence) and 17 (blank) are stored in the window but never counted, so a
        /// window of silence leaves every count at zero.
        /// </summary>
        void _addInstantSymbolToHist( int symbol_num )
        {
            int firstBlockSymbol = _instantSymbolBuffer[_bufferPos];
            if (firstBlockSymbol < 16)
                _digitHistogram[firstBlockSymbol]--;

            if (symbol_num < 16)
                _digitHistogram[symbol_num]++;

            _instantSymbolBuffer[_bufferPos] = symbol_num;
            _bufferPos = (_bufferPos + 1) % _instantSymbolBuffer.Length;
        }

        /// <summary>
        /// Hysteresis: the current digit survives while its share of the window is at least the
        /// leave coefficient, and a new digit needs the larger enter coefficient. With 20 ms blocks
        /// and a 100 ms minimum, the window is 5 blocks, so a digit needs 4 of 5 to start (0.8) and
        /// 3 of 5 to continue (0.6). If no digit qualifies, the result is 16.
        /// </summary>
        int _getSymbolFromHist()
        {
            //first checking is the previous symbol changed (middle threshold)
            if (_currentSymbolNum < 16)
            {
                if ((double)_digitHistogram[_currentSymbolNum] / _digitMinBlocksCount >= _leaveThresholCoef)
                    return _currentSymbolNum;
            }

            // If several digits pass, the lowest index wins; with an enter coefficient above 0.5
            // only one can pass.
            for (int i = 0; i < 16; ++i)
            {
                if ((double)_digitHistogram[i] / _digitMinBlocksCount >= _enterThresholCoef)
                    return i;
            }

            return 16;
        }

        /// <summary>
        /// Classifies one block from _dtmfCoefs alone, returning 0 to 15 for a digit or 16 for any
        /// block it rejects.
        /// </summary>
        int _getSymbolFromCoefs( )
        {
            //two main frequencies detection
            int bestFreq1, bestFreq2;

            // Tracks the two largest values; starting from indices 0 and 1 and looping from 1
            // still ranks index 1 correctly against index 0.
            bestFreq1 = 0;
            bestFreq2 = 1;
            for( int i = 1; i < 8; i++ )
            {
                if (_dtmfCoefs[i] > _dtmfCoefs[bestFreq1])
                {
                    bestFreq2 = bestFreq1;
                    bestFreq1 = i;
                }
                else if (_dtmfCoefs[i] > _dtmfCoefs[bestFreq2])
                    bestFreq2 = i;
            }
            

            //signal level testing (silence gate)
            if (_dtmfCoefs[bestFreq1] < _silenceThreshold  &&  _dtmfCoefs[bestFreq2] < _silenceThreshold)
                return 16;

            //order the frequencies: low band first
            if (bestFreq1 > bestFreq2)
            {
                // The swap puts the low-group index first, which the band test and the result
                // formula rely on.
                int tmp;
                tmp = bestFreq1; bestFreq1 = bestFreq2; bestFreq2 = tmp;
            }

            //two band signal detection
            if (bestFreq1 >= 4 || bestFreq2 < 4)
                return 16;

            //two main frequencies must exceed the others by the signal to noise threshold
            double freqs = (_dtmfCoefs[bestFreq1] + _dtmfCoefs[bestFreq2]) / 2;
            // Mean of the six other tones; the mean of the two peaks must be at least _snThreshold
            // times this, which at the default 6 dB is about 3.98.
            double others = 0;
            for( int i = 0; i < 8; ++ i )
            {
                if (i != bestFreq1 && i != bestFreq2)
                    others += _dtmfCoefs[i];
            }
            others /= 6;

            if (freqs / others < _snThreshold)
                return 16;

            //check for the noise
            double thr = (freqs + others) / 2.0;
            // Both peaks must lie above the midpoint between the peak mean and the noise mean, and
            // above the silence level. Every other tone must lie below that midpoint, so a third
            // strong tone rejects the block.
            for (int i = 0; i < 8; ++i)
            {
                if (i == bestFreq1 || i == bestFreq2)
                {
                    if (_dtmfCoefs[i] < thr || _dtmfCoefs[i] < _silenceThreshold)
                        return 16;
                }
                else
                {
                    if (_dtmfCoefs[i] >= thr)
                        return 16;
                }
            }
            // Row times four plus column: 770 Hz (index 1) with 1336 Hz (index 5) gives 1 * 4 + 5
            // - 4 = 5, and ResultSymbols[5] is '5'.
            return bestFreq1 * 4 + bestFreq2 - 4;
        }

        /// <summary>
        /// Static helper for out-of-band digits; it keeps no state and does not touch the in-band
        /// detector.
        /// </summary>
        public static RTPEvent ParseOutbandDtmf(byte[] data)
        {
            return new RTPEvent(data);
        }

        #endregion

        /// <summary>
        /// Returns the new symbol only on the block where the smoothed result changes ('\x00' when
        /// it becomes silence), and '+' on every other block. symbol_max_len_reached is set when a
        /// digit outlasts _digitMaxBlocksCount or silence outlasts _gapMaxBlocksCount.
        /// </summary>
        public char ProcessBlock( short[] samples, out bool symbol_max_len_reached )
        {
            symbol_max_len_reached = false;

            // Each tone frequency is divided by the sampling rate, so the Goertzel call gets a
            // normalized frequency, for example 697 / 8000 at 8 kHz.
            for (int i = 0; i < DTMFSignal.DTMFFreqs.Length; ++i)
                _dtmfCoefs[i] = RTPAudio.GoertzelAlgorithm.GetFreqValue(samples, DTMFSignal.DTMFFreqs[i] / _samplingRate);

            int instantSymbol = _getSymbolFromCoefs();
            _addInstantSymbolToHist(instantSymbol);
            int resultSymbol = _getSymbolFromHist();

            // The constructor sets the current symbol to 17, which _getSymbolFromHist never
            // returns, so the first block always counts as a change.
            if( resultSymbol != _currentSymbolNum ) //symbol change
            {
                _currentSymbolLen = 1;
                _currentSymbolNum = resultSymbol;
                return ResultSymbols[_currentSymbolNum];
            }
            else  //symbol continue
            {
                _currentSymbolLen++;

                if( _currentSymbolNum < 16 && _currentSymbolLen > _digitMaxBlocksCount ||
                    _currentSymbolNum == 16 && _currentSymbolLen > _gapMaxBlocksCount )
                {
                    symbol_max_len_reached = true;
                    // Resetting the length raises the flag again after another full span if the
                    // same symbol keeps going, rather than on every block after the first.
                    _currentSymbolLen = 0;
                }

                return ResultSymbols[17];
            }
        }

        /// <summary>
        /// One-block check with no smoothing: it updates only _dtmfCoefs and leaves the window,
        /// counts and current symbol untouched.
        /// </summary>
        public bool TestBlockOnDigit( short[] samples )
        {
            for (int i = 0; i < DTMFSignal.DTMFFreqs.Length; ++i)
                _dtmfCoefs[i] = RTPAudio.GoertzelAlgorithm.GetFreqValue(samples, DTMFSignal.DTMFFreqs[i] / _samplingRate);

            int instantSymbol = _getSymbolFromCoefs();
            return instantSymbol < 16;
        }

        /// <summary>
        /// Empties the window by filling it with the uncounted blank value 17 and zeroing the
        /// counts together; _bufferPos, the current symbol and its length are kept.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _instantSymbolBuffer.Length; ++i)
                _instantSymbolBuffer[i] = 17; //blank symbol

            for (int i = 0; i < 16; ++i)
                _digitHistogram[i] = 0;
        }

        /// <summary>
        /// Converts the millisecond and decibel settings into block counts and linear thresholds.
        /// With 20 ms blocks and the defaults, the gap is 60000 / 20 = 3000 blocks and the minimum
        /// digit is 100 / 20 = 5 blocks. The maximum digit is (5000 + (0.2 + 0.4) * 100) / 20 = 253
        /// blocks, and the silence level is 10^(20/10) = 100.
        /// </summary>
        public DTMFDetector( int block_len_ms, //block len in ms
                             int sampling_rate, //sampling rate
          
                             int gap_max_len_ms = 60000, //maximum performances count between symbols (default 60 000 ms)
                             double silence_threshold_dB = 20.0, //minimum frequency level
                             int digit_min_len_ms = 100, //minimum symbol performance length (ms)
                             int digit_max_len_ms = 5000, //maximum symbol performance length (ms)
                             double sn_threshold_dB = 6.0, //symbol to noise ratio (dB)
                             double enter_threshol_coef = 0.8, //right threshold crossing coefficient (0 - 1)
                             double leave_threshol_coef = 0.6 ) //left threshold crossing coefficient (0 - 1)
        {
            //conversion
            _samplingRate = sampling_rate;

            _gapMaxBlocksCount = (int)Math.Round(gap_max_len_ms / (double) block_len_ms, 0, MidpointRounding.AwayFromZero);
            // Math.Exp(dB * ln 10 / 10) equals 10^(dB/10).
            _silenceThreshold = Math.Exp(silence_threshold_dB * Math.Log(10.0) / 10.0);
            _digitMinBlocksCount = (int)Math.Round(digit_min_len_ms / (double) block_len_ms, 0, MidpointRounding.AwayFromZero);
            _digitMaxBlocksCount = (int)Math.Round((digit_max_len_ms + ((1-enter_threshol_coef) + (1-leave_threshol_coef)) * digit_min_len_ms) / (double) block_len_ms, 0, MidpointRounding.AwayFromZero);
            _snThreshold = Math.Exp(sn_threshold_dB * Math.Log(10.0) / 10.0);

            _enterThresholCoef = enter_threshol_coef;
            _leaveThresholCoef = leave_threshol_coef;

            // The window is one minimum digit long in blocks, so the enter and leave shares are
            // fractions of one minimum digit.
            _instantSymbolBuffer = new int[_digitMinBlocksCount];
            _digitHistogram = new int[16];
            Clear();
            _currentSymbolNum = 17;
        }
    }
}
