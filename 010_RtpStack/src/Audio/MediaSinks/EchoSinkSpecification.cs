/*
 * Factory whose sinks all push into the one EchoBuffer passed in, so the latest block from any of
 * them is what PopPacket returns.
 */
using BuildingBlocksForThreadedDesigns;
using RtpStack.Audio;

namespace RtpStack.Audio.MediaSinks
{
    public class EchoSinkSpecification : IMediaSinkSpecification
	{
        private EchoBuffer _echoBuffer;
        private IDispatcher _dispatcher;

		public IMediaSink CreateSink()
		{
            return new EchoSink(_echoBuffer, _dispatcher);
		}

        public EchoSinkSpecification(EchoBuffer echo_buffer, IDispatcher dispatcher)
        {
            _echoBuffer = echo_buffer;
            _dispatcher = dispatcher;
        }
    }
}
