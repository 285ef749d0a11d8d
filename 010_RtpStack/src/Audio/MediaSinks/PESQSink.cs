using System;
using System.Linq;
using System.Text;
using NAudio.Wave;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using System.Runtime.CompilerServices;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace RtpStack.Audio.MediaSinks
{
    /// <summary>
    /// Correlates the received stream against the etalon sample by sample. Once the coefficient
    /// first exceeds the threshold, the next _preliminarySearchFragmentLen positions are scanned
    /// for the peak. The matching stretch is then scored by PESQ and the sink stops.
    /// </summary>
    public class PESQSink : AudioSinkBase, PESQSinkBase
    {
        //Осуществляется сравнение эталона, записанного в файле etalonFileName, с сигналом, проходящим через вызов метода HandleSamples.
        //Вычисляется грубое смещение эталона относительно принятого сигнала. Для этого осуществляется сравнение максимального по энергии фрагмента эталона (длиной preliminarySearchFragmentLen)
        //и принятого сигнала, записываемого в кольцевой буфер.

        string _etalonFileName;                 //Имя wav-файла с эталоном
        double _detectThresholdCoef;            //Минимальное значение коэффициента корреляции эталона и его отображения в принятом сигнале, превышая которое выполняется грубая синхронизация
        int _preliminarySearchFragmentLen;      //Длина фрагмента эталона, по которому осуществляется предварительный корреляционный анализ и определение примерного его местоположения

        //Эталон читается из файла и сохраняется в этом поле
        short[] _etalon;
        //Кольцевой буфер для записи принимаемого сигнала
        short[] _buffer;
        int _bufferPos; //Позиция записи в буфер.

        double _etalonLvl;              //Уровень сигнала в эталоне
        int _globalPos;                 //Позиция записи во входном сигнале. Не используется
        int _searchingMaxPos;           //Позиция в буфере, с которой начинают искать максимального корреляционного коэффициента
        int _maxEtalonPos;              //Позиция в эталоне фрагмента (длиной _preliminarySearchFragmentLen), имеющего наибольшую энергию
        int _maxCorrPos;                //Позиция максимального корреляционного коэффициента
        double _etalonLvlSmall;         //Уровень сигнала во фрагменте эталона с наибольшей энергией
        bool _correlWholeetalon;        //Корреляция производится по всему эталону или только по фрагменту _preliminarySearchFragmentLen
        double _maxCorrCoef;            //Величина максимального корриляционного коэффициента

        PESQ.PESQDSP _pesq;

        private void _testWaveFormat(WaveFormat wave_format)
        {
            if (wave_format.SampleRate != AudioStartCondition.SamplingRate ||
                wave_format.BitsPerSample != 16 ||
                wave_format.Channels != 1 ||
                wave_format.Encoding != WaveFormatEncoding.Pcm)
            {
                throw new Exception("Unsupported wav file format");
            }
        }

        /// <summary>
        /// Running maximum of every coefficient seen. The detection logic never reads it.
        /// </summary>
        double max_corr_coef = -1;

        //Возвращает позицию фрагмента (длиной по preliminary_search_fragment_len) эталона, имеющеего наиболее высокую энергию
        private void _getetalonMaxPos()
        {
            _maxEtalonPos = 0;
            double amp = 0;
            for (int i = 0; i < _preliminarySearchFragmentLen; i++)
            {
                amp += Math.Abs((Int32)_etalon[i]);
            }
            double maxamp = amp;
            // The window slides one sample per step, so each step adds the entering sample and
            // drops the leaving one. The loop stops 2*_preliminarySearchFragmentLen short of the
            // end. The chosen window therefore always ends at least one fragment length before the
            // etalon does.
            for (int i = 0; i < _etalon.Length - 2 * _preliminarySearchFragmentLen; i++)
            {
                amp += Math.Abs((Int32)_etalon[_preliminarySearchFragmentLen + i]) - Math.Abs((Int32)_etalon[i]);
                if (amp > maxamp)
                {
                    maxamp = amp;
                    // The sum after step i covers the window that starts at i+1.
                    _maxEtalonPos = i + 1;
                }
            }
        }

        //В приемном буфере (выполняется запись) выделяется фрагмент длиной эталон, с которым будет производиться оценка PESQ,
        //которая может быть длительной, поэтому этот фрагмент выделяется отдельно.
        private short[] _getEtalonImage(short[] signal, int n)
        {
            short[] res = new short[_etalon.Length];
            // n is an offset from the oldest sample in the ring, and _bufferPos is where the
            // oldest sample sits. Samples past the end of the ring wrap to the start, and anything
            // still short is taken from the current input block.
            int pos = _bufferPos + n;
            int s = Math.Max(0, pos - _buffer.Length);
            int l = Math.Min(_etalon.Length, Math.Max(0, _buffer.Length - pos));
            Array.Copy(_buffer, Math.Min(pos, _buffer.Length), res, 0, l);
            if (l < _etalon.Length)
            {
                int l1 = Math.Min(_etalon.Length - l, Math.Max(0, _bufferPos - s));
                Array.Copy(_buffer, Math.Min(s, _bufferPos), res, l, l1);
                if (l + l1 < _etalon.Length)
                {
                    int s2 = Math.Max(0, s - _bufferPos);
                    int l2 = Math.Min(_etalon.Length - l - l1, signal.Length - s2);
                    Array.Copy(signal, s2, res, l + l1, l2);
                    if (l + l1 + l2 < _etalon.Length)
                    {
                        // This fires if the ring plus the current block cannot supply a full
                        // etalon length from position n.
                        throw new Exception("Error with length of data in PESQSink.");
                    }
                }
            }
            return res;
        }
        //Получает код коэффициента корреляции, показывающего, насколько принятый сигнал похож на эталон
        private double _getCorrCoef(short[] signal, int n)
        {
            double sum = 0;
            double lvl = 0;
            n += _preliminarySearchFragmentLen;
            for (int i = 0; i < _etalon.Length; i++)
            {
                // Position n+i counts from the oldest buffered sample. Positions beyond the ring
                // length fall into the current input block.
                int _pos = n + i;
                int z;
                if (_pos < _buffer.Length)
                {
                    z = _buffer[(_bufferPos + _pos) % _buffer.Length];
                }
                else
                {
                    z = signal[_pos - _buffer.Length];
                }
                sum += z * _etalon[i];
                lvl += z * z;
            }
            // The absolute value makes an inverted copy of the signal count as a match. The result
            // is |mean product| / (RMS received * RMS etalon), roughly 0..1.
            sum = Math.Abs(sum / _etalon.Length);
            lvl = Math.Sqrt(lvl / _etalon.Length);
            // A silent input or a silent etalon yields 0 instead of dividing by zero.
            return lvl * _etalonLvl > double.Epsilon ? sum / (lvl * _etalonLvl) : 0;
        }
        //Получает код коэффициента корреляции, показывающего, насколько принятый сигнал похож на эталон
        private double _getCorrCoefSmall(short[] signal, int n)
        {
            double sum = 0;
            double lvl = 0;
            // This shift lines the window up with where the high-energy fragment sits inside the
            // full etalon alignment being tested. The fragment starts at _maxEtalonPos, and the
            // extra _preliminarySearchFragmentLen keeps the read position inside the data already
            // available.
            n += _preliminarySearchFragmentLen;
            for (int i = _maxEtalonPos; i < _maxEtalonPos + _preliminarySearchFragmentLen; i++)
            {
                int _pos = n + i;
                int z;
                if (_pos < _buffer.Length)
                {
                    z = _buffer[(_bufferPos + _pos) % _buffer.Length];
                }
                else
                {
                    z = signal[_pos - _buffer.Length];
                }
                sum += z * _etalon[i];
                lvl += z * z;
            }
            sum = Math.Abs(sum / _preliminarySearchFragmentLen);
            lvl = Math.Sqrt(lvl / _preliminarySearchFragmentLen);
            // With the 4000-sample default and a quiet fragment, the denominator can fall under
            // double.Epsilon, and the result is then 0.
            return lvl * _etalonLvlSmall > double.Epsilon ? sum / (lvl * _etalonLvlSmall) : 0;
        }

        public PESQSink(string etalon_file_name, IDispatcher dispatcher,
                        double detect_threshold_coef = 0.55, int preliminary_search_fragment_len = 4000)
            : base(dispatcher)
        {
            _etalonFileName = etalon_file_name;
            _detectThresholdCoef = detect_threshold_coef;
            _preliminarySearchFragmentLen = preliminary_search_fragment_len;

            _correlWholeetalon = false;
            _globalPos = 0;
            _maxCorrCoef = 0;
            // A value of -1 means the threshold has not yet been crossed. Values of 0 and above
            // count samples since it was crossed.
            _searchingMaxPos = -1;
        }

        public event EventHandler<ValueEventArgs<double>> PesqMosCalculated;

        public double PesqMos
        {
            get; private set;
        }

        /// <summary>
        /// A true return means the MOS was produced on this call. Events and the sink-stopped
        /// notice are posted to the dispatcher, not raised inline.
        /// </summary>
        public override bool HandleSamples(System.Array samples)
        {
            bool res = false;

            if (IsStarted) //Если принятый сигнал интересует
            {
                short[] input = samples as short[]; //Будем интерпретировать входной сигнал как массив значений типа short

                if (input != null)
                {
                    float[] chk = new float[input.Length];

                    for (int i = 0; i < input.Length; i++) //Начинаем корреляционный анализ
                    {
                        double val; //Коэффициент корреляции, 0..1
                        if (_correlWholeetalon) //По всему эталону
                        {
                            val = _getCorrCoef(input, i);
                        }
                        else //По особенному участку
                        {
                            val = _getCorrCoefSmall(input, i);
                        }


                        if (val > max_corr_coef)
                        {
                            max_corr_coef = val;
                        }


                        chk[i] = (float)val;

                        if (_searchingMaxPos < 0)
                        {
                            //Если в буфере ещё не обнаружен фрагмент, дающий максимальный коэффициент корреляции (нарастание), ищем его
                            if (val > _detectThresholdCoef) //Если кэф. корреляции выше порогового его значения
                            {
                                //Начинаем поиск максимального
                                _searchingMaxPos = 1;
                                // The peak position is relative to where the threshold was first
                                // crossed.
                                _maxCorrPos = 0;
                                _maxCorrCoef = val;
                            }
                        }
                        else
                        {
                            //Если порог уже пройден, продолжаем поиск максимального значения коэффициента корреляции.
                            //Из цепочки позиций выбираем ту, которая даёт наибольший коэффициент корреляции

                            if (val > _maxCorrCoef) //Если текущий коэффициент корреляции больше найденного максимума
                            {
                                _maxCorrCoef = val;
                                _maxCorrPos = _searchingMaxPos;
                            }

                            _searchingMaxPos++; //Устанвливаем в след. позицию.


                            if (_searchingMaxPos >= _preliminarySearchFragmentLen)
                            {
                                //В буфере записано достаточное количество данных для оценки MOS. Получаем это эталонное сообщение
                                short[] pesqsample = _getEtalonImage(input, _maxCorrPos + i + 1); 

                                //Оценка MOS
                                PesqMos = _pesq.GetPesqMos(_etalon, pesqsample); 

                                // Clearing IsStarted also skips the ring write below, so later
                                // calls ignore their data.
                                IsStarted = false;

                                Dispatcher.BeginInvoke(
                                    () =>
                                    {
                                        PesqMosCalculated.Raise(this, new ValueEventArgs<double>(PesqMos));
                                    }
                                );

                                RaiseSinkStoppedOnDispatcher(true, "PESQ MOS Calculated");


                                
                                res = true;

                                break; //Больше не нужны данные
                            }
                        }
                    }


                    // The ring is written only after the whole block is correlated. During the
                    // loop every position therefore refers to the pre-block ring plus this block.
                    if (IsStarted)
                    {
                        //Запись принятого сигнала в кольцевой буфер

                        int n1 = Math.Min(_buffer.Length, input.Length);
                        // Only the newest _buffer.Length samples of a long block are kept. The
                        // copy is split in two where the ring wraps.
                        int l1 = Math.Min(_buffer.Length - _bufferPos, n1);
                        int l2 = n1 - l1;
                        if (l1 > 0)
                        {
                            Array.Copy(input, input.Length - n1, _buffer, _bufferPos, l1);
                        }
                        if (l2 > 0)
                        {
                            Array.Copy(input, input.Length - l2, _buffer, 0, l2);
                        }
                        _bufferPos = (_bufferPos + n1) % _buffer.Length;
                    }

                    _globalPos += input.Length;
                    
                }

            }
            return res;
        }

        public void StartDetecting()
        {
            IsStarted = true;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            AudioStartCondition = start_conditions as AudioChannelStartCondition;

            //Загружаем в память образец сигнала
            WaveFileReader reader = new WaveFileReader(_etalonFileName);

            try
            {
                _testWaveFormat(reader.WaveFormat);

                if (reader.Length <= 0)
                {
                    throw new Exception("Etalon is empty");
                }

                byte[] byte_buf = new byte[reader.Length];
                reader.Read(byte_buf, 0, (int)reader.Length);

                _etalon = new short[reader.Length / sizeof(short)];
                Buffer.BlockCopy(byte_buf, 0, _etalon, 0, (int)reader.Length);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                reader.Close();
            }


            // The ring holds etalon length minus 1 plus one fragment. That is enough to still hold
            // a full etalon image after the peak search runs a further fragment length. Example: a
            // 80000-sample etalon with 4000 as the fragment length gives a ring of 83999.
            if (_preliminarySearchFragmentLen < _etalon.Length)
            {
                _buffer = new short[_etalon.Length - 1 + _preliminarySearchFragmentLen]; //Буфер для записи
            }
            else
            {
                _buffer = new short[2 * _etalon.Length - 1]; //Буфер для записи
                // A fragment as long as the etalon means the whole etalon is correlated at each
                // position instead.
                _preliminarySearchFragmentLen = _etalon.Length;
                _correlWholeetalon = true;
            }

            _bufferPos = 0; //Устновка на начало записи

            //Вычисляем энергию в образце сигнала
            _etalonLvl = 0;
            for (int i = 0; i < _etalon.Length; i++)
            {
                // Squares are computed in int. 32767² still fits, so the sum cannot overflow per
                // term.
                _etalonLvl += _etalon[i] * _etalon[i];
            }
            _etalonLvl = Math.Sqrt(_etalonLvl / _etalon.Length);

            //Определяем фрагмент эталона с максимальной энергией
            if (!_correlWholeetalon)
            {
                _getetalonMaxPos();

                _etalonLvlSmall = 0;
                for (int i = _maxEtalonPos; i < _maxEtalonPos + _preliminarySearchFragmentLen; i++)
                {
                    _etalonLvlSmall += _etalon[i] * _etalon[i];
                }
                _etalonLvlSmall = Math.Sqrt(_etalonLvlSmall / _preliminarySearchFragmentLen);
            }

            _pesq = new PESQ.PESQDSP(AudioStartCondition.SamplingRate);
        }

        public override void Close()
        {
            
            base.Close();
        }
    }
}
