/*
 * Keeps only the dispatcher and returns a new SilenceSenderSource on each CreateSource call, since
 * silence needs no other settings.
 */
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSource
{
    public class SilenceSenderSourceSpecification : IMediaSourceSpecification
    {
        private IDispatcher _dispatcher;

        public IMediaSource CreateSource()
        {
            return new SilenceSenderSource(_dispatcher);
        }
        
        public SilenceSenderSourceSpecification(IDispatcher dispatcher) 
        {
            _dispatcher = dispatcher;
        }
    }
}
