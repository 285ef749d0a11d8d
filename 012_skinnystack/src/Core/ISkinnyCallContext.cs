/*
 * Gives a call a way to send packets and to obtain its audio stream.
 */
using RtpStack;
using skinny_stack.PacketModels;

namespace skinny_stack.Core
{
    public interface ISkinnyCallContext
    {
        void SendPacket(ISkinnyPacket packet);

        IMediaStream GetAudioStream();
    }
}
