/*
 * Builds audio streams from a receiver and a transmitter pipeline factory, and exposes its
 * PoolSize and Nic address.
 */
using System.Net;

namespace RtpStack
{
	using RtpStack.Audio;

    public interface IMediaStreamFactory
    {
        IMediaStream CreateAudioStream(IMediaPipelineFactory<AudioStreamReceiverType> receiver_spec,
                                       IMediaPipelineFactory<AudioStreamTransmitterType> transmitter_spec);

        int PoolSize { get;}
        IPAddress Nic { get;}

    }

}
