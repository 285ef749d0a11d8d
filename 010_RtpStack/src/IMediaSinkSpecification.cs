/*
 * Describes a kind of sink and creates a new sink on request.
 */
namespace RtpStack
{
    public interface IMediaSinkSpecification
    {
        IMediaSink CreateSink();
    }
}
