/*
 * Runs one audio task on an existing call by swapping the call's RTP receiver and transmitter for
 * newly built pipelines and waiting for an outcome. A static Create method wraps its arguments in
 * a settings object; the private constructor stores it, and _init builds fresh pipeline factories
 * and runs the _prepare overload matching the settings type, which adds sink and source
 * specifications and picks a nested strategy. OnInvoke copies the old start conditions, creates
 * and installs the new channels and starts the strategy, whose event handlers report through
 * SignalCompleted. Completion closes the channels and logs packet metrics, and a media restart
 * while invoking rebuilds everything.
 */
using Microsoft.Win32;
using RtpStack;
using RtpStack.Audio;
using RtpStack.Audio.MediaSinks;
using RtpStack.Audio.MediaSource;
using System;
using System.Collections.Generic;
using System.IO;
using CallFlowFramework.Factories;
using BuildingBlocksForThreadedDesigns.General;
using DomainModel;

using System.Diagnostics.Contracts;
using CallFlowFramework.Nodes.Settings;

namespace CallFlowFramework.Nodes
{
    /// <summary>
    /// One instance serves one talk type, fixed by the settings passed to the private constructor.
    /// The nested strategy classes read and write this node's private members (_newReceiver,
    /// _receiverStartCondition, RecordedFileName and others) through their Owner reference, so
    /// these fields are shared state between the node and its current strategy.
    /// </summary>
    public class Talk : CallOwnerNode
    {
        #region Private Fields
        /// <summary>
        /// Read only by ReadableNodeDescription; it has no effect on how the pipelines are built or
        /// run.
        /// </summary>
        CallFlowFramework.Factories.TalkType _talkType;
        /// <summary>
        /// Backs the TreatTimeoutAsError override. The constructor copies it from the settings, and
        /// the PESQ and cross PESQ _prepare overloads then replace it with the negation of
        /// PreliminaryEtalonSearching.
        /// </summary>
        bool _treatTimeoutAsError;
        /// <summary>
        /// Collects the sink specifications added by _prepare and turns them into the receiver
        /// channel when OnInvoke calls CreateChannel. _init replaces it with a new factory each
        /// time, so specifications never pile up across a restart.
        /// </summary>
        RtpReceiverPipelineFactory _receiverFactory;
        /// <summary>
        /// Transmitter counterpart of _receiverFactory: _prepare adds media source specifications
        /// to it and OnInvoke creates _newTransmitter from it.
        /// </summary>
        RtpSenderPipelineFactory _transmitterFactory;
        /// <summary>
        /// Chosen by the _prepare overload that _init runs. OnCallStateChanged, OnMediaStarted,
        /// OnSuccessfulCompletion, OnInvoke and RaiseNodeEvents call it without a null check, so
        /// any settings type handled by _init must set it.
        /// </summary>
        TalkStrategyBase _strategy;
        /// <summary>
        /// Copied in OnInvoke from the call's original receiver before that receiver is replaced.
        /// Null makes every receiver-based strategy fail at Start and makes _startMediaAsRequired
        /// leave the new receiver unstarted; otherwise the new receiver is started with this same
        /// condition.
        /// </summary>
        IMediaChannelStartCondition _receiverStartCondition;
        /// <summary>
        /// Transmitter counterpart of _receiverStartCondition. The transmit-only strategies (text
        /// to speech, DTMF sender, voice sender) test this one instead, and when it is null their
        /// Start neither starts media nor signals completion.
        /// </summary>
        IMediaChannelStartCondition _transmitterStartCondition;

        /// <summary>
        /// Created by OnInvoke and assigned into the call's audio stream, so from then on it is the
        /// call's receiver. Closed by OnCompletion and by OnMediaStarted before a rebuild.
        /// </summary>
        IMediaStreamChannel _newReceiver;
        /// <summary>
        /// Created by OnInvoke from _transmitterFactory and installed as the stream's transmitter.
        /// SendDTMF and the strategies cast it to AudioRtpTransmitter to reach its media sources.
        /// </summary>
        IMediaStreamChannel _newTransmitter;

        /// <summary>
        /// Kept so that _init can run the matching _prepare again when OnMediaStarted rebuilds the
        /// pipelines.
        /// </summary>
        private TalkSettings _settings;

        /// <summary>
        /// Set true by OnInvoke once the strategy has started and cleared by OnCompletion.
        /// OnMediaStarted acts only while it is true, so a media restart after the node finished is
        /// ignored.
        /// </summary>
        private bool _isInvoking;
        #endregion

        #region Strategy
        /// <summary>
        /// Base for the per-talk-type behaviour. Start attaches handlers to one sink or source and
        /// starts media, Close detaches them, OnComplection supplies the node result after success,
        /// and the metrics buffer lets a strategy queue values from event callbacks for
        /// RaiseNodeEvents to log later.
        /// </summary>
        internal class TalkStrategyBase
        {
            /// <summary>
            /// Guards both the contents of _metrics and the swap of the list reference, because
            /// AddMetric may run inside a sink's event callback while RaiseNodeEvents drains the
            /// list.
            /// </summary>
            object _lock = new object();
            /// <summary>
            /// Each tuple is (metric name, value, node name), the same order RaiseNodeEvents passes
            /// to Context.LogMetric as Item1, Item2 and Item3.
            /// </summary>
            private List<Tuple<string, double, string>> _metrics = new List<Tuple<string, double, string>>();

            protected void AddMetric(Tuple<string, double, string> metric)
            {
                lock (_lock)
                {
                    _metrics.Add(metric);
                }
            }

            /// <summary>
            /// Hands over the current list and, when it holds entries, installs a new empty one
            /// under the lock, so each queued metric is returned once. After two latency updates
            /// the first call returns both, and a second call with nothing new returns an empty
            /// list; when the list is empty it is returned without being replaced.
            /// </summary>
            internal List<Tuple<string, double, string>> GetMetricsList()
            {
                List<Tuple<string, double, string>> metrics; 
                lock (_lock)
                {
                    metrics = _metrics;
                    if (_metrics.Count > 0)
                    {
                        _metrics = new List<Tuple<string, double, string>>();
                    }
                    return metrics;
                }
            }

            /// <summary>
            /// Back-reference to the node. Being nested, the strategy can use the node's private
            /// members through it.
            /// </summary>
            public Talk Owner {get; private set;}

            public TalkStrategyBase(Talk owner)
            {
                Owner = owner;
            }

            /// <summary>
            /// Default result used after a successful completion. OnSuccessfulCompletion returns
            /// whatever this gives as the node's result, after it has logged packet metrics.
            /// Overrides either log a metric or build a specific result.
            /// </summary>
            public virtual INodeInvokeResult OnComplection()
            {
                return null;
            }

            /// <summary>
            /// Called on a media restart and when the call terminates. Overrides detach the event
            /// handlers that Start attached.
            /// </summary>
            public virtual void Close()
            {

            }

            /// <summary>
            /// Called by OnInvoke after the new channels are installed in the stream. Overrides
            /// check the relevant start condition, attach handlers and start media.
            /// </summary>
            public virtual void Start()
            {

            }

            /// <summary>
            /// Sole path from a strategy back to the node: false reports success and true reports
            /// failure, with completion_status used as the failure message.
            /// </summary>
            public void SignalCompleted(bool is_failure, string completion_status)
            {
                Owner._handleCompletion(is_failure, completion_status);
            }
        }


        /// <summary>
        /// Detects a DTMF sequence on the receiver while the transmitter plays text to speech that
        /// its _prepare configured as non-blocking. Completion comes only from the DTMF detector.
        /// </summary>
        internal class DTMFDetectorWithTextToSpeechStrategy : TalkStrategyBase
        {
            #region Private Fields
            private DTMFDetectorSink _dtmfDetector;
            private TextToSpeechSource _textToSpeechSource;
            #endregion

            public DTMFDetectorWithTextToSpeechStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods

            /// <summary>
            /// Any DTMFDetected event counts as success; this handler does not inspect the digits
            /// themselves.
            /// </summary>
            private void _handleDTMFDetected(object sender, EventArgs e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            public override INodeInvokeResult OnComplection()
            {
                return null;
            }

            /// <summary>
            /// The detector handler is attached before _startMediaAsRequired, so detection events
            /// raised once audio flows reach it. The optional silence detector is started last,
            /// after detection on the target sequence has begun.
            /// </summary>
            public override void Start()
            {
                // A null receiver start condition means the call's original receiver was not
                // running, so the strategy fails at once instead of building on a stopped
                // receiver.
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support pattern correlator because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    // create dtmf detector #1
                    _dtmfDetector = ar.GetMediaSink<DTMFDetectorSink>();
                    _dtmfDetector.DTMFDetected += new EventHandler(_handleDTMFDetected);

                    // get tts
                    AudioRtpTransmitter at = Owner._newTransmitter as AudioRtpTransmitter;
                    // The TTS source is kept only for Close; playback is started by
                    // _startMediaAsRequired along with the transmitter.
                    _textToSpeechSource = at.GetMediaSource<TextToSpeechSource>();

                    // Starts each of the new receiver and transmitter whose original start
                    // condition was not null.
                    Owner._startMediaAsRequired();
                    // A FileRecorderSink exists only when _prepare added a recorder specification.
                    // Without one, RecordedFileName keeps its previous value.
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    // Looks for DTMFSequence, which this talk type's _prepare set from
                    // settings.DetectedSequence.
                    _dtmfDetector.StartDetect(Owner.DTMFSequence, false);

                    // A SilenceDetectorSink is present only when SkipSilence made _prepare add
                    // one. It is started here, after media start, because nothing else in this
                    // strategy starts it.
                    var s = ar.GetMediaSink<SilenceDetectorSink>();
                    if (s != null)
                    {
                        s.StartDetecting();
                    }
                }
            }

