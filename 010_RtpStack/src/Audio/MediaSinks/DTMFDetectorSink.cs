/*
 * Turns the DTMF detector into a media sink that waits for an expected digit sequence.
 * SetStartCondition builds a DTMFDetector from the frame size and sampling rate, and StartDetect
 * sets the expected sequence and starts the sink. HandleSamples feeds each short[] block to the
 * detector, collects the digits it reports and compares them with the sequence. When the sequence
 * is complete, the sink stops and DTMFDetected is raised through the dispatcher; a wrong digit
 * either stops the sink with a failure or restarts the match.
 */
using System;
using System.Linq;

using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;


namespace RtpStack.Audio.MediaSinks
{
    public class DTMFDetectorSink : AudioSinkBase
    {
        public event EventHandler DTMFDetected;

        private TimeSpan _gapMaxDuration; //maximum performances count between symbols (default 60 000 ms)
        private double _silenceThreshold; //minimum frequency level
        private TimeSpan _digitMinDuration; //minimum symbol performance length (ms)
        private TimeSpan _digitMaxDuration; //maximum symbol performance length (ms)
        private double _snThreshold; //symbol to noise ratio (dB)
        private double _enterThresholCoef; //right threshold crossing coefficient (0 - 1)
        private double _leaveThresholCoef; //left threshold crossing coefficient (0 - 1)

        /// <summary>
        /// When true, digits are neither collected nor matched, and HandleSamples only reports
        /// whether a digit is sounding.
        /// </summary>
        private bool _neverStop;

        /// <summary>
        /// _dtmfSequence is the expected sequence, and _detectedSymbols is the part matched so far,
        /// which is trimmed on a mismatch; ReceivedDigits keeps every digit since StartDetect.
        /// </summary>
        private string _dtmfSequence;
        private string _detectedSymbols;

        private bool _stopOnUnexpectedSymbol;

        /// <summary>
        /// Whether the last reported change was to a digit; it stays set across the '+' blocks that
        /// follow.
        /// </summary>
        private bool _inSymbol;

        private DTMFDetector _dtmfDetector;

        public string ReceivedDigits { get; private set; }

        /// <summary>
        /// Either stops with a failure, or keeps the longest tail of the detected symbols that
        /// still begins the expected sequence, so a partial match can resume.
        /// </summary>
        private void _unexpectedSymbolLogic()
        {
            if (_stopOnUnexpectedSymbol)
            {
                IsStarted = false;
                RaiseSinkStoppedOnDispatcher(false, "Received unexpected symbol");
            }
            else
            {
                int pos = _getSubstringPos();
                if (pos < _detectedSymbols.Length)
                    _detectedSymbols = _detectedSymbols.Substring(pos);
                else
                    _detectedSymbols = string.Empty;
            }
        }

        /// <summary>
        /// Returns the smallest i from 1 whose suffix is a prefix of the sequence: for expected
        /// "123" and detected "121", "21" fails and "1" fits, so i is 2 and "1" remains. Returns
        /// the full length when no suffix fits, which empties the string.
        /// </summary>
        private int _getSubstringPos()
        {
            for (int i = 1; i < _detectedSymbols.Length; ++i)
            {
                if (_dtmfSequence.StartsWith(_detectedSymbols.Substring(i)))
                    return i;
            }

            return _detectedSymbols.Length;
        }

        /// <summary>
        /// Throws for any character outside the sixteen DTMF symbols; an empty sequence passes.
        /// </summary>
        private void _testSequence(string dtmf_sequence)
        {
            for (int i = 0; i < dtmf_sequence.Length; ++i)
            {
                if (!DTMFSignal.DTMFSymbols.Contains(dtmf_sequence[i]))
                    throw new Exception("Unexpected DTMF digit '" + dtmf_sequence[i] + "'");
            }
        }

