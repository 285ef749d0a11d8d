/*
 * Detects one awaited DTMF-style tone pair in incoming audio and reports how long it took to
 * arrive. WaitForSymbol records the symbol and its sending time. Each block is run through a
 * Goertzel filter at every frequency in DTMFSignal.DTMFFreqs, the resulting coefficients are
 * reduced to a symbol, and a match raises LatencyUpdated on the dispatcher.
 */
using System;
using RtpStack.Audio.RTPAudio;
using RtpStack.Audio.MediaSource;
using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace RtpStack.Audio.MediaSinks
{
    //Приемное устройство для обнаружения сигналов генератора в приемном тракте.
    public class RTTSink : AudioSinkBase
    {
        SinkSourceJoin<RTTSink, RTTSource> _sinkSourceJoin;

        //Порог принятия. Выражается в разах.
        double _detectionThreshold;             

        //Искомый символ
        char _detectedSymbol;                   
        System.DateTime _timeOfSymbolSending;   
        char _lastDetectedSymbol;               

        //Тут будут жить оценки энергий в определённых частотных компонентах.
        double[] _dtmfCoefs;
        //Предыдущий отсчёт. По идее это нужно, т.к. начала DTMF символов
        //могут не совпадать с началом блока выборок, из-за чего возникают проблемы в детекции.
        short[] _prevSamples16s;

        //Вычисляет символ из массива коэффициентов
        char _getSymbolFromCoefs()
        {
            //Находим 2 максимума в массиве коэффициентов и проверяем, чтобы это были именно те, которые мы хотим

            int max1pos = 0;
            // Starting with indices 0 and 1 and scanning from 1 keeps the two largest values in
            // max1pos and max2pos; the loop assumes eight coefficients.
            int max2pos = 1;

            for (int i = 1; i < 8; i++)
            {
                if (_dtmfCoefs[i] > _dtmfCoefs[max1pos])
                {
                    max2pos = max1pos;
                    max1pos = i;
                }
                else if (_dtmfCoefs[i] > _dtmfCoefs[max2pos])
                {
                    max2pos = i;
                }
            }

            // After sorting, a valid pair needs one index among the first four coefficients and
            // one among the last four.
            if (max1pos > max2pos)
            {
                int temp = max1pos;
                max1pos = max2pos;
                max2pos = temp;
            }

            if (max1pos >= 4 || max2pos < 4)
            {
                return '\0';
            }

            double meanEnergy = (_dtmfCoefs[max1pos] + _dtmfCoefs[max2pos]) / 2;
            double meanSocEnergy = 0;

            for (int i = 0; i < 8; i++)
            {
                if (i != max1pos && i != max2pos)
                {
                    meanSocEnergy += _dtmfCoefs[i];
                }
            }

            meanSocEnergy /= 6;

            //Проверяем на прохождение порога
            if (meanEnergy / meanSocEnergy < _detectionThreshold)
            {
                //Не пройден.
                return '\0';
            }

            //Проверяем, чтобы амплитуды отдельных компонент не сильно отличались
            double meanValue = (meanEnergy + meanSocEnergy) / 2;
            // The peaks must lie above the midpoint between the peak mean and the background mean,
            // and every other coefficient below it, so a third strong component rejects the block.
            for (int i = 0; i < 8; i++)
            {
                if (i == max1pos || i == max2pos)
                {
                    if (_dtmfCoefs[i] <= meanValue)
                    {
                        return '\0';
                    }
                }
                else
                {
                    if (_dtmfCoefs[i] >= meanValue)
                    {
                        return '\0';
                    }
                }
            }

            // The first index picks the row and the second the column of a four-by-four table:
            // indices 1 and 6 give entry 1*4 + 6 - 4 = 6.
            return DTMFSignal.DTMFSymbols[max1pos * 4 + max2pos - 4];
        }

        public event EventHandler<ValueEventArgs<TimeSpan>> LatencyUpdated;

        public override bool HandleSamples(System.Array samples)
        {
            bool res = false;

            if (IsStarted)
            {
                short[] fixed_size_samples = samples as short[];

                // No analysis happens until a previous block exists; a block that is not a short
                // array stores null and so also skips the next analysis.
                if (fixed_size_samples != null && _prevSamples16s != null)
                {
                    for (int i = 0; i < DTMFSignal.DTMFFreqs.Length; ++i)
                    {
                        _dtmfCoefs[i] =
                            GoertzelAlgorithm.GetFreqValue(_prevSamples16s, fixed_size_samples,
                            (double)DTMFSignal.DTMFFreqs[i] / AudioStartCondition.SamplingRate);
                    }

                    char symbol = _getSymbolFromCoefs();

                    // Only the first detection of the awaited symbol fires. _lastDetectedSymbol
                    // starts at '\0', which keeps blocks with no symbol from matching before
                    // WaitForSymbol. It is not cleared there, so awaiting the same symbol twice in
                    // a row reports nothing the second time.
                    if (symbol == _detectedSymbol && _lastDetectedSymbol != _detectedSymbol)
                    {
                        Dispatcher.BeginInvoke(
                            () =>
                            {
                                // The elapsed time is measured when the dispatcher runs this
                                // callback, not when the block was analysed.
                                LatencyUpdated.Raise(this,
                                    new ValueEventArgs<TimeSpan>(
                                        DateTime.Now - _timeOfSymbolSending)
                                );
                            }
                        );
                        _lastDetectedSymbol = symbol;
                        res = true;
                    }
                }
                _prevSamples16s = fixed_size_samples;
            }
            return res;
        }

        public void WaitForSymbol(char symbol, DateTime time_of_symbol_sending)
        {
            _detectedSymbol = symbol;
            _timeOfSymbolSending = time_of_symbol_sending;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            AudioStartCondition = start_conditions as AudioChannelStartCondition;
            // Detection runs as soon as start conditions arrive, whether or not WaitForSymbol has
            // been called.
            IsStarted = true;
        }

        public RTTSink(SinkSourceJoin<RTTSink, RTTSource> sink_source_join,
            BuildingBlocksForThreadedDesigns.IDispatcher dispatcher, double detection_threshold_dB = 6) : base(dispatcher)
        {
            _sinkSourceJoin = sink_source_join;
            // Converts decibels to a power ratio, 10^(dB/10): the default 6 dB gives about 3.98,
            // which is compared with the ratio of the peak mean to the background mean.
            _detectionThreshold = Math.Exp(detection_threshold_dB * Math.Log(10) / 10);
            _dtmfCoefs = new double[DTMFSignal.DTMFFreqs.Length];
            _lastDetectedSymbol = '\0';
        }
    }

}
