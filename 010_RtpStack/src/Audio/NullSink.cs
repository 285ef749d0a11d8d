/*
 * A sink that accepts nothing: it always reports started, returns false from HandleSamples without
 * using the samples, ignores start conditions and Close, and never raises SinkStopped.
 */
using System;
using RtpStack.Audio.MediaSource;

namespace RtpStack.Audio
{
    public class NullSink :IMediaSink
    {
        public bool IsStarted { get { return true; }}

        public event EventHandler<SinkSourceStoppedEventArgs> SinkStopped;
        public bool HandleSamples(Array samples)
        {
            return false;
        }

        public void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {

        }

        public void Close()
        {

        }
    }
}
