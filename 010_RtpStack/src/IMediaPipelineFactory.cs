/*
 * Factory tagged with a channel type value that creates media stream channels.
 */
namespace RtpStack
{
    public interface IMediaPipelineFactory<ChT>
    {
        ChT ChannelType { get; }

        IMediaStreamChannel CreateChannel();
    }
}
