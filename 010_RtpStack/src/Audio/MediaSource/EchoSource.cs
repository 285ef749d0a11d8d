using System;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns;
using DSP_CLR;
using RtpStack.Audio.RTPAudio;

namespace RtpStack.Audio.MediaSource
{
    /// <summary>
    /// Audio source that gets data from EchoBuffer
    /// </summary>
    public class EchoSource : AudioSourceBase
    {
        /// <summary>
        /// The buffer may be shared with whatever fills it, and this source only takes packets out
        /// of it.
        /// </summary>
        EchoBuffer _echoBuffer;
        private int _sourceDataLen;

        /// <summary>
        /// Gets if source sends pre-encoded data
        /// </summary>
        public override bool IsDataPrecoded { get { return false; } }

        /// <summary>
        /// Gets next audio packet
        /// </summary>
        /// <returns>Next audio packet or null if end of data is reacher</returns>
        public override Array GetSamples()
        {
            // When no packet is waiting, a packet of silence is sent instead, so the stream never
            // runs dry.
            short[] audio_packet = (short[])_echoBuffer.PopPacket();
            if (audio_packet == null)
            {
                audio_packet = new short[_sourceDataLen];
            }
            return audio_packet;
        }

        /// <summary>
        /// Gets next audio packet
        /// </summary>
        /// <param name="data">Next audio packet or array with undefined contents if end of data is reached</param>
        /// <param name="pos">Position in data or undefined value if end of data is reached</param>
        public override void GetSamples(out Array data, out int pos)
        {
            short[] audio_packet = (short[])_echoBuffer.PopPacket();
            if (audio_packet == null)
            {
                audio_packet = new short[_sourceDataLen];
            }
            data = audio_packet;
            pos = 0;
        }

        /// <summary>
        /// Skips audio packets
        /// </summary>
        /// <param name="packets_count"></param>
        public override void Skip(int packets_count)
        {
            for (int i = 0; i < packets_count; i++)
            {
                // Skipped packets are removed from the buffer and discarded.
                _echoBuffer.PopPacket();
            }
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            base.SetStartCondition(start_conditions);

            // The source stays stopped if the frame size works out to zero samples.
            if (PacketDataLen > 0)
            {
                switch (AudioStartCondition.Codec)
                {
                    case AudioCodec.G729 :
                        // Not precoded, so PacketDataLen is already in samples, for G729 too.
                        _sourceDataLen = PacketDataLen;
                        break;
                    default :
                        _sourceDataLen = PacketDataLen;
                        break;
                }

                IsStarted = true;
            }
        }

        /// <summary>
        /// Creates EchoSource instance
        /// </summary>
        /// <param name="echo_buffer">EchoBuffer to get audio packets from</param>
        /// <param name="dispatcher">Dispatcher to call events from</param>
        public EchoSource(EchoBuffer echo_buffer, IDispatcher dispatcher) : base(dispatcher)
        {
            _echoBuffer = echo_buffer;
        }
    }
}
