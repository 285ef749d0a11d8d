/*
 * Plays a WAV file as precoded packets. SetStartCondition must run first: when PacketDataLen is
 * positive it reads the whole file, encodes it into _data, and only then sets IsStarted. Each
 * GetSamples call yields the packet at _pos and advances one packet. When looping it wraps to the
 * start; otherwise it closes the source at the end. Only whole packets play: with 1000 coded bytes
 * and PacketDataLen 160 the limit is 960, so the last 40 bytes are never sent.
 */
using System;
using NAudio.Wave;
using BuildingBlocksForThreadedDesigns;
using RtpStack.Audio.MediaSinks;
namespace RtpStack.Audio.MediaSource
{
	public class PrecodedFileSenderSource : AudioSourceBase
	{
		private string _fileName;
		private bool _loopPlayback;
		private byte[] _data;
		private int _pos;
		
		public override bool IsDataPrecoded { get { return true; } }
		
		private void _testWaveFormat(WaveFormat wave_format) 
		{
            // The samples are reinterpreted as shorts and encoded as they are, so the rate, sample
            // width, channel count and encoding must already match the channel.
            if (wave_format.SampleRate != AudioStartCondition.SamplingRate || wave_format.BitsPerSample != 16 ||
                wave_format.Channels != 1 || wave_format.Encoding != WaveFormatEncoding.Pcm)
            {
                throw new Exception("Unsupported wav file format");
            }
		}
		
		public override Array GetSamples()
		{
			byte[] samples = new byte[PacketDataLen];
			Array.Copy(_data, _pos, samples, 0, PacketDataLen);
			_pos += PacketDataLen; 
			if (_loopPlayback)
			{
				_pos %= (_data.Length / PacketDataLen) * PacketDataLen;
			}
			else if (_pos >= (_data.Length / PacketDataLen) * PacketDataLen)
			{
				// The packet copied above is still returned after the source is closed.
				Close();
			}
			return samples;
		}
		
		/// <summary>
		/// Returns the shared encoded buffer and the current offset rather than a copy; the caller
		/// reads PacketDataLen bytes from pos.
		/// </summary>
		public override void GetSamples(out Array data, out int pos)
		{
			data = _data;
			pos = _pos;
			_pos += PacketDataLen; 
			if (_loopPlayback)
			{
				_pos %= (_data.Length / PacketDataLen) * PacketDataLen;
			}
			else if (_pos >= (_data.Length / PacketDataLen) * PacketDataLen)
			{
				Close();
			}
		}
		
		public override void Skip(int packets_count)
		{
			_pos += packets_count * PacketDataLen; 
			// This wraps even when looping is off, so skipping past the end restarts playback
			// instead of closing the source.
			_pos %= (_data.Length / PacketDataLen) * PacketDataLen;
		}
		
		public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
		{
			base.SetStartCondition(start_conditions);
			if (PacketDataLen > 0)
			{
				using (WaveFileReader reader = new WaveFileReader(_fileName))
				{
                    try
                    {
                        _testWaveFormat(reader.WaveFormat);
                        byte[] buf = new byte[reader.Length];
                        reader.Read(buf, 0, (int)reader.Length);
                        short[] shortbuf = new short[reader.Length / 2];
                        System.Buffer.BlockCopy(buf, 0, shortbuf, 0, (int)reader.Length);
                        _data = Encode(shortbuf);
                    }
                    catch(Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        reader.Close();
                    }
				}
				_pos = 0;
				IsStarted = true;	// Allow data getting
			}
		}

        public PrecodedFileSenderSource(IDispatcher dispatcher, string file_name, bool loop_playback = true)
            : base(dispatcher)
		{
			_fileName = file_name;
			_loopPlayback = loop_playback;
			IsStarted = false;	// Deny data getting until parameters specified
		}
	}
}