            /// <summary>
            /// A new EventHandler built on the same instance and method compares equal to the one
            /// added in Start, so the -= removes it. The null test covers a Start that failed
            /// before the detector was fetched.
            /// </summary>
            public override void Close()
            {
                if (_dtmfDetector != null)
                {
                    _dtmfDetector.DTMFDetected -= new EventHandler(_handleDTMFDetected);
                }

                if (_textToSpeechSource != null)
                {
                }
            }
            #endregion
        }

        /// <summary>
        /// Waits for the first match among several patterns and, on success, returns which pattern
        /// matched best.
        /// </summary>
        internal class WaitForPromptsStrategy : TalkStrategyBase
        {
            #region Private Fields
            private PatternsDetectorSink _detectorSink;
            #endregion

            public WaitForPromptsStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods
            /// <summary>
            /// Any PatternDetected event counts as success; the similarity value in the event
            /// arguments is not used here.
            /// </summary>
            private void _handlePatternDetected(object sender, ValueEventArgs<double> e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Fetches the sink again from the receiver rather than using _detectorSink. A
            /// MaxSimilarityCoef of 0.87 is logged as 87. The returned WaitForPromptsInvokeResult
            /// carries MaxSimilarityPattern, so a later step can branch on which prompt was heard.
            /// </summary>
            public override INodeInvokeResult OnComplection()
            {
                AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                PatternsDetectorSink pds = ar.GetMediaSink<PatternsDetectorSink>();
                Owner.Context.LogMetric("Pattern Fidelity (%)", pds.MaxSimilarityCoef * 100.0, Owner.Name);

                return new WaitForPromptsInvokeResult(pds.MaxSimilarityPattern);
            }

            /// <summary>
            /// Same order as the other receiver strategies: check the receiver start condition,
            /// attach the handler, start media, copy the recorder file name, then start detecting.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support pattern detector because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    _detectorSink = ar.GetMediaSink<PatternsDetectorSink>();
                    _detectorSink.PatternDetected += new EventHandler<ValueEventArgs<double>>(_handlePatternDetected);


                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    _detectorSink.StartDetecting();
                }
            }

            /// <summary>
            /// Detaches the handler added in Start; the null test covers the early-failure path,
            /// where _detectorSink was never set.
            /// </summary>
            public override void Close()
            {
                if (_detectorSink != null)
                {
                    _detectorSink.PatternDetected -= new EventHandler<ValueEventArgs<double>>(_handlePatternDetected);
                }
            }
            #endregion
        }

        /// <summary>
        /// Single-pattern detector built with fingerprint parameters. On success it only logs the
        /// best similarity, and OnComplection returns no specific result.
        /// </summary>
        internal class WaitForPrompt2Strategy : TalkStrategyBase
        {
            #region Private Fields
            private PatternDetectorSink _detectorSink;
            #endregion

            public WaitForPrompt2Strategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods
            private void _handlePatternDetected(object sender, ValueEventArgs<double> e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Logs MaxSimilarityCoef scaled to percent, e.g. 0.6 becomes 60, under the same metric
            /// name the other prompt strategies use.
            /// </summary>
            public override INodeInvokeResult OnComplection()
            {
                AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                PatternDetectorSink pds = ar.GetMediaSink<PatternDetectorSink>();
                Owner.Context.LogMetric("Pattern Fidelity (%)", pds.MaxSimilarityCoef * 100.0, Owner.Name);

                return null;
            }

            /// <summary>
            /// Handler attached before media start and StartDetecting called last, as in the other
            /// pattern strategies.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support pattern detector because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    _detectorSink = ar.GetMediaSink<PatternDetectorSink>();
                    _detectorSink.PatternDetected += new EventHandler<ValueEventArgs<double>>(_handlePatternDetected);


                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    _detectorSink.StartDetecting();
                }
            }

