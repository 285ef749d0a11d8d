/*
 * A media stream channel that moves no data. Start records the start condition and sets IsStarted,
 * Stop and Close only clear it, and Dispose just raises Disposed. PacketSeqNo, SSRC and Owner are
 * plain settable values that nothing here reads.
 */
using System;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
namespace RtpStack.Audio
{
    public class NullAudioChannel : IMediaStreamChannel
    {
        public ushort PacketSeqNo { get; set; }
        public uint SSRC { get; set; }
        public IMediaStream Owner { get; set; }

        public void Start(IMediaChannelStartCondition start_condition)
        {
            IsStarted = true;
            StartCondition = start_condition;
        }

        public IMediaChannelStartCondition StartCondition { get; private set; }

        public void Stop()
        {
            IsStarted = false;
        }

        public void Close()
        {
            Stop();
        }

        public bool IsStarted { get; private set; }

        public event EventHandler Disposed;
        public void Dispose()
        {
            Disposed.Raise(this);
        }
    }
}
