/*
 * Builds RTT sinks from a shared sink-source join and a dispatcher. Each CreateSink call makes a
 * new RTTSink, stores it as the join's Sink, and returns it.
 */
using BuildingBlocksForThreadedDesigns;
using RtpStack.Audio.MediaSource;

namespace RtpStack.Audio.MediaSinks
{
    public class RTTSinkSpecification : IMediaSinkSpecification
    {
        private SinkSourceJoin<RTTSink, RTTSource> _sinkSourceJoin;
        private IDispatcher _dispatcher;

        public IMediaSink CreateSink()
        {
            // Assigning before returning means the join already holds the new sink when the caller
            // receives it.
            _sinkSourceJoin.Sink = new RTTSink(_sinkSourceJoin, _dispatcher, 6);
            return _sinkSourceJoin.Sink;
        }

        public RTTSinkSpecification(SinkSourceJoin<RTTSink, RTTSource> sink_source_join, IDispatcher dispatcher)
        {
            _sinkSourceJoin = sink_source_join;
            _dispatcher = dispatcher;
        }
    }
}
