/*
 * Builds RTT sources from stored settings. Each CreateSource makes a new RTTSource and also stores
 * it as the join's Source, replacing any earlier one, so the join always holds the most recently
 * created source.
 */
using BuildingBlocksForThreadedDesigns;
using RtpStack.Audio.MediaSinks;

namespace RtpStack.Audio.MediaSource
{
    public class RTTSourceSpecification : IMediaSourceSpecification
    {
        private IDispatcher _dispatcher;
        private SinkSourceJoin<RTTSink, RTTSource> _sinkSourceJoin;
        private int _magn;

        public IMediaSource CreateSource()
        {
            _sinkSourceJoin.Source = new RTTSource(_dispatcher, _sinkSourceJoin, _magn);
            return _sinkSourceJoin.Source;
        }
        
        public RTTSourceSpecification(IDispatcher dispatcher, SinkSourceJoin<RTTSink, RTTSource> sink_source_join, int magn = 2000) 
        {
            _dispatcher = dispatcher;
            _sinkSourceJoin = sink_source_join;
            _magn = magn;
        }
    }
}
