/*
 * Holds the dispatcher, file name and loop flag, and creates a fresh PrecodedFileSenderSource from
 * them on each CreateSource call. The file is not opened here but when that source's
 * SetStartCondition runs.
 */
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSource
{
    public class PrecodedFileSenderSourceSpecification : IMediaSourceSpecification
    {
        private IDispatcher _dispatcher;
        private string _inputFileName;
        private bool _loopPlayback;

        public IMediaSource CreateSource()
        {
            return new PrecodedFileSenderSource(_dispatcher, _inputFileName, _loopPlayback);
        }
        
        public PrecodedFileSenderSourceSpecification(IDispatcher dispatcher, string file_name, bool loop_playback = true) 
        {
            _dispatcher = dispatcher;
            _inputFileName = file_name;
            _loopPlayback = loop_playback;
        }
    }
}
