using System;
using System.Linq;
using System.Text;
using NAudio.Wave;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using System.Runtime.CompilerServices;
using BuildingBlocksForThreadedDesigns.Extensions;
using DSP_CLR;

namespace RtpStack.Audio.MediaSinks
{
    //Версия с линейным буфером: положение эталона в принятом сигнале определяется по максимуму ВКФ.
    public class PESQSink_linear_buffer : AudioSinkBase, PESQSinkBase
    {
        //В этой версии осуществляется запись в буфер длиной signalLenSec. Длительность буфера должна быть не меньше длительности эталонного сигнала
        //В буфере определяется положение максимуна ВКФ. Сообщение, находящиеся в буфер в окрестности этого максимума подвергается оценке PESQ

        string _etalonFileName;                 //Имя wav-файла с эталоном
        double _detectThresholdCoef;            //Минимальное значение коэффициента корриляции эталона и принятого его отображения, превышая которое производится поиск максимального значения ВКФ
        int _preliminarySearchFragmentLen;      //Длина фрагмента эталона, по которому осуществляется предварительный корриляционный анализ и определение примерного его местоположения

        //Эталон читается из файла и хранится в памяти
        short[] _etalon;

        //ПРИЁМНЫЙ БУФЕР
        short[] _buffer;
        double _etalonLvl;          //Уровень сигнала в эталоне
        int _bufferPos;             //Позиция записи в буфер
        int _searchingMaxPos;       //Позиция в буфере, с которой начинают искать максимума ВКФ
        int _maxEtalonPos;          //Позиция в эталоне фрагмента (_preliminarySearchFragmentLen), имеющего наибольшую энергию
        int _maxCorrPos;            //Позиция максимального значения ВКФ
        double _etalonLvlSmall;     //Уровень сигнала во фрагменте эталона с наибольшей энергией
        double _maxCorrCoef;        //Величина максимального корриляционного коэффициента
        double _signalLenSec;       //Длительность записываемого сигнала, сек

        PESQ.PESQDSP _pesq;
        IppCorr _crossCorr;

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

        double max_corr_coef = -1;

        //Получает позицию фрагмента эталона, имеющеего наибольшую энергию
        private void _getetalonMaxPos()
        {
            _maxEtalonPos = 0;
            double amp = 0;
            for (int i = 0; i < _preliminarySearchFragmentLen; i++)
            {
                amp += Math.Abs((Int32)_etalon[i]);
            }
            double maxamp = amp;
            for (int i = 0; i < _etalon.Length - 2 * _preliminarySearchFragmentLen; i++)
            {
                amp += Math.Abs((Int32)_etalon[_preliminarySearchFragmentLen + i]) - Math.Abs((Int32)_etalon[i]);
                if (amp > maxamp)
                {
                    maxamp = amp;
                    _maxEtalonPos = i + 1;
                }
            }
        }

        public PESQSink_linear_buffer(string etalon_file_name, IDispatcher dispatcher, double signal_len_sec,
            double detect_threshold_coef = 0.55, int preliminary_search_fragment_len = 4000)
            : base(dispatcher)
        {
            _etalonFileName = etalon_file_name;
            _signalLenSec = signal_len_sec;
            _detectThresholdCoef = detect_threshold_coef;
            _preliminarySearchFragmentLen = preliminary_search_fragment_len;

            _bufferPos = 0;

            _maxCorrCoef = 0;
            _searchingMaxPos = -1;
        }

        public event EventHandler<ValueEventArgs<double>> PesqMosCalculated;

        public double PesqMos
        {
            get; private set;
        }

        public override bool HandleSamples(System.Array samples)
        {
            bool res = false;

            if (IsStarted) //Если принятый сигнал интересует
            {
                short[] input = samples as short[]; //Будем интерпретировать входной сигнал как массив значений типа short

                if (input != null)
                {
                    // Once the buffer is full, n1 becomes 0 and further input is dropped.
                    int n1 = Math.Min(input.Length, _buffer.Length - _bufferPos);

                    Array.Copy(input, 0, _buffer, _bufferPos, n1);

                    _bufferPos += n1;

                    // Correlation starts only after more than one fragment has been recorded.
                    if (_bufferPos > _preliminarySearchFragmentLen)
                    {
                        double maxVal;
                        int maxPos;
                        // The search window covers the new block plus the preceding fragment. A
                        // match that straddles block boundaries is therefore still seen.
                        _crossCorr.CalcMaxCrossCorrCoefAndPos(_buffer, _bufferPos - _preliminarySearchFragmentLen - n1, _preliminarySearchFragmentLen + n1, _etalon, out maxVal, out maxPos);

                        if (maxVal > _maxCorrCoef)
                        {
                            _maxCorrCoef = maxVal;
                            _maxCorrPos = maxPos;
                        }
                    }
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

            if (_etalon.Length < _preliminarySearchFragmentLen)
            {
                throw new Exception("Etalon duration should be greater than " + (double)_preliminarySearchFragmentLen / AudioStartCondition.SamplingRate + " sec");
            }

            // Example: 8000 Hz with 20 s gives a 160000-sample buffer, which must be at least the
            // etalon length.
            int buflen = (int)(AudioStartCondition.SamplingRate * _signalLenSec);
            if (buflen < _etalon.Length)
            {
                throw new Exception("Signal duration should be greater than the etalon duration");
            }

            _crossCorr = new IppCorr();

            //Буфер для записи
            _buffer = new short[buflen];	

            //Вычисляем энергию эталоне
            _etalonLvl = 0;
            for (int i = 0; i < _etalon.Length; i++)
            {
                _etalonLvl += _etalon[i] * _etalon[i];
            }
            _etalonLvl = Math.Sqrt(_etalonLvl / _etalon.Length);

            //Определяем фрагмент эталона с максимальной энергией
            _getetalonMaxPos();

            for (int i = _maxEtalonPos; i < _maxEtalonPos + _preliminarySearchFragmentLen; i++)
            {
                _etalonLvlSmall += _etalon[i] * _etalon[i];
            }
            _etalonLvlSmall = Math.Sqrt(_etalonLvlSmall / _preliminarySearchFragmentLen);

            _pesq = new PESQ.PESQDSP(AudioStartCondition.SamplingRate);
        }

        public override void Close()
        {
            // A score is made only when detection was started.
            if (!IsStarted)
            {
                base.Close();
                return;
            }

            //Выделяем из буфера фрагмент в позиции максимума ВКФ
            short[] pesqsample = new short[_etalon.Length];
            // If no peak was found, _maxCorrPos stays 0 and the buffer start is scored. A peak
            // closer to the buffer end than the etalon length leaves the rest silent.
            Array.Copy(_buffer, _maxCorrPos, pesqsample, 0, Math.Min(_etalon.Length, _buffer.Length - _maxCorrPos));

            //Оценка MOS
            PesqMos = _pesq.GetPesqMos(_etalon, pesqsample);

            Dispatcher.BeginInvoke(
                () =>
                {
                    PesqMosCalculated.Raise(this, new ValueEventArgs<double>(PesqMos));
                }
            );

            base.Close();
        }
    }
}