            public override void Close()
            {
                if (_detectorSink != null)
                {
                    _detectorSink.PatternDetected -= new EventHandler<ValueEventArgs<double>>(_handlePatternDetected);
                }
            }
            #endregion
        }


        /// <summary>
        /// Correlation-based single-pattern wait. Success comes from PatternDetected on the
        /// PatternCorrelatorSink.
        /// </summary>
        internal class WaitForPromptStrategy : TalkStrategyBase
        {
            #region Private Fields
            private PatternCorrelatorSink _correlatorSink;
            #endregion

            public WaitForPromptStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods
            private void _handlePatternDetected(object sender, ValueEventArgs<double> e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Logs MaxCorrCoef as a percentage, e.g. 0.92 becomes 92, and returns no specific
            /// result.
            /// </summary>
            public override INodeInvokeResult OnComplection()
            {
                AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                PatternCorrelatorSink pds = ar.GetMediaSink<PatternCorrelatorSink>();
                Owner.Context.LogMetric("Pattern Fidelity (%)", pds.MaxCorrCoef * 100.0, Owner.Name);

                return null;
            }

            /// <summary>
            /// Fails at once with a stopped receiver; otherwise attaches the correlator handler,
            /// starts media, copies the recorder name and starts correlation.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support pattern correlator because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    _correlatorSink = ar.GetMediaSink<PatternCorrelatorSink>();
                    _correlatorSink.PatternDetected += new EventHandler<ValueEventArgs<double>>(_handlePatternDetected);
                    

                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    _correlatorSink.StartDetecting();
                }
            }

            public override void Close()
            {
                if (_correlatorSink != null)
                {
                    _correlatorSink.PatternDetected -= new EventHandler<ValueEventArgs<double>>(_handlePatternDetected);
                }
            }
            #endregion
        }

        /// <summary>
        /// Transmit-only strategy: success when the TTS source reports the speech was sent, or an
        /// outcome derived from SourceStopped.
        /// </summary>
        internal class TextToSpeechStrategy : TalkStrategyBase
        {
            #region Private Fields
            private TextToSpeechSource _textToSpeechSource;
            #endregion

            public TextToSpeechStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods
            
            /// <summary>
            /// SpeechSent reports success with an empty status.
            /// </summary>
            private void _handleSpeechSent(object sender, EventArgs e)
            {
                SignalCompleted(false, string.Empty);
            }
            
            /// <summary>
            /// NormalStop true reports success and false reports failure, with the event's message
            /// as the status.
            /// </summary>
            private void _sourceStopped(object sender, SinkSourceStoppedEventArgs e)
            {
                // it seems to be an abnormal way of finishing the operation.
                SignalCompleted(!e.NormalStop, e.Message);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Depends only on the transmitter start condition, since no receiver sink is involved.
            /// </summary>
            public override void Start()
            {
                // With no transmitter start condition this method neither starts media nor signals
                // completion.
                if (Owner._transmitterStartCondition == null)
                {
                }
                else
                {
                    // Both handlers are attached before _startMediaAsRequired starts the
                    // transmitter that drives the source.
                    AudioRtpTransmitter at = Owner._newTransmitter as AudioRtpTransmitter;
                    _textToSpeechSource = at.GetMediaSource<TextToSpeechSource>();
                    _textToSpeechSource.SpeechSent += new EventHandler(_handleSpeechSent);
                    _textToSpeechSource.SourceStopped += new EventHandler<SinkSourceStoppedEventArgs>(_sourceStopped);
                    Owner._startMediaAsRequired();
                }
            }

            /// <summary>
            /// Detaches both handlers; _textToSpeechSource stays null when Start took the empty
            /// branch.
            /// </summary>
            public override void Close()
            {
                if (_textToSpeechSource != null)
                {
                    _textToSpeechSource.SpeechSent -= new EventHandler(_handleSpeechSent);
                    _textToSpeechSource.SourceStopped -= new EventHandler<SinkSourceStoppedEventArgs>(_sourceStopped);
                }
            }
            #endregion
        }

        /// <summary>
        /// Loops received audio back through the shared EchoBuffer that _prepare gave to both
        /// pipelines. It subscribes to no event, so Start signals only the failure case.
        /// </summary>
        internal class EchoStrategy : TalkStrategyBase
        {
            public EchoStrategy(Talk owner) : base(owner)
            {
            }

            #region Public Methods
            /// <summary>
            /// Requires the receiver to have been running; after that, starting media is all it
            /// does.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support echo because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {
                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    AudioRtpTransmitter at = Owner._newTransmitter as AudioRtpTransmitter;

                    Owner._startMediaAsRequired();
                }
            }
            #endregion
        }

        /// <summary>
        /// Cross PESQ: the transmitter loops the etalon file while the receiver's PESQ sink scores
        /// the returned audio against that same file.
        /// </summary>
        internal class CrossPESQMarkStrategy : TalkStrategyBase
        {
            #region Private Fields

            private PESQSinkBase _pesqSink;
            #endregion

            public CrossPESQMarkStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods
            /// <summary>
            /// The calculated MOS in the event arguments is not used here; OnComplection reads
            /// PesqMos from the sink instead.
            /// </summary>
            private void _handlePesqMosCalculated(object sender, ValueEventArgs<double> e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Logs PesqMos under "Cross PESQ MOS", distinct from the "PESQ MOS" name used by
            /// PESQMarkStrategy, and returns no specific result.
            /// </summary>
            public override INodeInvokeResult OnComplection()
            {
                AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                PESQSinkBase pesqs = ar.GetMediaSink<PESQSinkBase>();
                Owner.Context.LogMetric("Cross PESQ MOS", pesqs.PesqMos, Owner.Name);
                return null;
            }

            /// <summary>
            /// Attaches the MOS handler, starts media, copies the recorder name, then starts the
            /// PESQ sink.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support cross PESQ MOS calculator because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    _pesqSink = ar.GetMediaSink<PESQSinkBase>();
                    _pesqSink.PesqMosCalculated += new EventHandler<ValueEventArgs<double>>(_handlePesqMosCalculated);

                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    _pesqSink.StartDetecting();
                }
            }

            /// <summary>
            /// Detaches the handler only when Start got as far as fetching the sink.
            /// </summary>
            public override void  Close()
            {
                if (_pesqSink != null)
                {
                    _pesqSink.PesqMosCalculated -= new EventHandler<ValueEventArgs<double>>(_handlePesqMosCalculated);
                }
            }
            #endregion
        }

        /// <summary>
        /// Scores received audio against an etalon file with a PESQ sink. The transmitter only
        /// sends silence in this talk type.
        /// </summary>
        internal class PESQMarkStrategy : TalkStrategyBase
        {
            #region Private Fields

            private PESQSinkBase _pesqSink;
            #endregion

            public PESQMarkStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods
            private void _handlePesqMosCalculated(object sender, ValueEventArgs<double> e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Logs the sink's PesqMos value unchanged, with no scaling, under "PESQ MOS".
            /// </summary>
            public override INodeInvokeResult OnComplection()
            {
                AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                PESQSinkBase pesqs = ar.GetMediaSink<PESQSinkBase>();
                Owner.Context.LogMetric("PESQ MOS", pesqs.PesqMos, Owner.Name);
                return null;
            }

            /// <summary>
            /// Same sequence as the cross PESQ variant; only the transmitter content set up in
            /// _prepare differs.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support PESQ MOS calculator because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    _pesqSink = ar.GetMediaSink<PESQSinkBase>();
                    _pesqSink.PesqMosCalculated += new EventHandler<ValueEventArgs<double>>(_handlePesqMosCalculated);

                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    _pesqSink.StartDetecting();
                }
            }

            /// <summary>
            /// Mirrors Start by removing the MOS handler.
            /// </summary>
            public override void Close()
            {
                if (_pesqSink != null)
                {
                    _pesqSink.PesqMosCalculated -= new EventHandler<ValueEventArgs<double>>(_handlePesqMosCalculated);
                }
            }
            #endregion
        }

        /// <summary>
        /// Detects a DTMF sequence on the receiver while the transmitter sends silence.
        /// </summary>
        internal class DTMFDetectorStrategy : TalkStrategyBase
        {
            #region Private Fields
            private DTMFDetectorSink _dtmfDetector;
            #endregion

            public DTMFDetectorStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods

            /// <summary>
            /// Success on any DTMFDetected event, without checking the digits; ReceivedDigits on
            /// the node exposes what was heard.
            /// </summary>
            private void _handleDTMFDetected(object sender, EventArgs e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            public override INodeInvokeResult OnComplection()
            {
                return null;
            }

            /// <summary>
            /// Detector handler attached, media started, recorder name copied, then detection begun
            /// on DTMFSequence; the silence detector exists only with SkipSilence.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support pattern correlator because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;

                    // create dtmf detector #1
                    _dtmfDetector = ar.GetMediaSink<DTMFDetectorSink>();
                    _dtmfDetector.DTMFDetected += new EventHandler(_handleDTMFDetected);

                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    _dtmfDetector.StartDetect(Owner.DTMFSequence, false);

                    var s = ar.GetMediaSink<SilenceDetectorSink>();
                    if (s != null)
                    {
                        s.StartDetecting();
                    }
                }
            }

            /// <summary>
            /// Removes the DTMF handler if Start fetched the detector.
            /// </summary>
            public override void Close()
            {
                if (_dtmfDetector != null)
                {
                    _dtmfDetector.DTMFDetected -= new EventHandler(_handleDTMFDetected);
                }
            }
            #endregion
        }


        /// <summary>
        /// Plays received audio through an AudioPlayerSink and completes when the transmitter's
        /// DTMF source reports a sequence sent. Start sends no digits itself; that happens only
        /// when something calls the node's SendDTMF.
        /// </summary>
        internal class AudioPlayerStrategy : TalkStrategyBase
        {
            #region Private Fields
            private DTMFSenderSource _dtmfSource;
            #endregion

            public AudioPlayerStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods
            /// <summary>
            /// Any DTMFSent event counts as success, so the node ends after the first SendDTMF
            /// sequence finishes.
            /// </summary>
            private void _handleDTMFSent(object sender, EventArgs e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// The DTMF handler is attached before media start, and the player is started last.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support sound detection because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    AudioRtpTransmitter at = Owner._newTransmitter as AudioRtpTransmitter;

                    // need to use the transmitter to send dtmf
                    var ap = ar.GetMediaSink<AudioPlayerSink>();
                    _dtmfSource = at.GetMediaSource<DTMFSenderSource>();
                    _dtmfSource.DTMFSent += new EventHandler(_handleDTMFSent);

                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    // Starts local playback of the received audio after the receiver pipeline is
                    // running.
                    ap.StartPlaying();
                }
            }

            /// <summary>
            /// Only the DTMF source handler needs detaching; no handler was attached to the player
            /// sink.
            /// </summary>
            public override void Close()
            {
                if (_dtmfSource != null)
                {
                    _dtmfSource.DTMFSent -= new EventHandler(_handleDTMFSent);
                }
            }
            #endregion
        }

        /// <summary>
        /// Completes when the SoundDetectorSink reports sound lasting the duration given in
        /// _prepare.
        /// </summary>
        internal class WaitForSoundStrategy : TalkStrategyBase
        {
            #region Private Fields
            private SoundDetectorSink _soundDetector;
            #endregion

            public WaitForSoundStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods

            private void _handleSoundDetected(object sender, EventArgs e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Attaches the sound handler, starts media, copies the recorder name, then starts
            /// detection.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support sound detection because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    _soundDetector = ar.GetMediaSink<SoundDetectorSink>();
                    _soundDetector.SoundDetected += new EventHandler(_handleSoundDetected);

                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    _soundDetector.StartDetecting();
                }
            }

            /// <summary>
            /// Detaches the handler when the sink was fetched.
            /// </summary>
            public override void Close()
            {
                if (_soundDetector != null)
                {
                    _soundDetector.SoundDetected -= new EventHandler(_handleSoundDetected);
                }
            }
            #endregion
        }

        /// <summary>
        /// Completes when the SilenceDetectorSink reports silence lasting the duration given in
        /// _prepare.
        /// </summary>
        internal class WaitForSilenceStrategy : TalkStrategyBase
        {
            #region Private Fields
            private SilenceDetectorSink _silenceDetector;
            #endregion

            public WaitForSilenceStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods

            private void _handleSilenceDetected(object sender, EventArgs e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Same order as the sound wait: handler, media start, recorder name, then detection.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support silence detection because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {

                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    _silenceDetector = ar.GetMediaSink<SilenceDetectorSink>();
                    _silenceDetector.SilenceDetected += new EventHandler(_handleSilenceDetected);

                    Owner._startMediaAsRequired();
                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }

                    _silenceDetector.StartDetecting();
                }
            }

            /// <summary>
            /// Removes the silence handler added in Start.
            /// </summary>
            public override void Close()
            {
                if (_silenceDetector != null)
                {
                    _silenceDetector.SilenceDetected -= new EventHandler(_handleSilenceDetected);
                }
            }
            #endregion
        }

        /// <summary>
        /// Sends DTMFSequence through the transmitter's DTMF source and completes on DTMFSent.
        /// </summary>
        internal class DTMFSenderStrategy : TalkStrategyBase
        {
            #region Private Fields
            private DTMFSenderSource _dtmfSender;
            #endregion

            public DTMFSenderStrategy(Talk owner) : base(owner)
            {
            }

            #region Private Methods

            private void _handleDTMFSent(object sender, EventArgs e)
            {
                SignalCompleted(false, string.Empty);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Sending is requested only after _startMediaAsRequired, so the transmitter pipeline
            /// carrying the source is already running.
            /// </summary>
            public override void Start()
            {
                if (Owner._transmitterStartCondition == null)
                {
                }
                else
                {
                    AudioRtpTransmitter at = Owner._newTransmitter as AudioRtpTransmitter;
                    _dtmfSender = at.GetMediaSource<DTMFSenderSource>();
                    _dtmfSender.DTMFSent += new EventHandler(_handleDTMFSent);

                    Owner._startMediaAsRequired();
                    // TimeSpan millisecond values are cast to int, which truncates: 150.7 ms
                    // becomes 150, and 200 ms stays 200.
                    _dtmfSender.SendDTMF(Owner.DTMFSequence, (int)Owner.DTMFDigitDuration.TotalMilliseconds, (int)Owner.DTMFPauseDuration.TotalMilliseconds);
                }
            }

            /// <summary>
            /// Detaches the sent handler when the sender was fetched.
            /// </summary>
            public override void Close()
            {
                if (_dtmfSender != null)
                {
                    _dtmfSender.DTMFSent -= new EventHandler(_handleDTMFSent);
                }
            }
            #endregion
        }

        /// <summary>
        /// Records received audio. It subscribes to nothing that signals completion, and optionally
        /// measures the arrival time of the first packet.
        /// </summary>
        internal class VoiceRecorderStrategy : TalkStrategyBase
        {
            private FirstPacketDetectorSink _firstPacketDetector;
            /// <summary>
            /// TimeSpan.MinValue marks that no first packet was reported, which lets OnComplection
            /// skip the metric.
            /// </summary>
            private TimeSpan _elapsedTime = TimeSpan.MinValue;

            public VoiceRecorderStrategy(Talk owner) : base(owner)
            {
            }

            /// <summary>
            /// Stores the detector's ElapsedTime; the sender is cast back to the detector type to
            /// read it.
            /// </summary>
            private void _firstPacketReceived(object sender, EventArgs e)
            {
                FirstPacketDetectorSink fpds = sender as FirstPacketDetectorSink;
                _elapsedTime = fpds.ElapsedTime;
            }

            /// <summary>
            /// Logs only when a first packet was seen, in seconds: an ElapsedTime of 350 ms is
            /// logged as 0.35.
            /// </summary>
            public override INodeInvokeResult OnComplection()
            {
                if (_elapsedTime != TimeSpan.MinValue)
                {
                    Owner.Context.LogMetric("First Packet Time", _elapsedTime.TotalSeconds, Owner.Name);
                }
                return null;
            }

            /// <summary>
            /// Here the silence detector is started before the recorder name is copied, the reverse
            /// of the DTMF strategies; both happen after media start.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support recording because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {
                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    // subscribe for first packet received event.
                    _firstPacketDetector = ar.GetMediaSink<FirstPacketDetectorSink>();
                    // The first packet detector exists only when MeasureFirstPacketTime made
                    // _prepare add it.
                    if (_firstPacketDetector != null)
                    {
                        _firstPacketDetector.FirstPacketReceived += new EventHandler(_firstPacketReceived);
                    }

                    Owner._startMediaAsRequired();
                    var sd = ar.GetMediaSink<SilenceDetectorSink>();
                    if (sd != null)
                    {
                        sd.StartDetecting();
                    }

                    var r = ar.GetMediaSink<FileRecorderSink>();
                    if (r != null)
                    {
                        Owner.RecordedFileName = r.RecordedFileName;
                    }
                }
            }

            /// <summary>
            /// Detaches the first packet handler when that detector existed.
            /// </summary>
            public override void Close()
            {
                if (_firstPacketDetector != null)
                {
                    _firstPacketDetector.FirstPacketReceived -= new EventHandler(_firstPacketReceived);
                }
            }
        }

        /// <summary>
        /// Sends a file through a FirstPassEncodingFileSenderSource and completes when the source
        /// stops.
        /// </summary>
        internal class VoiceSenderStrategy : TalkStrategyBase
        {
            private FirstPassEncodingFileSenderSource _fileSenderSource;

            public VoiceSenderStrategy(Talk owner) : base(owner)
            {
            }

            /// <summary>
            /// NormalStop true gives success with an empty status; false gives failure carrying the
            /// source's message.
            /// </summary>
            private void _handleSenderStopped(object sender, SinkSourceStoppedEventArgs e)
            {
                if (e.NormalStop)
                {
                    SignalCompleted(false, string.Empty);
                }
                else
                {
                    SignalCompleted(true, e.Message);
                }
            }

            /// <summary>
            /// Attaches the stop handler before starting the transmitter, and only when the
            /// transmitter had a start condition.
            /// </summary>
            public override void Start()
            {

                if (Owner._transmitterStartCondition == null)
                {
                }
                else
                {
                    AudioRtpTransmitter at = Owner._newTransmitter as AudioRtpTransmitter;
                    _fileSenderSource = at.GetMediaSource<FirstPassEncodingFileSenderSource>();
                    _fileSenderSource.SourceStopped += new EventHandler<SinkSourceStoppedEventArgs>(_handleSenderStopped);

                    Owner._startMediaAsRequired();
                }
            }

            /// <summary>
            /// Removes the stop handler when the source was fetched.
            /// </summary>
            public override void Close()
            {
                if (_fileSenderSource != null)
                {
                    _fileSenderSource.SourceStopped -= new EventHandler<SinkSourceStoppedEventArgs>(_handleSenderStopped);
                }
            }
        }


        /// <summary>
        /// Measures round-trip latency. Completion is not signalled from here; each latency update
        /// is queued as a metric for RaiseNodeEvents to log.
        /// </summary>
        internal class RTTStrategy : TalkStrategyBase
        {
            private RTTSink _rttSink;
            private TimeSpan _latency;

            public RTTStrategy(Talk owner) : base(owner)
            {
            }

            /// <summary>
            /// A 120 ms latency is queued as ("Latency (ms)", 120.0, node name). AddMetric takes
            /// the lock, so this can run on a sink callback while metrics are being drained.
            /// </summary>
            private void _handleLatencyUpdated(object sender, ValueEventArgs<TimeSpan> e)
            {
                _latency = e.Value;
                AddMetric(new Tuple<string, double, string>("Latency (ms)", e.Value.TotalMilliseconds, Owner.Name));
            }

            /// <summary>
            /// Requires a running receiver; the RTT source on the transmitter is started by the
            /// same _startMediaAsRequired call.
            /// </summary>
            public override void Start()
            {
                if (Owner._receiverStartCondition == null)
                {
                    SignalCompleted(true, "Call '{0}' does not support RTT test because its audio receiver is stopped. Only Active calls are guaranteed to support this operation.");
                }
                else
                {
                    AudioRtpReceiver ar = Owner._newReceiver as AudioRtpReceiver;
                    _rttSink = ar.GetMediaSink<RTTSink>();
                    _rttSink.LatencyUpdated += new EventHandler<ValueEventArgs<TimeSpan>>(_handleLatencyUpdated);

                    Owner._startMediaAsRequired();
                }
            }

            /// <summary>
            /// Removes the latency handler when the sink was fetched.
            /// </summary>
            public override void Close()
            {
                if (_rttSink != null)
                {
                    _rttSink.LatencyUpdated -= new EventHandler<ValueEventArgs<TimeSpan>>(_handleLatencyUpdated);
                }
            }
        }

        #endregion

        #region Events handlers
        /// <summary>
        /// Translates a strategy's outcome into the node's base-class signals; failures are
        /// attributed to ErrorSource.CurrentCallFlowNode with the strategy's status text.
        /// </summary>
        void _handleCompletion(bool is_failure, string status)
        {
            if (!is_failure)
            {
                SignalInvocatinSucceeded();
            }
            else
            {
                SignalInvocatinFailed(status, ErrorSource.CurrentCallFlowNode);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Starts each new channel with the condition its predecessor had, receiver first. A
        /// direction whose original start condition was null stays unstarted.
        /// </summary>
        private void _startMediaAsRequired()
        {
            if (_receiverStartCondition != null)
                _newReceiver.Start(_receiverStartCondition);

            if (_transmitterStartCondition != null)
                _newTransmitter.Start(_transmitterStartCondition);
        }

        #endregion

        #region Node Overrides

        /// <summary>
        /// Handles media restarting on this node's call (a SIP re-invite) while a task is running.
        /// It detaches the strategy and closes the current channels, rebuilds factories and
        /// strategy through _init, then invokes again on the same call, which sets _isInvoking true
        /// again.
        /// </summary>
        protected override void OnMediaStarted(string call_name, ICall call)
        {
            if (call_name == CallName && _isInvoking)
            {
                Logging.LogServices.Log.EnqueueInfoMessage("Talk was restarted by the sip re-invite.");
                _strategy.Close();
                if (_newReceiver != null)
                    _newReceiver.Close();

                if (_newTransmitter != null)
                    _newTransmitter.Close();

                // Must run before OnInvoke: it supplies fresh factories with this type's
                // specifications and a new strategy, so the rerun does not reuse closed sinks or
                // stale handlers.
                _init();
                OnInvoke(call);
            }
        }

        /// <summary>
        /// Each test is independent, so every matching _prepare runs and the last one to run
        /// decides _strategy. A settings type that matches none leaves _strategy unset.
        /// </summary>
        void _init()
        {
            // The jitter buffer type comes from the settings; drivers and dispatchers come from
            // the static StaticTelephonyManager.
            _receiverFactory = new RtpReceiverPipelineFactory(_settings.JitterBufferType, StaticTelephonyManager.ReceiverDriver, StaticTelephonyManager.RtpReceiverDispatcher);
            _transmitterFactory = new RtpSenderPipelineFactory(StaticTelephonyManager.TransmitterDriver);

            if (_settings is AudioPlayerSettings)
                _prepare(_settings as AudioPlayerSettings);

            if (_settings is CrossPESQMarkSettings)
                _prepare(_settings as CrossPESQMarkSettings);

            if (_settings is DTMFDetectorSettings)
                _prepare(_settings as DTMFDetectorSettings);

            if (_settings is DTMFDetectorWithTextToSpeechSettings)
                _prepare(_settings as DTMFDetectorWithTextToSpeechSettings);

            if (_settings is DTMFSenderSettings)
                _prepare(_settings as DTMFSenderSettings);

            if (_settings is EchoSettings)
                _prepare(_settings as EchoSettings);

            if (_settings is PESQMarkSettings)
                _prepare(_settings as PESQMarkSettings);

            if (_settings is RTTSettings)
                _prepare(_settings as RTTSettings);

            if (_settings is TextToSpeechSettings)
                _prepare(_settings as TextToSpeechSettings);

            if (_settings is VoiceRecorderSettings)
                _prepare(_settings as VoiceRecorderSettings);

            if (_settings is VoiceSenderSettings)
                _prepare(_settings as VoiceSenderSettings);

            if (_settings is WaitForPromptSettings)
                _prepare(_settings as WaitForPromptSettings);

            if (_settings is WaitForPrompt2Settings)
                _prepare(_settings as WaitForPrompt2Settings);

            if (_settings is WaitForPromptsSettings)
                _prepare(_settings as WaitForPromptsSettings);

            if (_settings is WaitForSilenceSettings)
                _prepare(_settings as WaitForSilenceSettings);

            if (_settings is WaitForSoundSettings)
                _prepare(_settings as WaitForSoundSettings);

        }

        /// <summary>
        /// Copies the timeout flag from the settings before _init, so a _prepare that sets
        /// _treatTimeoutAsError (PESQ, CrossPESQ) has the last word.
        /// </summary>
        private Talk(TalkSettings settings) : base(settings)
        {
            _settings = settings;
            // A later _init on re-invite runs the _prepare overloads again without repeating this
            // line.
            _treatTimeoutAsError = settings.TreatTimeoutAsError;
            _init();
            // Set after _init because only ReadableNodeDescription reads it.
            _talkType = settings.TalkType;
        }

        /// <summary>
        /// This constructor sets none of _settings, the factories or _strategy, which OnInvoke and
        /// the other overrides use.
        /// </summary>
        protected Talk(string call_name, CallFlowContext ctx, TimeSpan timeout) : base(call_name, ctx, timeout)
        {
        }

		/// <summary>
		/// When this node's call terminates, the strategy's handlers are detached and the node
		/// fails with the reason, e.g. "Call 'A' terminated. Reason: 'x'".
		/// </summary>
		protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
		{
			if (call_name == CallName && new_state == CallState.Terminated)
			{
                _strategy.Close();
                SignalInvocatinFailed(string.Format("Call '{0}' terminated. Reason: '{1}'", CallName, reason),
                    ErrorSource.CurrentCallFlowNode);
			}
 		}

        /// <summary>
        /// True for PESQ and cross PESQ unless preliminary etalon searching was requested; for
        /// other types it equals settings.TreatTimeoutAsError.
        /// </summary>
        protected override bool TreatTimeoutAsError
        {
            get { return _treatTimeoutAsError; }
        }

        /// <summary>
        /// Clearing _isInvoking first makes any later OnMediaStarted for this call do nothing. Both
        /// channels are closed here; the strategy's handlers are not detached by this method.
        /// </summary>
        protected override void OnCompletion()
        {
            _isInvoking = false;

            if (_newReceiver != null)
                _newReceiver.Close();

            if (_newTransmitter != null)
                _newTransmitter.Close();
        }

        /// <summary>
        /// Packet metrics are logged only for directions that were started, i.e. whose start
        /// condition was not null. PacketLoss 0.015 is logged as 1.5; skipped and failed packet
        /// values are likewise multiplied by 100.
        /// </summary>
        protected override INodeInvokeResult OnSuccessfulCompletion()
        {
            if (_receiverStartCondition != null && _newReceiver is AudioRtpReceiverBase)
            {
                int recPkCnt = (_newReceiver as AudioRtpReceiverBase).ReceivedPacketCount;
                
                // PacketLoss gets calculated only when the piepeline is stopped!!
                double pl = (_newReceiver as AudioRtpReceiverBase).PacketLoss * 100.0;

                Context.LogMetric("Received packet count", recPkCnt, Name);
                Context.LogMetric("Packet Loss (%)", pl, Name);
            }

            if (_transmitterStartCondition != null && _newTransmitter is AudioRtpTransmitter)
            {
                int sentPkCnt = (_newTransmitter as AudioRtpTransmitter).SentPacketCount;
                double pktSkipped = (_newTransmitter as AudioRtpTransmitter).SkippedPackets * 100.0;
                double pktFailed = (_newTransmitter as AudioRtpTransmitter).FailedPackets * 100.0;

                Context.LogMetric("Sent packet count", sentPkCnt, Name);
                Context.LogMetric("Packets Skipped (%)", pktSkipped, Name);
                Context.LogMetric("Packets Failed (%)", pktFailed, Name);
            }

            // The strategy decides the node result; only WaitForPromptsStrategy returns a non-null
            // one.
            return _strategy.OnComplection();
        }

        /// <summary>
        /// A null call or a call with no audio stream fails the node without creating channels.
        /// Start conditions are read before the stream's receiver and transmitter are replaced,
        /// because after the assignments they would be read from the new channels.
        /// </summary>
        protected override void OnInvoke(ICall call)
        {
            if (call != null)
            {
                IMediaStream stream = call.AudioStream;
                if (stream != null)
                {
                    _receiverStartCondition = stream.Receiver.StartCondition;
                    _transmitterStartCondition = stream.Transmitter.StartCondition;

                    // Set on the factory before CreateChannel so the new receiver is built with
                    // the call's whole-call recorder.
                    _receiverFactory.WholeCallRecorder = call.WholeCallRecorder;
                    _newReceiver = _receiverFactory.CreateChannel();
                    _newTransmitter = _transmitterFactory.CreateChannel();
                    
                    stream.Receiver = _newReceiver;
                    stream.Transmitter = _newTransmitter;

                    // _isInvoking is set only after Start returns, including when Start itself
                    // signalled a failure.
                    _strategy.Start();
                    _isInvoking = true;
                }
                else
                {
                    SignalInvocatinFailed(string.Format("Call '{0}' has no audio stream. Only active calls are guaranteed to have an audio stream associated with them.", CallName),
                        ErrorSource.CurrentCallFlowNode);
                }
            }
            else
            {
                SignalInvocatinFailed(string.Format("Could not find call '{0}'.", CallName),
                    ErrorSource.CurrentCallFlowNode);
            }
        }

        /// <summary>
        /// Logs metrics queued by the strategy since the last drain; only RTTStrategy queues any.
        /// </summary>
        public override void RaiseNodeEvents()
        {
            List<Tuple<string, double, string>> metrics = _strategy.GetMetricsList();
            foreach (Tuple<string, double, string> metric in metrics)
            {
                Context.LogMetric(metric.Item1, metric.Item2, metric.Item3);
            }
        }

        /// <summary>
        /// Combines the talk type and call name, giving for example "'X' on call 'A'".
        /// </summary>
        public override string ReadableNodeDescription
        {
            get { return string.Format("'{0}' on call '{1}'", _talkType, CallName); }
        }


        #endregion

        #region DTMF Public members

        /// <summary>
        /// The sequence to send (DTMF sender) or to detect (DTMF detector types). It is set in
        /// those _prepare overloads and otherwise stays null.
        /// </summary>
        public string DTMFSequence { get; private set; }
        /// <summary>
        /// Set by the DTMF sender and audio player preparations; elsewhere it stays TimeSpan.Zero,
        /// so SendDTMF would pass a pause of 0 ms.
        /// </summary>
        public TimeSpan DTMFPauseDuration { get; private set; }
        /// <summary>
        /// Per-digit duration passed as whole milliseconds to DTMFSenderSource.SendDTMF;
        /// CreateAudioPlayer fixes it at 200 ms.
        /// </summary>
        public TimeSpan DTMFDigitDuration { get; private set; }

        #endregion

        #region Recorder Public Members
        /// <summary>
        /// Copied from the FileRecorderSink by the strategies after media start; null until a
        /// recorder-bearing strategy has started.
        /// </summary>
        public string RecordedFileName { get; private set; }
        #endregion

        #region Dtmf Detector Members
        /// <summary>
        /// Null when no AudioRtpReceiver has been created yet or when the receiver has no
        /// DTMFDetectorSink; otherwise the detector's ReceivedDigits.
        /// </summary>
        public string ReceivedDigits
        {
            get
            {
                string digits = null;
                AudioRtpReceiver areceiver = _newReceiver as AudioRtpReceiver;
                if (areceiver != null)
                {
                    // create dtmf detector #1
                    DTMFDetectorSink dds = areceiver.GetMediaSink<DTMFDetectorSink>();
                    if (dds != null)
                        digits = dds.ReceivedDigits;
                }

                return digits;
            }
        }
        #endregion

        #region Send DTMF
        /// <summary>
        /// Needs a transmitter created by OnInvoke. Returns false when the transmitter pipeline
        /// holds no DTMFSenderSource, which only the DTMF sender and audio player preparations add;
        /// otherwise it sends the given sequence with this node's digit and pause durations.
        /// </summary>
        public bool SendDTMF(string dtmf_sequence)
        {
            bool dtmf_sent = false;
            DTMFSenderSource dtmf_source = (_newTransmitter as AudioRtpTransmitter).GetMediaSource<DTMFSenderSource>();

            if (dtmf_source != null)
            {
                dtmf_source.SendDTMF(dtmf_sequence, (int)DTMFDigitDuration.TotalMilliseconds, (int)DTMFPauseDuration.TotalMilliseconds);
                dtmf_sent = true;
            }

            return dtmf_sent;
        }
        #endregion

        #region Voice Recorder
        /// <summary>
        /// Builds an optional chain of receiver sinks, each added with the previous specification
        /// as its second argument: SkipDTMF only gives detector then recorder; SkipSilence only
        /// gives silence detector (null before it) then recorder; both gives detector, silence
        /// detector, recorder; neither gives recorder with null. The transmitter sends silence.
        /// </summary>
        private void _prepare(VoiceRecorderSettings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(
                settings.FileName,
                CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher, 
                settings.SkipDTMF, 
                settings.SkipSilence);

            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher);

            // adding dtmf detector
            InstantDTMFDetectorSinkSpecification dtmfDetectorSinkSpec = null;
            if (settings.SkipDTMF)
            {
                dtmfDetectorSinkSpec = new InstantDTMFDetectorSinkSpecification(StaticTelephonyManager.TelephonyDispatcher);
                _receiverFactory.AddMediaSinkSpecification(dtmfDetectorSinkSpec, null, true);
            }

            // adding silence detecotr
            SilenceDetectorSinkSpecification silenceDetectorSinkSpec = null;
            if (settings.SkipSilence)
            {
                // The first argument occupies the position that WaitForSilence fills with
                // SilenceDuration in milliseconds, so here it is 1000 ms.
                silenceDetectorSinkSpec = new SilenceDetectorSinkSpecification(1000, 0.02, StaticTelephonyManager.TelephonyDispatcher, true);
                _receiverFactory.AddMediaSinkSpecification(silenceDetectorSinkSpec, dtmfDetectorSinkSpec, true);
            }

            // The ?? picks the silence detector when present, otherwise the DTMF detector,
            // otherwise null; the cast gives both operands a common type.
            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, silenceDetectorSinkSpec ?? (IMediaSinkSpecification)dtmfDetectorSinkSpec, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);

            if (settings.MeasureFirstPacketTime)
            {
                FirstPacketDetectorSinkSpecification firstPacketDetectorSinkSpec = new FirstPacketDetectorSinkSpecification(StaticTelephonyManager.TelephonyDispatcher);
                // The first packet detector is added with the recorder specification as its second
                // argument, and only when MeasureFirstPacketTime is set.
                _receiverFactory.AddMediaSinkSpecification(firstPacketDetectorSinkSpec, fileRecordinSinkSpec, false);
            }

            _strategy = new VoiceRecorderStrategy(this);
        }

        /// <summary>
        /// <para>Record the voice for the specified length of time.</para>
        /// <para>Wait for the call to complete if no time is specified.</para>
        /// </summary>
        /// <param name="file_name"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static Talk CreateVoiceRecorder(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name, bool measure_first_packet_time = false, bool skip_dtmf = false, bool skip_silence = false)
        {
            // The trimmed value is assigned back to the parameter inside the check, so
            // whitespace-only names fail: "  " trims to length 0.
            Contract.Requires(call_name != null && (call_name = call_name.Trim()).Length != 0);
            Contract.Requires(file_name != null && (file_name = file_name.Trim()).Length != 0);

            return new Talk(new VoiceRecorderSettings(call_name, ctx, timeout, file_name, measure_first_packet_time, skip_dtmf, skip_silence));
        }
        #endregion

        #region VoiceSender
        /// <summary>
        /// Only a transmitter source is added; the receiver gets no sinks, so VoiceSenderStrategy
        /// relies on the source's stop event.
        /// </summary>
        private void _prepare(VoiceSenderSettings settings)
        {
            FirstPassEncodingFileSenderSourceSpecification fileSenderSourceSpec = new FirstPassEncodingFileSenderSourceSpecification(
                StaticTelephonyManager.TelephonyDispatcher, 
                settings.FileName, settings.LoopPlayback);

            _transmitterFactory.AddMediaSourceSpecification(fileSenderSourceSpec);
            _strategy = new VoiceSenderStrategy(this);
        }

        /// <summary>
        /// <para>Send the given wav file to the remote party</para>
        /// </summary>
        /// <param name="file_name"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static Talk CreateVoiceSender(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name, bool loop_playback)
        {
            // Both names are trimmed in the check and must be non-empty after trimming.
            Contract.Requires(call_name != null && (call_name = call_name.Trim()).Length != 0);
            Contract.Requires(file_name != null && (file_name = file_name.Trim()).Length != 0);

            return new Talk(new VoiceSenderSettings(call_name, ctx, timeout, file_name, loop_playback));
        }
        #endregion

        #region DTMF Sender
        /// <summary>
        /// The silence source is added before the DTMF source. The DTMF values are stored on the
        /// node for DTMFSenderStrategy to read at Start.
        /// </summary>
        private void _prepare(DTMFSenderSettings settings)
        {
            SilenceSenderSourceSpecification silenceSourceSpec = new SilenceSenderSourceSpecification(CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher);
            var dtmfSenderSpec = new DTMFSenderSourceSpecification(CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher, settings.OutOfBand, 2000);

            _transmitterFactory.AddMediaSourceSpecification(silenceSourceSpec);
            _transmitterFactory.AddMediaSourceSpecification(dtmfSenderSpec);

            _strategy = new DTMFSenderStrategy(this);

            DTMFSequence = settings.DTMFSeq;
            DTMFPauseDuration = settings.DTMFPauseDuration;
            DTMFDigitDuration = settings.DTMFDigitDuration;
        }

        /// <summary>
        /// <para>Sends the indicated DTMF sequence.</para>
        /// <para>If out_of_band = true, the task is to send RFC2833 DTMF packets.</para>
        /// <para>Otherwise, send the tones*.wav files</para>
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="out_of_band"></param>
        /// <param name="dtmf_seq"></param>
        /// <param name="dtmf_symb_duration"></param>
        /// <param name="dtmf_pause_duration"></param>
        /// <returns></returns>
        public static Talk CreateDTMFSender(string call_name, CallFlowContext ctx, TimeSpan timeout, bool out_of_band, string dtmf_seq, TimeSpan dtmf_symb_duration, TimeSpan dtmf_pause_duration)
        {
            // No argument checks are made here; the settings object receives the values as given.
            return new Talk(new DTMFSenderSettings(call_name, ctx, timeout, out_of_band, dtmf_seq, dtmf_symb_duration, dtmf_pause_duration));
        }
        #endregion

        #region Text To Speech
        /// <summary>
        /// The final true fills the parameter that the DTMF-with-TTS variant labels blocking.
        /// </summary>
        private void _prepare(TextToSpeechSettings settings)
        {
            TextToSpeechSourceSpecification textToSpeechSourceSpecification = new TextToSpeechSourceSpecification(
                CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher, 
                settings.Text, 
                settings.VoiceName, 
                settings.Rate, 
                settings.Volume, 
                true); 

            _transmitterFactory.AddMediaSourceSpecification(textToSpeechSourceSpecification);
            _strategy = new TextToSpeechStrategy(this);
        }

        public static Talk CreateTextToSpeech(string call_name, CallFlowContext ctx, TimeSpan timeout, string text, string voice_name, int rate, int volume)
        {
            // Call name and text are trimmed in the checks; voice name, rate and volume are passed
            // on unchecked.
            Contract.Requires(call_name != null && (call_name = call_name.Trim()).Length != 0);
            Contract.Requires(text != null && (text = text.Trim()).Length != 0);

            return new Talk(new TextToSpeechSettings(call_name, ctx, timeout, text, voice_name, rate, volume));
        }
        #endregion


        #region Wait For Silence
        /// <summary>
        /// Recorder and silence detector are each added with null as second argument.
        /// SilenceDuration is truncated to whole milliseconds, e.g. 2.5 s becomes 2500.
        /// </summary>
        private void _prepare(WaitForSilenceSettings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);
            SilenceDetectorSinkSpecification silenceDetectorSinkSpec = new SilenceDetectorSinkSpecification((int)settings.SilenceDuration.TotalMilliseconds, 0.01, StaticTelephonyManager.TelephonyDispatcher, false /* not_skippable */);
            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher);

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(silenceDetectorSinkSpec, null, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);

            _strategy = new WaitForSilenceStrategy(this);
        }

        /// <summary>
        /// <para>Wait for the silence for the indicated time.</para>
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="file_name_to_record"></param>
        /// <param name="silence_duration"></param>
        /// <returns></returns>
        public static Talk CreateWaitForSilence(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name, TimeSpan silence_duration)
        {
            // The file name must be non-empty after trimming, unlike the prompt and PESQ creators,
            // which accept whitespace.
            Contract.Requires(call_name != null && (call_name = call_name.Trim()).Length != 0);
            Contract.Requires(file_name != null && (file_name = file_name.Trim()).Length != 0);

            return new Talk(new WaitForSilenceSettings(call_name, ctx, timeout, file_name, silence_duration));
        }
        #endregion

        #region Wait For Sound
        /// <summary>
        /// Same layout as the silence wait, with a sound detector whose duration is SoundDuration
        /// in whole milliseconds.
        /// </summary>
        private void _prepare(WaitForSoundSettings settings)
        {
            FileRecorderSinkSpecification fileRecorderSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);
            SoundDetectorSinkSpecification soundDetectorSinkSpec = new SoundDetectorSinkSpecification((int)settings.SoundDuration.TotalMilliseconds, 0.01, StaticTelephonyManager.TelephonyDispatcher, false);
            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher);

            _receiverFactory.AddMediaSinkSpecification(fileRecorderSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(soundDetectorSinkSpec, null, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);

            _strategy = new WaitForSoundStrategy(this);
        }

        /// <summary>
        /// <para>Wait for the sound for the indicated time. Record the sound into file if recording directory is set and sound detected.</para>
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="file_name_to_record"></param>
        /// <param name="sound_duration"></param>
        /// <returns></returns>
        public static Talk CreateWaitForSound(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_preambula, TimeSpan sound_duration)
        {
            /// Checks.
            Contract.Requires(call_name != null && (call_name = call_name.Trim()).Length != 0);
            /// NOTE: we do not check for zero lenght prefix here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_preambula != null);

            // The file name prefix is passed untrimmed, as the note above allows.
            return new Talk(new WaitForSoundSettings(call_name, ctx, timeout, file_name_preambula, sound_duration));
        }
        #endregion

        #region Audio Player
        /// <summary>
        /// Receiver gets a recorder and the audio player sink; transmitter gets silence plus a DTMF
        /// source. The durations are stored here, but the sequence comes from each SendDTMF call.
        /// </summary>
        private void _prepare(AudioPlayerSettings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);
            AudioPlayerSinkSpecification audioPlayerSinkSpecification = new AudioPlayerSinkSpecification(StaticTelephonyManager.TelephonyDispatcher);
            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher);
            DTMFSenderSourceSpecification dtmfSenderSpec = new DTMFSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher, settings.OutOfBand, 2000);

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(audioPlayerSinkSpecification, null, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);
            _transmitterFactory.AddMediaSourceSpecification(dtmfSenderSpec);

            _strategy = new AudioPlayerStrategy(this);

            DTMFPauseDuration = settings.DTMFPauseDuration;
            DTMFDigitDuration = settings.DTMFDigitDuration;
        }

        /// <summary>
        /// Fixes out-of-band DTMF with 200 ms digits and 100 ms pauses for later SendDTMF calls.
        /// </summary>
        public static Talk CreateAudioPlayer(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name)
        {
            /// Checks.
            Contract.Requires(call_name != null && (call_name = call_name.Trim()).Length != 0);
            Contract.Requires(file_name != null && (file_name = file_name.Trim()).Length != 0);

            return new Talk(new AudioPlayerSettings(call_name, ctx, timeout, file_name, 
                /*out_of_band*/true, 
                /*digit_duration*/TimeSpan.FromMilliseconds(200), 
                /*pause_duration*/TimeSpan.FromMilliseconds(100)));
        }
        #endregion

        #region Wait For Prompt
        /// <summary>
        /// ThresholdPercent is converted to a fraction: 80 becomes 0.8.
        /// </summary>
        private void _prepare(WaitForPromptSettings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);
            PatternCorrelatorSinkSpecification patternDetectorSinkSpec = new PatternCorrelatorSinkSpecification(settings.PatternFileName, settings.ThresholdPercent / 100.0, StaticTelephonyManager.TelephonyDispatcher, 4000);
            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher);

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(patternDetectorSinkSpec, null, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);
            
            _strategy = new WaitForPromptStrategy(this);
        }

        /// <summary>
        /// <para>Wait for the pattern indicated in the given file, for the indicated amount of time.</para>
        /// </summary>
        /// <param name="CallName">Call name to act on.</param>
        /// <param name="Timeout">Timeout.</param>
        /// <param name="FileNameToRecord">File name to record.</param>
        /// <param name="PatternFileName">File name of a pattern to be detected.</param>
        /// <param name="ThresholdPercent">Threshold percentage for pattern detection.</param>
        /// <returns></returns>
        public static Talk CreateWaitForPrompt(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string pattern_file_name, int threshold_percent)
        {
            /// Checks.
            /// NOTE: we do not check for zero lenght file name to record here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_to_record != null);
            // Only the pattern file name is trimmed and required to be non-empty; the call name is
            // not checked here.
            Contract.Requires(pattern_file_name != null && (pattern_file_name = pattern_file_name.Trim()).Length != 0);

            return new Talk(new WaitForPromptSettings(call_name, ctx, timeout, file_name_to_record, pattern_file_name, threshold_percent));
        }
        #endregion

        #region Wait For Prompt 2
        /// <summary>
        /// Same layout as the correlator prompt wait, but with a fingerprint-based
        /// PatternDetectorSink and its three step settings.
        /// </summary>
        private void _prepare(WaitForPrompt2Settings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);
            PatternDetectorSinkSpecification patternDetectorSinkSpec = 
                new PatternDetectorSinkSpecification(
                    settings.PatternFileName,
                    settings.SignalFingerprintLenMs,
                    settings.FingerprintHashingStepMs,
                    settings.EtalonStepMs,
                    settings.ThresholdPercent / 100.0, 
                    StaticTelephonyManager.TelephonyDispatcher);
            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher);

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(patternDetectorSinkSpec, null, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);
            
            _strategy = new WaitForPrompt2Strategy(this);
        }

        /// <summary>
        /// <para>Wait for the pattern indicated in the given file, for the indicated amount of time having given detective abilities.</para>
        /// </summary>
        /// <param name="CallName">Call name to act on.</param>
        /// <param name="Timeout">Timeout.</param>
        /// <param name="FileNameToRecord">File name to record.</param>
        /// <param name="PatternFileName">File name of a pattern to be detected.</param>
        /// <param name="ThresholdPercent">Threshold percentage for pattern detection.</param>
        /// <param name="SignalFingerprintLenMs">Signal fingerprint length milliseconds.</param>
        /// <param name="FingerprintHashingStepMs">Fingerprint hashing step milliseconds.</param>
        /// <param name="EtalonStepMs">Etalon step in milliseconds</param>
        /// <returns></returns>
        public static Talk CreateWaitForPrompt2(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string pattern_file_name, int signal_fingerprint_len_ms, int fingerprint_hashing_step_ms, int etalon_step_ms, int threshold_percent)
        {
            /// Checks.
            /// NOTE: we do not check for zero lenght file name to record here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_to_record != null);
            Contract.Requires(pattern_file_name != null && (pattern_file_name = pattern_file_name.Trim()).Length != 0);

            // The settings constructor takes threshold_percent before the three fingerprint
            // values, unlike this method's parameter order.
            return new Talk(new WaitForPrompt2Settings(call_name, ctx, timeout, file_name_to_record, pattern_file_name, threshold_percent, signal_fingerprint_len_ms, fingerprint_hashing_step_ms, etalon_step_ms));
        }

        /// <summary>
        /// <para>Wait for the pattern indicated in the given file, for the indicated amount of time having default detective abilities.</para>
        /// </summary>
        /// <param name="CallName">Call name to act on.</param>
        /// <param name="Timeout">Timeout.</param>
        /// <param name="FileNameToRecord">File name to record.</param>
        /// <param name="PatternFileName">File name of a pattern to be detected.</param>
        /// <param name="ThresholdPercent">Threshold percentage for pattern detection.</param>
        /// <returns></returns>
        public static Talk CreateWaitForPrompt2(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string pattern_file_name, int threshold_percent)
        {
            /// Checks.
            /// NOTE: we do not check for zero lenght file name to record here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_to_record != null);
            Contract.Requires(pattern_file_name != null && (pattern_file_name = pattern_file_name.Trim()).Length != 0);

            // Uses fingerprint length 0, hashing step 0 and etalon step 16, the same defaults as
            // PreparePatternsDetectorParams.
            return new Talk(new WaitForPrompt2Settings(call_name, ctx, timeout, file_name_to_record, pattern_file_name, threshold_percent, 0, 0, 16 /* = default */));
        }
        #endregion

        #region Wait For Prompts
        /// <summary>
        /// Precomputes detector data from the pattern files at the given sampling rate and returns
        /// it as an opaque object, intended for the CreateWaitForPrompts overload that takes
        /// pattern_detector_params.
        /// </summary>
        public static object PreparePatternsDetectorParams(List<string> pattern_file_names, int sampling_rate, int signal_fingerprint_len_ms = 0, int fingerprint_hashing_step_ms = 0, int etalon_step_ms = 16)
        {
            return PatternsDetectorSink.PreparePatternDetectorParams(
                pattern_file_names, sampling_rate, signal_fingerprint_len_ms, fingerprint_hashing_step_ms, etalon_step_ms);
        }

        /// <summary>
        /// Uses the precomputed parameters when present; otherwise builds the detector from the
        /// pattern file names and fingerprint settings.
        /// </summary>
        private void _prepare(WaitForPromptsSettings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);

            PatternsDetectorSinkSpecification patternsDetectorSinkSpec = null;
            if (settings.PatternDetectorParameters == null)
                patternsDetectorSinkSpec = new PatternsDetectorSinkSpecification(
                    settings.PatternFileNames,
                    settings.SignalFingerprintLenMs,
                    settings.FingerprintHashingStepMs,
                    settings.EtalonStepMs,
                    settings.ThresholdPercent / 100.0,
                    StaticTelephonyManager.TelephonyDispatcher);
            else
                patternsDetectorSinkSpec = new PatternsDetectorSinkSpecification(
                    settings.PatternDetectorParameters,
                    settings.ThresholdPercent / 100.0,
                    StaticTelephonyManager.TelephonyDispatcher);
            
            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher);

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(patternsDetectorSinkSpec, null, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);

            _strategy = new WaitForPromptsStrategy(this);
        }

        /// <summary>
        /// <para>Wait for any pattern indicated in the given files, for the indicated amount of time.</para>
        /// </summary>
        /// <param name="CallName">Call name to act on.</param>
        /// <param name="Timeout">Timeout.</param>
        /// <param name="FileNameToRecord">File name to record.</param>
        /// <param name="PatternFileNames">File names of a pattern to be detected.</param>
        /// <param name="ThresholdPercents">Threshold percentage for pattern detection.</param>
        /// <param name="SignalFingerprintLenMs">Signal fingerprint length milliseconds.</param>
        /// <param name="FingerprintHashingStepMs">Fingerprint hashing step milliseconds.</param>
        /// <param name="EtalonStepMs">Etalon step in milliseconds</param>
        /// <returns></returns>
        public static Talk CreateWaitForPrompts(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, List<string> pattern_file_names, int signal_fingerprint_len_ms, int fingerprint_hashing_step_ms, int etalon_step_ms, int threshold_percent)
        {
            /// Checks.
            /// NOTE: we do not check for zero lenght file name to record here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_to_record != null);
            // The pattern list must be non-null and hold at least one file name; the entries
            // themselves are not checked.
            Contract.Requires(pattern_file_names != null && pattern_file_names.Count != 0);

            return new Talk(new WaitForPromptsSettings(
                call_name, ctx, timeout, 
                file_name_to_record, 
                pattern_file_names, threshold_percent, 
                signal_fingerprint_len_ms, fingerprint_hashing_step_ms, etalon_step_ms));
        }

        /// <summary>
        /// <para>Wait for any pattern indicated in the given files, for the indicated amount of time.</para>
        /// </summary>
        /// <param name="CallName">Call name to act on.</param>
        /// <param name="Timeout">Timeout.</param>
        /// <param name="FileNameToRecord">File name to record.</param>
        /// <param name="PatternFileNames">File names of a pattern to be detected.</param>
        /// <param name="ThresholdPercents">Threshold percentage for pattern detection.</param>
        /// <returns></returns>
        public static Talk CreateWaitForPrompts(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, List<string> pattern_file_names, int threshold_percent)
        {
            /// Checks.
            /// NOTE: we do not check for zero lenght file name to record here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_to_record != null);
            Contract.Requires(pattern_file_names != null && pattern_file_names.Count != 0);

            return new Talk(new WaitForPromptsSettings(
                call_name, ctx, timeout, 
                file_name_to_record, 
                pattern_file_names, threshold_percent,                
                0, 0, 16 /* = default */));
        }

        /// <summary>
        /// <para>Wait for any pattern indicated in the pattern detector params.</para>
        /// </summary>
        /// <param name="CallName">Call name to act on.</param>
        /// <param name="Timeout">Timeout.</param>
        /// <param name="FileNameToRecord">File name to record.</param>
        /// <param name="ThresholdPercents">Threshold percentage for pattern detection.</param>
        /// 
        /// NOTE: use PreparePatternsDetectorParams to prepare the detector params.
        /// <returns></returns>
        public static Talk CreateWaitForPrompts(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, int threshold_percent, object pattern_detector_params)
        {
            /// Checks.
            /// NOTE: we do not check for zero lenght file name to record here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_to_record != null);

            // The threshold comes before the detector parameters here, the reverse of this
            // overload's parameter order; the fingerprint values are the defaults.
            return new Talk(new WaitForPromptsSettings(
                call_name, ctx, timeout, 
                file_name_to_record, 
                pattern_detector_params,
                threshold_percent,
                0, 0, 16 /* = default */));
        }
        #endregion

        #region PESQ
        /// <summary>
        /// Recorder and PESQ sink on the receiver, silence on the transmitter.
        /// </summary>
        private void _prepare(PESQMarkSettings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);
            PESQSinkSpecification pesqSinkSpecification = 
                new PESQSinkSpecification(
                StaticTelephonyManager.TelephonyDispatcher,
                settings.EtalonFileName,
                settings.PreliminaryEtalonSearching,
                0.55,
                4000);
            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher);

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(pesqSinkSpecification, null, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);

            // Without preliminary etalon searching a timeout counts as an error: false gives true.
            _treatTimeoutAsError = !settings.PreliminaryEtalonSearching;

            _strategy = new PESQMarkStrategy(this);
        }

        public static Talk CreatePESQMark(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string etalon_file_name, bool preliminary_etalon_searching = false)
        {
            /// Checks.
            /// NOTE: we do not check for zero lenght file name to record here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_to_record != null);
            // The etalon name is trimmed and must be non-empty; the record name may be whitespace.
            Contract.Requires(etalon_file_name != null && (etalon_file_name = etalon_file_name.Trim()).Length != 0);

            return new Talk(new PESQMarkSettings(call_name, ctx, timeout, file_name_to_record, etalon_file_name, preliminary_etalon_searching));
        }
        #endregion

        #region CrossPESQ
        /// <summary>
        /// Same receiver layout as PESQ, but the transmitter loops the etalon file that the PESQ
        /// sink compares against.
        /// </summary>
        private void _prepare(CrossPESQMarkSettings settings)
        {
            var fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);

            var pesqSinkSpecification = new PESQSinkSpecification(StaticTelephonyManager.TelephonyDispatcher, settings.EtalonFileName,
                settings.PreliminaryEtalonSearching, 0.55, 4000);

            FirstPassEncodingFileSenderSourceSpecification fileSenderSourceSpec = new FirstPassEncodingFileSenderSourceSpecification(StaticTelephonyManager.TelephonyDispatcher, settings.EtalonFileName, /*loop_playback*/ true);

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(pesqSinkSpecification, null, false);
            _transmitterFactory.AddMediaSourceSpecification(fileSenderSourceSpec);

            // Same timeout rule as PESQ: a timeout is an error unless preliminary etalon searching
            // is on.
            _treatTimeoutAsError = !settings.PreliminaryEtalonSearching;

            _strategy = new CrossPESQMarkStrategy(this);
        }

        public static Talk CreateCrossPESQMark(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string etalon_file_name, bool preliminary_etalon_searching = false)
        {
            /// Checks.
            /// NOTE: we do not check for zero lenght file name to record here to make it possible to pass White Space as the whole file name.
            Contract.Requires(file_name_to_record != null);
            Contract.Requires(etalon_file_name != null && (etalon_file_name = etalon_file_name.Trim()).Length != 0);

            return new Talk(new CrossPESQMarkSettings(call_name, ctx, timeout, file_name_to_record, etalon_file_name, preliminary_etalon_searching));
        }
        #endregion

        #region RTT
        /// <summary>
        /// One SinkSourceJoin instance is given to both the RTT sink and the RTT source, linking
        /// the receiver and transmitter pipelines. The recorder uses the fixed name "rtt_test".
        /// </summary>
        private void _prepare(RTTSettings settings)
        {
            SinkSourceJoin<RTTSink, RTTSource> ssj = new SinkSourceJoin<RTTSink,RTTSource>();
            var rttSinkSpecification = new RTTSinkSpecification(
                ssj, 
                StaticTelephonyManager.TelephonyDispatcher);
            var fileRecordinSinkSpec = new FileRecorderSinkSpecification("rtt_test", StaticTelephonyManager.TelephonyDispatcher, false, false);
            RTTSourceSpecification rttSourceSpec = new RTTSourceSpecification(StaticTelephonyManager.TelephonyDispatcher, ssj, 2000);

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, null, false);
            _receiverFactory.AddMediaSinkSpecification(rttSinkSpecification, null, false);
            _transmitterFactory.AddMediaSourceSpecification(rttSourceSpec);

            _strategy = new RTTStrategy(this);
        }

        /// <summary>
        /// Takes no file names, so there is nothing to validate before building the settings.
        /// </summary>
        public static Talk CreateRTTTest(string call_name, CallFlowContext ctx, TimeSpan timeout)
        {
            /// Checks.
            return new Talk(new RTTSettings(call_name, ctx, timeout));
        }
        #endregion

        #region Echo
        /// <summary>
        /// The same EchoBuffer instance is handed to the receiver sink and the transmitter source,
        /// which is the only link between the two pipelines here.
        /// </summary>
        private void _prepare(EchoSettings settings)
        {
            EchoBuffer eb = new EchoBuffer();
            EchoSinkSpecification echoSinkSpecification = new EchoSinkSpecification(
                eb,
                StaticTelephonyManager.TelephonyDispatcher);
            
            EchoSourceSpecification echoSourceSpec = new EchoSourceSpecification(eb, StaticTelephonyManager.TelephonyDispatcher);

            _receiverFactory.AddMediaSinkSpecification(echoSinkSpecification, null, false);
            _transmitterFactory.AddMediaSourceSpecification(echoSourceSpec);

            _strategy = new EchoStrategy(this);
        }

        public static Talk CreateEcho(string call_name, CallFlowContext ctx, TimeSpan timeout)
        {
            /// Checks.
            return new Talk(new EchoSettings(call_name, ctx, timeout));
        }
        #endregion

        #region DTMF Detector
        /// <summary>
        /// The main DTMF detector is added first with null; the optional instant detector, silence
        /// detector and recorder chain follow the same rules as the voice recorder. The transmitter
        /// sends silence.
        /// </summary>
        private void _prepare(DTMFDetectorSettings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);

            // dtmf detector
            DTMFDetectorSinkSpecification detectorSinkSpecification = new DTMFDetectorSinkSpecification(
                CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher,
                /*ignore_seq*/ false);

            // silence sender
            SilenceSenderSourceSpecification silenceSenderSourceSpec = new SilenceSenderSourceSpecification(CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher);

            _receiverFactory.AddMediaSinkSpecification(detectorSinkSpecification, null, false);

            // adding dtmf detector
            InstantDTMFDetectorSinkSpecification dtmfDetectorSinkSpec = null;
            if (settings.SkipDTMF)
            {
                dtmfDetectorSinkSpec = new InstantDTMFDetectorSinkSpecification(StaticTelephonyManager.TelephonyDispatcher);
                _receiverFactory.AddMediaSinkSpecification(dtmfDetectorSinkSpec, null, true);
            }

            // adding silence detecotr
            SilenceDetectorSinkSpecification silenceDetectorSinkSpec = null;
            if (settings.SkipSilence)
            {
                silenceDetectorSinkSpec = new SilenceDetectorSinkSpecification(1000, 0.02, StaticTelephonyManager.TelephonyDispatcher, true);
                _receiverFactory.AddMediaSinkSpecification(silenceDetectorSinkSpec, dtmfDetectorSinkSpec, true);
            }

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, silenceDetectorSinkSpec ?? (IMediaSinkSpecification)dtmfDetectorSinkSpec, false);
            _transmitterFactory.AddMediaSourceSpecification(silenceSenderSourceSpec);

            // DTMFDetectorStrategy passes this sequence to StartDetect.
            DTMFSequence = settings.DetectedSequence;
            _strategy = new DTMFDetectorStrategy(this);
        }

        /// <summary>
        /// No checks are made; all values go straight to the settings.
        /// </summary>
        public static Talk CreateDTMFDetector(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string detected_sequence, bool skip_dtmf = false, bool skip_silence = false)
        {
            return new Talk(new DTMFDetectorSettings(call_name, ctx, timeout, file_name_to_record, detected_sequence, skip_dtmf, skip_silence));
        }
        #endregion

        #region DTMF Detector With Text To Speech
        /// <summary>
        /// Same receiver layout as the plain DTMF detector, but the transmitter carries a
        /// non-blocking text to speech source instead of silence.
        /// </summary>
        private void _prepare(DTMFDetectorWithTextToSpeechSettings settings)
        {
            FileRecorderSinkSpecification fileRecordinSinkSpec = new FileRecorderSinkSpecification(settings.FileNameToRecord, StaticTelephonyManager.TelephonyDispatcher, false, false);

            // dtmf detector
            DTMFDetectorSinkSpecification dtmfDetectorSinkSpecification = new DTMFDetectorSinkSpecification(
                CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher,
                /*ignore_seq*/ false);

            // text to speech
            TextToSpeechSourceSpecification textToSpeechSourceSpecification = new TextToSpeechSourceSpecification(
                CallFlowFramework.StaticTelephonyManager.TelephonyDispatcher,
                settings.Text, settings.VoiceName, settings.Rate, settings.Volume, /* blocking */ false);

            _receiverFactory.AddMediaSinkSpecification(dtmfDetectorSinkSpecification, null, false);

            // adding dtmf detector
            InstantDTMFDetectorSinkSpecification dtmfDetectorSinkSpec = null;
            if (settings.SkipDTMF)
            {
                dtmfDetectorSinkSpec = new InstantDTMFDetectorSinkSpecification(StaticTelephonyManager.TelephonyDispatcher);
                _receiverFactory.AddMediaSinkSpecification(dtmfDetectorSinkSpec, null, true);
            }

            // adding silence detecotr
            SilenceDetectorSinkSpecification silenceDetectorSinkSpec = null;
            if (settings.SkipSilence)
            {
                silenceDetectorSinkSpec = new SilenceDetectorSinkSpecification(1000, 0.02, StaticTelephonyManager.TelephonyDispatcher, true);
                _receiverFactory.AddMediaSinkSpecification(silenceDetectorSinkSpec, dtmfDetectorSinkSpec, true);
            }

            _receiverFactory.AddMediaSinkSpecification(fileRecordinSinkSpec, silenceDetectorSinkSpec ?? (IMediaSinkSpecification)dtmfDetectorSinkSpec, false);
            _transmitterFactory.AddMediaSourceSpecification(textToSpeechSourceSpecification);

            DTMFSequence = settings.DetectedSequence;
            _strategy = new DTMFDetectorWithTextToSpeechStrategy(this);
        }

        /// <summary>
        /// Combines the DTMF detector and text to speech arguments into one settings object without
        /// validation.
        /// </summary>
        public static Talk CreateDTMFDetectorWithTextToSpeech(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string detected_sequence, bool skip_dtmf, bool skip_silence, string text, string voice_name, int rate, int volume)
        {
            return new Talk(new DTMFDetectorWithTextToSpeechSettings(call_name, ctx, timeout, file_name_to_record, detected_sequence, skip_dtmf, skip_silence, text, voice_name, rate, volume));
        }
        #endregion
    }
}
