namespace RtpStack
{
	using RtpStack.Utils;

    /// <summary>
    /// Specifies an abstraction for the actual source
    /// that provides player with media.
    /// </summary>
    public interface IMediaSourceSpecification
    {
        /// <summary>
        /// Builds the media source the player reads from.
        /// </summary>
        IMediaSource CreateSource();
    }
}
