/*
 * One direction of an RTP stream, holding its sequence number, SSRC and owning stream, and started
 * under a condition, then stopped and closed.
 */
namespace RtpStack
{
    public interface IMediaStreamChannel
    {
        ushort PacketSeqNo { get; set;}
        uint SSRC { get; set;}

        IMediaStream Owner { get; set;}

        void Start(IMediaChannelStartCondition start_condition);
        IMediaChannelStartCondition StartCondition { get;}
        void Stop();
        void Close();

        bool IsStarted { get;}

    }

}
