namespace RtpStack
{
    /// <summary>
    /// Per-stream description of a media type, looked up by its class through
    /// IMediaStream.Metadata&lt;T&gt;.
    /// </summary>
    public interface IMediaStreamMetadata
    {
    }
}
