/*
 * Speaks a text with the system speech synthesizer and sends the result as precoded packets.
 * SetStartCondition synthesizes the whole text into memory as 16-bit mono PCM at the channel's
 * rate, pads it, encodes it and sets IsStarted. Both GetSamples overloads hand out one packet and
 * advance through Skip(1). At the end, Skip either stops the source and raises SpeechSent, or
 * holds on the last packet.
 */
using System;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using System.IO;
using System.Speech.Synthesis;
using System.Speech.AudioFormat;
namespace RtpStack.Audio.MediaSource
{
	public class TextToSpeechSource : AudioSourceBase
	{
		private string _text;
		private string _voiceName;
		private int _rate;
		private int _volume;
		private bool _stopOnTextEnd;
		private byte[] _data;
		private int _pos;

        public event EventHandler SpeechSent;

        public TextToSpeechSource(IDispatcher dispatcher, string text, string voice_name, int rate, int volume, bool stop_on_text_end = true) 
            : base(dispatcher)
		{
			_text = text;
			_voiceName = voice_name;
			_rate = rate;
			_volume = volume;
			_stopOnTextEnd = stop_on_text_end;
			IsStarted = false;	// Deny data getting until parameters specified
		}

        private void _speakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            // Only a failed synthesis stops the source here; normal completion needs no action,
            // because the end of playback is detected in Skip.
            if (e.Error != null)
            {
                RaiseSourceStoppedOnDispatcher(true, e.Error.Message);
                IsStarted = false;
            }
        }

		public override bool IsDataPrecoded { get { return true; } }
		
		public override System.Array GetSamples()
		{
			byte[] samples = new byte[PacketDataLen];
			Array.Copy(_data, _pos, samples, 0, PacketDataLen);
			Skip(1);
			return samples;
		}
		
		public override void GetSamples(out Array data, out int pos)
		{
			data = _data;
			pos = _pos;
			Skip(1);
		}
		
		public override void Skip(int packets_count)
		{
			_pos += PacketDataLen * packets_count;
			// The end is reached once the final whole packet has been sent. Without stopping, the
			// position is parked on it, so that packet repeats from then on.
			if (_pos >= (_data.Length / PacketDataLen) * PacketDataLen)
			{
				if (_stopOnTextEnd)
				{
					Dispatcher.BeginInvoke(() => SpeechSent.Raise(this));
				    RaiseSourceStoppedOnDispatcher(true, "Speech fully sent");
					IsStarted = false;
				}
				else
				{
					// With 1000 coded bytes and PacketDataLen 160, the end is 960 and the position
					// is parked at 800.
					_pos = (_data.Length / PacketDataLen) * PacketDataLen - PacketDataLen;
				}
			}
		}
		
		public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
		{
			base.SetStartCondition(start_conditions);
			byte[] wav;
			using (SpeechSynthesizer synthesizer = new SpeechSynthesizer())
			{
				synthesizer.SelectVoice(_voiceName);
				synthesizer.Rate = _rate;
				synthesizer.Volume = _volume;
				synthesizer.SpeakCompleted += new EventHandler<SpeakCompletedEventArgs>(_speakCompleted);
				using (MemoryStream ms = new MemoryStream())
        		{
					synthesizer.SetOutputToAudioStream(ms,
								new SpeechAudioFormatInfo(AudioStartCondition.SamplingRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                    
					// Speak blocks until the text is fully rendered, so the stream is complete
					// when it is read below.
					synthesizer.Speak(_text);
		            
					wav = new byte[ms.Length];
					ms.Seek(0, System.IO.SeekOrigin.Begin);
					ms.Read(wav, 0, (int)ms.Length);
				}
			}

			if (wav.Length >= 2)
			{
                // The extra PacketDataLen zero samples pad the speech with trailing silence, so
                // the last spoken samples can fall inside a whole packet before the end-of-data
                // check stops playback.
                short[] data = new short[wav.Length / 2 + PacketDataLen];
				System.Buffer.BlockCopy(wav, 0, data, 0, wav.Length);
				_data = Encode(data);
                
				IsStarted = true;	// Allow data getting
			}
			else
			{
				// No audio came out, so IsStarted stays false and no data is ever served.
				RaiseSourceStoppedOnDispatcher(false, "Empty text or unsupported language");
			}
		}

	}
}
