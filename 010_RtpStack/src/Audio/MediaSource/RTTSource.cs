/*
 * Sends DTMF tones as precoded packets, one tone per buffer, and moves to the next symbol whenever
 * the paired sink reports a latency update. SetStartCondition sizes a buffer of whole packets and
 * subscribes to the sink. The next GetSamples call then encodes a tone into that buffer and tells
 * the sink which symbol to expect and when. Packets are then read from the buffer cyclically.
 */
using System;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using RtpStack.Audio.MediaSinks;
namespace RtpStack.Audio.MediaSource
{
	public class RTTSource : AudioSourceBase	  
	{
		private int _magn;
		
		private SinkSourceJoin<RTTSink, RTTSource> _sinkSourceJoin;
		
		//Переменные для DTMF	
		private DTMFSignal _dtmfSignal;
		int _symbolNum;
		byte[] _data;
		private bool _changeSymbol;
		int _pos;
		int _sourceDataLenFor1sec;
		
		/// <summary>
		/// _symbolNum steps through this table in order, and each entry picks the index into
		/// DTMFSignal.DTMFSymbols.
		/// </summary>
		int[] _interleaving = {0, 6, 13, 4, 2, 9, 7, 14, 5, 12, 10, 3, 8, 15, 1, 11};

		private void _prepareNextDTMFPackage()
		{
			_dtmfSignal.GenerateSymbol(DTMFSignal.DTMFSymbols[_interleaving[_symbolNum]], _sourceDataLenFor1sec, false);
			Encode(_dtmfSignal.DTMFData, 0, _data, 0, _dtmfSignal.DTMFData.Length);
			// The sink is told the symbol just encoded before _symbolNum advances, so it matches
			// what the following packets carry.
			if (_sinkSourceJoin.Sink != null)
			{
				_sinkSourceJoin.Sink.WaitForSymbol(DTMFSignal.DTMFSymbols[_interleaving[_symbolNum]],
					DateTime.Now);
			}
			_symbolNum = (_symbolNum + 1) % DTMFSignal.DTMFSymbols.Length;
			_changeSymbol = false;
			// The new tone goes out from this packet on, so the stamp above is its send time.
			_pos = 0;
		}
		
		private void _latencyUpdated(object sender, ValueEventArgs<TimeSpan> e)
		{
			// The switch is deferred: the buffer is rewritten at the start of the next GetSamples
			// call.
			_changeSymbol = true;
		}
		
		public override bool IsDataPrecoded { get { return true; } }
		
		public override Array GetSamples()
		{
			if (_changeSymbol)
			{
				_prepareNextDTMFPackage();
			}
			byte[] samples = new byte[PacketDataLen];
			Array.Copy(_data, _pos, samples, 0, PacketDataLen);
			_pos = (_pos + PacketDataLen) % _data.Length;
			return samples;
		}
		
		public override void GetSamples(out Array data, out int pos)
		{
			if (_changeSymbol)
			{
				_prepareNextDTMFPackage();
			}
			// The same _data array is rewritten in place at each symbol change, so a caller still
			// holding it sees the new tone.
			data = _data;
			pos = _pos;
			_pos = (_pos + PacketDataLen) % _data.Length;
		}
		
		public override void Skip(int packets_count)
		{
		}
		
		public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
		{
			base.SetStartCondition(start_conditions);
			int data_len;
			_dtmfSignal = new DTMFSignal(AudioStartCondition.SamplingRate, 2000 );
			// Rounds down to whole packets so that _pos wraps on a packet boundary: a rate of 8000
			// with PacketDataLen 240 gives 33 * 240 = 7920 bytes.
			data_len = (AudioStartCondition.SamplingRate / PacketDataLen) * PacketDataLen;
			_data = new byte[data_len];
			AudioCodec codec = AudioStartCondition.Codec;
			if (codec == AudioCodec.G729)
			{
				// For G729 the tone fills the whole buffer at eight samples per coded byte.
				_sourceDataLenFor1sec = data_len * 8;
			}
			else
			{
				_sourceDataLenFor1sec = data_len;
			}
			// With no sink at this point no handler is attached, so after the first tone the
			// symbol never changes.
			if (_sinkSourceJoin.Sink != null)
			{
				_sinkSourceJoin.Sink.LatencyUpdated += new EventHandler<ValueEventArgs<TimeSpan>>(_latencyUpdated);
			}
			IsStarted = true;	// Allow data getting
		}

        public RTTSource(IDispatcher dispatcher, SinkSourceJoin<RTTSink, RTTSource> sink_source_join, int magn = 2000)
			: base(dispatcher)
		{
			_sinkSourceJoin = sink_source_join;
			_magn = magn;
			_symbolNum = 0;
			_changeSymbol = true;
			_pos = 0;
		}
	}
}
