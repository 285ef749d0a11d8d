/*
 * Stores a file name and sampling rate and passes them to a new FileSenderSource on each
 * CreateSource call, so the file is read again for every source.
 */
using System;

namespace RtpStack.Audio.MediaSource
{
    [Obsolete("Under reconstruction. Use FirstPassEncodingFileSenderSourceSpecification instead.", true)]
    public class FileSenderSourceSpecification : IMediaSourceSpecification
    {
        string _inputFileName;
        int _samplingRate;

        public IMediaSource CreateSource()
        {
            return new FileSenderSource(_inputFileName, _samplingRate);
        }

        public FileSenderSourceSpecification(string file_name, int sampling_rate)
        {
            _inputFileName = file_name;
            _samplingRate = sampling_rate;
        }
    }
}
