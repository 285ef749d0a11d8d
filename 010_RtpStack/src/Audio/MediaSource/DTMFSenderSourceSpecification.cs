/*
 * Stores a dispatcher, an out-of-band flag and a magnitude, and builds a new DTMFSenderSource from
 * them on each CreateSource call. By default, tones are sent in band as encoded audio.
 */
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSource
{
    public class DTMFSenderSourceSpecification : IMediaSourceSpecification
    {
        private int _magn;
        private bool _outOfBand;
        private IDispatcher _dispatcher;

        public IMediaSource CreateSource()
        {
            return new DTMFSenderSource(_dispatcher, _outOfBand, _magn);
        }

        public DTMFSenderSourceSpecification(IDispatcher dispatcher, bool out_of_band = false, int magn = 2000)
        {
            _dispatcher = dispatcher;
            _outOfBand = out_of_band;
            _magn = magn;
        }
    }
}
