/*
 * Gathers the shared services that skinny client code draws on: the transport manager, a
 * synchronized timer, the core dispatcher, a media stream factory per local address, default audio
 * receiver and transmitter pipeline specs, and a settable secure flag.
 */
using System.Net;
using BuildingBlocksForThreadedDesigns;
using HeartBeat;
using RtpStack;
using RtpStack.Audio;
using skinny_stack.Transport;

namespace skinny_stack.Core
{
    public interface ISkinnyClientContext
    {
        SkinnyTransportManager TransportManager { get ; }
        ISynchronizedTimer Timer { get ; }
        IDispatcher UaCoreDispatcher { get; }
        IMediaStreamFactory GetMediaFactory(IPAddress nic);
        IMediaPipelineFactory<AudioStreamReceiverType> DefaultAudioReceiverSpec { get; }
        IMediaPipelineFactory<AudioStreamTransmitterType> DefaultAudioTransmitterSpec { get ; }
        bool IsSecure { get; set; }
    }
}
