using System.Collections.Generic;


namespace RtpStack.Audio
{
    /// <summary>
    /// Класс для генерации DTMF сигналов, принципы DTMF сигнализации можно посмотреть на
    /// http://en.wikipedia.org/wiki/DTMF
    /// </summary>
    public class DTMFSignal
    {
        #region DTMF table

        /// <summary>
        /// Same keypad order as ResultSymbols; index i uses low tone i/4 and high tone 4+i%4.
        /// </summary>
        public static char[] DTMFSymbols = new char[16] {'1', '2', '3', 'A',
                                                         '4', '5', '6', 'B',
                                                         '7', '8', '9', 'C',
                                                         '*', '0', '#', 'D'};

        /// <summary>
        /// Indices 0-3 are the low group and 4-7 the high group; the detector depends on this
        /// split.
        /// </summary>
        public static int[] DTMFFreqs = new int[] { 697, 770, 852, 941, 1209, 1336, 1477, 1633 };

        private static Dictionary<char, int[]> _dtmfTable = new Dictionary<char, int[]>()
        {
            { '1', new int[] { DTMFFreqs[0], DTMFFreqs[4] } },
            { '2', new int[] { DTMFFreqs[0], DTMFFreqs[5] } },
            { '3', new int[] { DTMFFreqs[0], DTMFFreqs[6] } },
            { 'A', new int[] { DTMFFreqs[0], DTMFFreqs[7] } },

            { '4', new int[] { DTMFFreqs[1], DTMFFreqs[4] } },
            { '5', new int[] { DTMFFreqs[1], DTMFFreqs[5] } },
            { '6', new int[] { DTMFFreqs[1], DTMFFreqs[6] } },
            { 'B', new int[] { DTMFFreqs[1], DTMFFreqs[7] } },

            { '7', new int[] { DTMFFreqs[2], DTMFFreqs[4] } },
            { '8', new int[] { DTMFFreqs[2], DTMFFreqs[5] } },
            { '9', new int[] { DTMFFreqs[2], DTMFFreqs[6] } },
            { 'C', new int[] { DTMFFreqs[2], DTMFFreqs[7] } },

            { '*', new int[] { DTMFFreqs[3], DTMFFreqs[4] } },
            { '0', new int[] { DTMFFreqs[3], DTMFFreqs[5] } },
            { '#', new int[] { DTMFFreqs[3], DTMFFreqs[6] } },
            { 'D', new int[] { DTMFFreqs[3], DTMFFreqs[7] } }
         };

        #endregion

        /// <summary>
        /// Создание объекта-генератора сигналов. В конструкторе указывается частота дескретизации сигналов 
        /// и их уровень.
        /// </summary>
        /// <param name="sampling_rate"></param>
        public DTMFSignal( int sampling_rate, int magn = 2000 )
        {
            _samplingRate = sampling_rate;
            _magn = magn;
        }

        /// <summary>
        /// Генерация сигнала, соответствующего направляемой в функцию последовательности DTMF символов
        /// </summary>
        /// <param name="dtmf_sequence">последовательность DTMF символов</param>
        /// <param name="symbol_len_ms">длина одного символа</param>
        /// <param name="gap_len_ms">
        /// пауза между символами (необходимо устанавливать, если предполагается подача медленных сигналы - от 350 мс)
        /// </param>
        public void Generate( string dtmf_sequence, int symbol_len_ms = 500, int gap_len_ms = 300 )
        {
            // Millisecond lengths become samples: 500 ms at 8000 Hz gives 4000 samples.
            int symbol_len = symbol_len_ms * _samplingRate / 1000;
            int gap_len = gap_len_ms * _samplingRate / 1000;

            _writePosition = 0;
            // Gaps are left as the zeros of the new array. A symbol not in the table throws
            // KeyNotFoundException.
            DTMFData = new short[dtmf_sequence.Length * (symbol_len + gap_len)];

            foreach( char ch in dtmf_sequence )
            {
                _generateSymbol(_dtmfTable[ch], symbol_len);
                _generateGap(gap_len);
            }
        }

        /// <summary>
        /// Генерация сигнала, соответствующего одному DTMF символу.
        /// Данная функция может генерировать непрерывную последовательность одинаковых DTMF сигналов
        /// </summary>
        /// <param name="dtmf_symbol"></param>
        /// <param name="symbol_len"></param>
        /// <param name="continue_phase"></param>
        public void GenerateSymbol( char dtmf_symbol, int symbol_len, bool continue_phase = false)
        {
            // With continue_phase set, the sample counter carries on from the last call, so
            // back-to-back buffers join without a phase jump.
            _phase = continue_phase ? _phase : 0;
            _writePosition = 0;
            DTMFData = new short[symbol_len];
            _generateSymbol(_dtmfTable[dtmf_symbol], symbol_len);
        }

        private void _generateSymbol(int[] symbol_freqs, int symbol_len)
        {
            SinGenerator.Generate16s(DTMFData, _writePosition, _samplingRate, symbol_freqs, _magn, symbol_len, _phase);

            // Phase is counted in samples since the last reset.
            _phase += symbol_len;
            _writePosition += symbol_len;
        }

        private void _generateGap(int gap_len)
        {
            _writePosition += gap_len;
        }

        #region DTMF описывающие DTMF сигнал параметры

        private int _samplingRate;
        private int _magn;
        private int _writePosition;
        private int _phase;

        public short[] DTMFData { get; private set; }

        #endregion
    }
}
