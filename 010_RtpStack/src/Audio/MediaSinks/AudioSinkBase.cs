/*
 * Common base for audio sinks: it holds the dispatcher, the started flag and the start condition.
 * It derives the samples per packet from the start condition, and raises SinkStopped through the
 * dispatcher when a sink stops.
 */
using System;
using RtpStack.Audio;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;


namespace RtpStack.Audio.MediaSinks
{
    public abstract class AudioSinkBase : IMediaSink
    {
        public event EventHandler<SinkSourceStoppedEventArgs> SinkStopped;

        protected IDispatcher Dispatcher;

        /// <summary>
        /// Признак активности сборщика
        /// </summary>
        public bool IsStarted { get; protected set; }

        protected AudioChannelStartCondition AudioStartCondition;

        protected int PacketDataLen;

        public abstract bool HandleSamples( Array samples );

        protected void RaiseSinkStoppedOnDispatcher(bool normal_stop, string message)
        {
            // The event is raised inside an action queued with Dispatcher.BeginInvoke, not
            // directly within this call.
            Dispatcher.BeginInvoke(new Action(() => SinkStopped.Raise(this, new SinkSourceStoppedEventArgs()
            {
                NormalStop = normal_stop,
                Message = message
            })));
        }

        public virtual void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            AudioStartCondition = start_conditions as AudioChannelStartCondition;
            // Samples per packet, for example 8000 * 20 / 1000 = 160. A start condition of another
            // type makes the as-cast yield null, and this line then throws NullReferenceException.
            PacketDataLen = AudioStartCondition.SamplingRate * AudioStartCondition.FrameSizeMs / 1000;
        }

        public virtual void Close()
        {
            // Guarding on IsStarted keeps a second Close from raising SinkStopped again.
            if( IsStarted )
            {
                IsStarted = false;
                RaiseSinkStoppedOnDispatcher(true, "Sink closed");
            }
        }

        public AudioSinkBase( IDispatcher dispatcher )
        {
            Dispatcher = dispatcher;
            IsStarted = false;
        }
    }
}
