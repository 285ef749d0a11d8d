/*
 * Builds audio stream channels: each factory reports a fixed channel type and creates a new
 * channel on each CreateChannel call. Both null factories return a NullAudioChannel. The receiver
 * factory keeps sink specifications, each with a parent link and a terminal flag. On each call it
 * creates fresh sinks, links them into a tree under one root sink, picks a jitter buffer from the
 * configured type and passes all of it to an AudioRtpReceiver. The sender factory creates one
 * source per specification and gives them to a PriorityAudioMixer and an AudioRtpTransmitter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RtpStack.Audio.RTPAudio;

namespace RtpStack.Audio
{
    public class NullAudioReceiverPipelineFactory : IMediaPipelineFactory<AudioStreamReceiverType>
    {
        public AudioStreamReceiverType ChannelType
        {
            get { return AudioStreamReceiverType.Null; }
        }

        public IMediaStreamChannel CreateChannel()
        {
            return new NullAudioChannel();
        }
    }

    public class NullAudioTransmitterSpecification : IMediaPipelineFactory<AudioStreamTransmitterType>
    {
        public AudioStreamTransmitterType ChannelType
        {
            get { return AudioStreamTransmitterType.Null; }
        }

        public IMediaStreamChannel CreateChannel()
        {
            return new NullAudioChannel();
        }
    }

    public class RtpReceiverPipelineFactory : IMediaPipelineFactory<AudioStreamReceiverType>
    {
        private IMediaChannelDriver _driver;
        public IMediaSink WholeCallRecorder { get; set; }
        /// <summary>
        /// Each tuple holds the specification, its parent specification (null attaches it to the
        /// root) and the terminal flag; list order matters to CreateChannel.
        /// </summary>
        private List<Tuple<IMediaSinkSpecification, IMediaSinkSpecification, bool>> _mediaSinkSpecifications;
        private JitterBufferType _jitterBufferType;
        RTPReceiverDispatcher _rtpReceiverDispatcher;

        /// <summary>
        /// A parent must be added before its children, because CreateChannel links sinks in list
        /// order.
        /// </summary>
        public void AddMediaSinkSpecification(IMediaSinkSpecification media_sink_specification, IMediaSinkSpecification parent, bool is_terminal = false)
        {
            _mediaSinkSpecifications.Add(new Tuple<IMediaSinkSpecification, IMediaSinkSpecification, bool>(media_sink_specification, parent, is_terminal));
        }

        public bool RemoveMediaSinkSpecification(IMediaSinkSpecification media_sink_specification)
        {
            // Removes only the first tuple whose specification matches; when none matches,
            // FirstOrDefault yields null, nothing is removed and the result is false.
            return _mediaSinkSpecifications.Remove(_mediaSinkSpecifications.FirstOrDefault(tuple => tuple.Item1 == media_sink_specification));
        }

        public AudioStreamReceiverType ChannelType
        {
            get { return AudioStreamReceiverType.FileRecorder; }
        }

        public IMediaStreamChannel CreateChannel()
        {
            // With no whole-call recorder, a NullSink still gives top-level sinks a root to attach
            // to.
            var root_sink = WholeCallRecorder == null ? new NullSink() : WholeCallRecorder;
            Dictionary<IMediaSink, MediaSinkReferences> media_sink_references = new Dictionary<IMediaSink, MediaSinkReferences>();
            // The root is registered as non-terminal so it can hold sub-sinks.
            media_sink_references.Add(root_sink, new MediaSinkReferences(false));
            Dictionary<IMediaSinkSpecification, IMediaSink> sinks = new Dictionary<IMediaSinkSpecification, IMediaSink>();
            // All sinks are created before any linking, so every specification in the list already
            // has a sink when the next loop looks up parents; a specification listed twice keeps
            // only the sink created last.
            foreach (var media_sink in _mediaSinkSpecifications.Select(tuple => tuple.Item1))
            {
                sinks[media_sink] = media_sink.CreateSink();
            }

            // A sink's references entry is added only when its own tuple is visited, so a parent
            // listed after its child makes the lookup throw KeyNotFoundException, and a duplicate
            // specification makes Add throw ArgumentException.
            foreach (var tuple in _mediaSinkSpecifications)
            {
                if (tuple.Item2 == null)
                {
                    media_sink_references[root_sink].SubSinks.Add(sinks[tuple.Item1]);
                }
                else
                {
                    media_sink_references[sinks[tuple.Item2]].SubSinks.Add(sinks[tuple.Item1]);
                }
                media_sink_references.Add(sinks[tuple.Item1], new MediaSinkReferences(tuple.Item3));
            }

            IJitterBuffer jitter_buffer = null; 
            // Stays null unless an AlmostRealJitterBuffer is chosen, so only that buffer is paired
            // with the dispatcher.
            RTPReceiverDispatcher rtp_receiver_dispatcher = null;
            switch (_jitterBufferType)
            {
                case JitterBufferType.Null:
                    jitter_buffer = new NullJitterBuffer();
                    break;
                case JitterBufferType.NullForTransmitterNodes:
                    {
                        // Without a whole-call recorder this case behaves like Null; with one it
                        // behaves like AlmostReal.
                        if (WholeCallRecorder == null)
                        {
                            jitter_buffer = new NullJitterBuffer();
                        }
                        else
                        {
                            jitter_buffer = new AlmostRealJitterBuffer(20, 10, 160);
                            rtp_receiver_dispatcher = _rtpReceiverDispatcher;
                        }
                    }
                    break;
                case JitterBufferType.Simple:
                    jitter_buffer = new SimpleJitterBuffer(10);
                    break;
                case JitterBufferType.SimpleWithZeroFilling:
                    jitter_buffer = new SimpleJitterBufferWithZeroFilling(10);
                    break;
                case JitterBufferType.AlmostReal:
                    {
                        jitter_buffer = new AlmostRealJitterBuffer(20, 10, 160);
                        rtp_receiver_dispatcher = _rtpReceiverDispatcher;
                    }
                    break;
                default:
                    // Reached for any enum value not handled above, so the channel is never built
                    // with a null buffer.
                    throw new Exception("Unknown jitter buffer type");
            }

            return new AudioRtpReceiver(media_sink_references, root_sink, jitter_buffer, _driver, rtp_receiver_dispatcher);
        }

        public RtpReceiverPipelineFactory(JitterBufferType jitter_buffer_type, IMediaChannelDriver drv, RTPReceiverDispatcher rtp_receiver_dispatcher)
		{
            _driver = drv;
            _jitterBufferType = jitter_buffer_type;
            _rtpReceiverDispatcher = rtp_receiver_dispatcher;
            _mediaSinkSpecifications = new List<Tuple<IMediaSinkSpecification, IMediaSinkSpecification, bool>>();
        }
    }

    public class RtpSenderPipelineFactory : IMediaPipelineFactory<AudioStreamTransmitterType>
    {
        IMediaChannelDriver _driver;

        private List<IMediaSourceSpecification> _mediaSourceSpecifications;
        public void AddMediaSourceSpecification(IMediaSourceSpecification media_source_specification)
        {
            _mediaSourceSpecifications.Add(media_source_specification);
        }

        public bool RemoveMediaSourceSpecification(IMediaSourceSpecification media_source_specification)
        {
            return _mediaSourceSpecifications.Remove(media_source_specification);
        }

        public AudioStreamTransmitterType ChannelType
        {
            get { return AudioStreamTransmitterType.FileSender; }
        }

        public IMediaStreamChannel CreateChannel()
        {
            // New sources are created on each call, and the same array goes to both the
            // transmitter and the mixer, so both work on the same instances.
            var sources = _mediaSourceSpecifications.Select(spec => spec.CreateSource()).ToArray();
            return new AudioRtpTransmitter(sources, new PriorityAudioMixer(sources), _driver);
        }

        public RtpSenderPipelineFactory(IMediaChannelDriver drv)
		{
			_driver = drv;
            _mediaSourceSpecifications = new List<IMediaSourceSpecification>();
        }
    }
}