        /// <summary>
        /// Processing of one data packet
        /// </summary>
        /// <param name="samples"> data packet</param>
        public override bool HandleSamples(Array samples)
        {
            // Stays false when the sink is stopped, or when the samples are not a short[] array;
            // such blocks are skipped.
            bool inSymbolInstant = false;
            if (IsStarted)
            {
                short[] shortSamples = samples as short[];
                if (shortSamples != null)
                {
                    bool symbol_max_len_reached;
                    // _dtmfDetector is created in SetStartCondition, which must run before the
                    // first block.
                    char resultSymbol = _dtmfDetector.ProcessBlock(shortSamples, out symbol_max_len_reached);
                    if (symbol_max_len_reached)
                    {
                        // A digit or gap held too long discards the partial match;
                        // _unexpectedSymbolLogic then either stops the sink or, finding nothing to
                        // keep, leaves the string empty.
                        _detectedSymbols = string.Empty;
                        _unexpectedSymbolLogic();
                    }

                    //обработка события появления символа
                    switch (resultSymbol)
                    {
                        case '\x00': //пауза
                            _inSymbol = false;
                            break;

                        case '+': //отключен
                            break;

                        default: //обработка очередного символа
                            {
                                _inSymbol = true;
                                if (!_neverStop)
                                {
                                    _detectedSymbols += resultSymbol;
                                    ReceivedDigits += resultSymbol;

                                    // The index is the new symbol's position in the sequence. It
                                    // stays in range because a full match stops the sink before
                                    // the string can grow past the sequence length.
                                    if (_dtmfSequence.Length > 0 && resultSymbol != _dtmfSequence[_detectedSymbols.Length - 1])
                                        _unexpectedSymbolLogic();
                                }
                            }
                            break;
                    }

                    // A non-empty sequence is complete once the matched part reaches its length;
                    // an empty sequence finishes on the first digit detected.
                    if(!_neverStop && IsStarted)
                    { 
                        //обработка определения DTMF последовательности
                        if (_detectedSymbols.Length >= _dtmfSequence.Length && _dtmfSequence.Length > 0 ||
                            _detectedSymbols.Length > _dtmfSequence.Length)
                        {
                            IsStarted = false;
                            // IsStarted is cleared first, so later blocks are skipped even before
                            // the queued event runs.
                            Dispatcher.BeginInvoke(new Action(() => DTMFDetected.Raise(this)));
                        }
                    }

                    inSymbolInstant = _inSymbol;
                }
            }

            return inSymbolInstant;
        }

        /// <summary>
        /// Resets the match state but not the detector's window or current symbol.
        /// </summary>
        public void StartDetect(string dtmf_sequence, bool stop_on_unexpected_symbol)
        {
            _testSequence(dtmf_sequence);

            _dtmfSequence = dtmf_sequence;
            _stopOnUnexpectedSymbol = stop_on_unexpected_symbol;
            _detectedSymbols = string.Empty;
            ReceivedDigits = string.Empty;
            IsStarted = true;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            base.SetStartCondition(start_conditions);

            // The silence and signal-to-noise values are passed in dB and converted by
            // DTMFDetector; durations are truncated to whole milliseconds.
            _dtmfDetector = new DTMFDetector( AudioStartCondition.FrameSizeMs,
                AudioStartCondition.SamplingRate,
                (int)_gapMaxDuration.TotalMilliseconds, _silenceThreshold,
                (int)_digitMinDuration.TotalMilliseconds,
                (int)_digitMaxDuration.TotalMilliseconds,
                _snThreshold, _enterThresholCoef, _leaveThresholCoef);

            AudioStartCondition = start_conditions as AudioChannelStartCondition;
        }

        /// <summary>
        /// Only stores the settings; the detector itself is built later from the start condition.
        /// </summary>
        public DTMFDetectorSink(IDispatcher dispatcher, TimeSpan gap_max_duration, double silence_threshold_dB,
                                TimeSpan digit_min_duration, TimeSpan digit_max_duration, 
                                double sn_threshold_dB, double enter_threshol_coef, double leave_threshol_coef, bool never_stop) 
            : base(dispatcher)
        {
            _neverStop = never_stop;

            _gapMaxDuration = gap_max_duration;
            _silenceThreshold = silence_threshold_dB;
            _digitMinDuration = digit_min_duration;
            _digitMaxDuration = digit_max_duration;
            _snThreshold = sn_threshold_dB;
            _enterThresholCoef = enter_threshol_coef;
            _leaveThresholCoef = leave_threshol_coef;
        }
    }
}
