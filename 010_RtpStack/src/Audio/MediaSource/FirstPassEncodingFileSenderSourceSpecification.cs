/*
 * Stores a dispatcher, a file name and a looping flag, and builds a new
 * FirstPassEncodingFileSenderSource from them on each CreateSource call. The file is read only
 * when that source gets start conditions, and looping defaults to on.
 */
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSource
{
    public class FirstPassEncodingFileSenderSourceSpecification : IMediaSourceSpecification
    {
        IDispatcher _dispatcher;
        string _inputFileName;
        bool _loopPlayback;

        public IMediaSource CreateSource()
        {
            return new FirstPassEncodingFileSenderSource(_dispatcher, _inputFileName, _loopPlayback);
        }

        public FirstPassEncodingFileSenderSourceSpecification(IDispatcher dispatcher, string file_name, bool loop_playback = true)
        {
            _dispatcher = dispatcher;
            _inputFileName = file_name;
            _loopPlayback = loop_playback;
        }
    }
}
