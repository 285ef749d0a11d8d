/*
 * Forwards every received block into a shared EchoBuffer, where it replaces the previous one.
 */
using System;
using NAudio.Wave;
using RtpStack.Audio;


namespace RtpStack.Audio.MediaSinks
{
    public class EchoSink : AudioSinkBase
    {
        private EchoBuffer _echoBuffer;

        public override bool HandleSamples(Array samples)
        {
            // Stores the reference without copying, and returns true whether or not the sink is
            // started.
            _echoBuffer.PushPacket(samples);
            return true;
        }

        /// <summary>
        /// Does not call the base method, so AudioStartCondition and PacketDataLen stay unset in
        /// this sink.
        /// </summary>
        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            // Nothing to do in echo sink...
        }

        public EchoSink(EchoBuffer echo_buffer, BuildingBlocksForThreadedDesigns.IDispatcher dispatcher)
            : base(dispatcher)
        {
            _echoBuffer = echo_buffer;
        }
    }
}
