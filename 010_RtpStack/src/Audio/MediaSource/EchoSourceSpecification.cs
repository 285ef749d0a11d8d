using NAudio.Wave;
using BuildingBlocksForThreadedDesigns;
using RtpStack.Audio.RTPAudio;

namespace RtpStack.Audio.MediaSource
{
    /// <summary>
    /// Builds EchoSource instances that all read from the one EchoBuffer supplied here.
    /// </summary>
    public class EchoSourceSpecification : IMediaSourceSpecification
    {
        private EchoBuffer _echoBuffer;
        private IDispatcher _dispatcher;

        public IMediaSource CreateSource()
        {
            return new EchoSource(_echoBuffer, _dispatcher);
        }

        /// <summary>
        /// Creates EchoSourceSpecification instance
        /// </summary>
        /// <param name="echo_buffer">EchoBuffer to get audio packets from</param>
        /// <param name="dispatcher">Dispatcher to call events from</param>
        public EchoSourceSpecification(EchoBuffer echo_buffer, IDispatcher dispatcher)
        {
            _echoBuffer = echo_buffer;
            _dispatcher = dispatcher;
        }
    }
}
