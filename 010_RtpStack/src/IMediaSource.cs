/*
 * Contract for a media producer that hands out sample arrays, optionally with a position, can skip
 * packets, reports stopping through an event, and can be closed.
 */
using System;

namespace RtpStack
{
    public interface IMediaSource
    {
        bool IsStarted { get;}

        bool IsDataPrecoded { get; }

        event EventHandler<SinkSourceStoppedEventArgs> SourceStopped;

        Array GetSamples();

        void GetSamples(out Array data, out int pos);

        void Skip(int packets_count);

        void SetStartCondition(IMediaChannelStartCondition start_conditions);

        void Close();
    }
}
