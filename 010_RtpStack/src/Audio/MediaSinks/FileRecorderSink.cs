/*
 * Records incoming blocks to a WAV file through NAudio's WaveFileWriter, and is started from
 * construction. HandleSamples and Close take the same lock, so no block is written while the file
 * is being closed. An IOException stops the sink and raises SinkStopped as a failure; after that,
 * Close neither closes the file nor raises the event again.
 */
using System;
using System.IO;
using NAudio.Wave;
using Logging;
using RtpStack.Audio;
using BuildingBlocksForThreadedDesigns;


namespace RtpStack.Audio.MediaSinks
{
    public class FileRecorderSink : AudioSinkBase
    {
        private WaveFileWriter _wavFile;

        private bool _skipDtmf;
        private bool _skipSilence;

        private object _crit = new object();

		public string RecordedFileName
		{ 
			get; 
			private set; 
		}

        public override bool HandleSamples(Array samples)
        {
            lock(_crit)
            {
			    if(IsStarted)
			    {
				    try 
				    {
					    // byte[] is written as raw bytes and short[] as samples. Any other type
					    // throws, and since only IOException is caught, that exception reaches the
					    // caller.
					    if(samples is byte[])
					    {
						    _wavFile.Write((byte[])samples, 0, samples.Length);
					    }
					    else if(samples is short[])
					    {
						    _wavFile.WriteSamples((short[])samples, 0, samples.Length);
					    }
					    else
					    {
						    throw new Exception("Unsupported samples format");
					    }
				    }
				    catch(IOException e)
				    {					
					    IsStarted = false;
					    RaiseSinkStoppedOnDispatcher(false, e.Message);
				    }
			    }
            }

			// IsStarted is read after the lock is released.
			return IsStarted;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            // Nothing to do during file record...
        }

        public void Flush()
        {
            _wavFile.Flush();
        }

        public override void Close()
        {
            lock(_crit)
            {
                if( IsStarted )
                {
                    _wavFile.Close();
                }

                base.Close();
            }
        }

        public FileRecorderSink(FileStream output_file, WaveFormat wave_format, IDispatcher dispatcher, 
            bool skip_dtmf, bool skip_silence)
            : base(dispatcher)
        {
            _skipDtmf = skip_dtmf;
            _skipSilence = skip_silence;

            this.RecordedFileName = output_file.Name;
            _wavFile = new WaveFileWriter(output_file, wave_format);
            // The sink records from construction on; no separate start call is needed.
            IsStarted = true;
        }
    }
}
