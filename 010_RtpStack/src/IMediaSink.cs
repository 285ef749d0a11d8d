/*
 * Contract for a media consumer that accepts sample arrays, reports stopping through an event, and
 * can be closed.
 */
using System;

namespace RtpStack
{
    public interface IMediaSink
    {
        bool IsStarted { get;}

        bool HandleSamples(Array samples);

        event EventHandler<SinkSourceStoppedEventArgs> SinkStopped; 

        void SetStartCondition(IMediaChannelStartCondition start_conditions);

        void Close();
    }
}
