/*
 * Holds one sink and one source of the given types together.
 */
namespace RtpStack.Audio
{
    public class SinkSourceJoin<TSink, TSource> where TSink: IMediaSink where TSource: IMediaSource
    {
        public TSink Sink { get; set; }

        public TSource Source { get; set; }
    }
}
