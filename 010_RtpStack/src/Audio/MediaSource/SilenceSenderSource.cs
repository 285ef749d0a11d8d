/*
 * Sends one packet of encoded silence over and over. SetStartCondition encodes zeroed samples once
 * when PacketDataLen is positive, and every GetSamples returns that same array at offset zero, so
 * Skip has nothing to move.
 */
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSource
{
	public class SilenceSenderSource : AudioSourceBase
	{
		private byte[] _data;

        public SilenceSenderSource(IDispatcher dispatcher)
            : base(dispatcher)
		{
		}
		
		public override bool IsDataPrecoded { get { return true; } }
		
		public override System.Array GetSamples()
		{
			return _data;
		}
		
		public override void GetSamples(out System.Array data, out int pos)
		{
			data = _data;
			pos = 0;
		}
		
		public override void Skip(int packets_count)
		{
		}
		
		public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
		{
			base.SetStartCondition(start_conditions);
			if (PacketDataLen > 0)
			{
				AudioCodec codec = AudioStartCondition.Codec;
				// For G729, one packet is encoded from eight times PacketDataLen samples.
				if (codec == AudioCodec.G729)
				{
				    _data = Encode(new short[PacketDataLen * 8]);
				}
				else
				{
					_data = Encode(new short[PacketDataLen]);
				}
				IsStarted = true;	// Allow data getting
			}
		}
	}
}
