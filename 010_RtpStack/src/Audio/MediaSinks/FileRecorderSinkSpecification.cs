/*
 * Builds FileRecorderSink instances, each writing to a newly created .wav file named from the
 * prefix, the current time of day and a counter. The counter _fileNum lives in the specification
 * and carries over between CreateSink calls, so later sinks start numbering from the last value
 * used. The specification only holds settings; the FileStream it opens is handed to the sink it
 * returns.
 */
using System;
using System.IO;
using NAudio.Wave;
using Logging;
using NetworkingUtils;
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSinks
{
    public class FileRecorderSinkSpecification : IMediaSinkSpecification
    {
        private string _outputFileNamePrefix;
        private int _fileNum;
        private WaveFormat _waveFormat;
        private IDispatcher _dispatcher;
        private Boolean _skipSilence;
        private Boolean _skipDtmf;

        public IMediaSink CreateSink()
        {
            // Retries until a stream opens; an IOException on open for a name that now exists bumps
            // the counter and tries the next name, so a name taken between the check and the open
            // is skipped. Other IO errors propagate to the caller.
            FileStream fs = null;
            do
            {
                String directory_name = Path.GetDirectoryName(_outputFileNamePrefix);
                // Creates the prefix's directory when it has a non-blank directory part; a bare
                // prefix such as "rec" has none, and the file goes to the current directory.
                if (!String.IsNullOrWhiteSpace(directory_name) && !Directory.Exists(directory_name))
                {
                    Directory.CreateDirectory(directory_name);
                }
                // Recomputed on every retry. Example: prefix "out/call" at 14:03:25.123 gives
                // "out/call_140325123_", so the first try is "out/call_140325123_0.wav".
                String outputFileName = _outputFileNamePrefix + DateTime.Now.ToString("_HHmmssfff_");
                try
                {
                    // Skips counter values whose file already exists, because FileMode.Create
                    // would overwrite it.
                    while (File.Exists(outputFileName + _fileNum.ToString() + ".wav"))
                    {
                        _fileNum++;
                    }
                    fs = new FileStream(outputFileName + _fileNum.ToString() + ".wav", FileMode.Create);
                } catch (IOException)
                {
                    if (!File.Exists(outputFileName + _fileNum.ToString() + ".wav"))
                    {
                        throw;
                    }
                    _fileNum++;
                }
            } while (fs == null);

            return new FileRecorderSink(fs, _waveFormat, _dispatcher, _skipDtmf, _skipSilence);
        }

        /// <summary>
        /// Defaults to NAudio's WaveFormat(8000, 1), which is 8 kHz mono 16-bit PCM.
        /// </summary>
        public FileRecorderSinkSpecification(string output_file_name_prefix, IDispatcher dispatcher, Boolean skip_dtmf = false, Boolean skip_silence = false)
            : this(output_file_name_prefix, new WaveFormat(8000, 1), dispatcher, skip_dtmf, skip_silence)
        {
        }

        public FileRecorderSinkSpecification(string output_file_name_prefix, WaveFormat wave_format, IDispatcher dispatcher, Boolean skip_dtmf, Boolean skip_silence)
        {
            _outputFileNamePrefix = output_file_name_prefix;
            _waveFormat = wave_format;
            _dispatcher = dispatcher;
            _fileNum = 0;
            _skipDtmf = skip_dtmf;
            _skipSilence = skip_silence;
        }
    }
}
