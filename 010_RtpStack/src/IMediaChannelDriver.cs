/*
 * Contract for a driver whose channels are added and removed at runtime and which can be shut
 * down.
 */
using NetworkingUtils.Stun;
using System.Net.Sockets;
using RtpStack.Audio;

namespace RtpStack
{
    public interface IMediaChannelDriver
    {
        void Shutdown(bool join);

        void AddChannel(SingleSocket_DrivenMediaChannelBase channel);
        void RemoveChannel(SingleSocket_DrivenMediaChannelBase channel);
    }

}
