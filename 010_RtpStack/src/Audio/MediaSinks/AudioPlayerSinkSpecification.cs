/*
 * Factory that builds a new AudioPlayerSink, with its own player and buffer, on each CreateSink
 * call; the sinks share only the stored dispatcher.
 */
using BuildingBlocksForThreadedDesigns;
using RtpStack.Audio;

namespace RtpStack.Audio.MediaSinks
{
	public class AudioPlayerSinkSpecification : IMediaSinkSpecification
	{
		public IMediaSink CreateSink()
		{
            return new AudioPlayerSink(_dispatcher);
		}

        public AudioPlayerSinkSpecification(IDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        private IDispatcher _dispatcher;
	}
}
