/*
 * Scores received audio against a reference recording with PESQ, assuming the reference starts at
 * the first sample taken after detection is started. SetStartCondition must run first: it loads
 * and checks the wav file and sizes the receive buffer to the reference length. StartDetecting
 * then lets HandleSamples fill that buffer. The block that fills it triggers one MOS calculation,
 * stops the sink and reports the score through the dispatcher.
 */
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
    //Версия без поиска положения эталона на основе ВКФ.
    public class PESQSink_without_corr : AudioSinkBase, PESQSinkBase
    {
        string _etalonFileName;     //Имя wav-файла с эталоном

        short[] _etalon;            //Эталон читается из файла и сохраняется в этой памяти

        /// <summary>
        /// Same length as _etalon, so PESQ always compares two arrays of equal length.
        /// </summary>
        short[] _signal;            //Принятый сигнал
        int _signalPos;             //Позиция записи в буфер принятого сигнала

       
        PESQ.PESQDSP _pesq;


        private void _testWaveFormat(WaveFormat wave_format)
        {
            // The reference must match the channel's sampling rate and be 16-bit mono PCM, because
            // its bytes are copied directly into a short array.
            if (wave_format.SampleRate != AudioStartCondition.SamplingRate ||
                wave_format.BitsPerSample != 16 ||
                wave_format.Channels != 1 ||
                wave_format.Encoding != WaveFormatEncoding.Pcm)
            {
                throw new Exception("Unsupported wav file format");
            }
        }

        public PESQSink_without_corr(string etalon_file_name, IDispatcher dispatcher) : base(dispatcher)
        {
            _etalonFileName = etalon_file_name;
        }

        public event EventHandler<ValueEventArgs<double>> PesqMosCalculated;

        public double PesqMos
        {
            get; private set;
        }

        public override bool HandleSamples(System.Array samples)
        {
            bool res = false;

            short[] input = samples as short[]; //Будем интерпретировать входной сигнал как массив значений типа short

            if (IsStarted && input != null) //Если принятый сигнал интересует
            {
                // Copying is clipped to the free space, but the position advances by the whole
                // block, so it can overshoot: with 8000 reference samples and 300-sample blocks,
                // the 27th block copies 200 samples, the position reaches 8100 and scoring starts.
                Array.Copy(input, 0, _signal, _signalPos, Math.Min(input.Length, _signal.Length - _signalPos));
                _signalPos += input.Length;

                if (_signalPos >= _signal.Length)
                {
                    // The score is computed synchronously on the caller's thread; only the event
                    // and the stop notice are posted to the dispatcher.
                    PesqMos = _pesq.GetPesqMos(_etalon, _signal);

                    IsStarted = false;

                    Dispatcher.BeginInvoke(
                        () =>
                        {
                            PesqMosCalculated.Raise(this, new ValueEventArgs<double>(PesqMos));
                        }
                    );

                    RaiseSinkStoppedOnDispatcher(true, "PESQ MOS Calculated");
                    res = true;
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
                // The receive buffer is allocated only here, so HandleSamples has nothing to fill
                // before SetStartCondition.
                _signal = new short[reader.Length / sizeof(short)];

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
  
            _pesq = new PESQ.PESQDSP(AudioStartCondition.SamplingRate);
        }

        public override void Close()
        {
           
            base.Close();
        }
    }
}
