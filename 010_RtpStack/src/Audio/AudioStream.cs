/*
 * Audio version of the single-socket media stream: it passes MediaType.Audio to the base and lists
 * G711a, G711u, G722 and G729 in its metadata, the same four codecs the audio receiver accepts at
 * start. Disposal needs no extra work here.
 */
using BuildingBlocksForThreadedDesigns;
using System.Net.Sockets;

namespace RtpStack.Audio
{
    public class AudioStream
        : SingleSocketMediaStreamBase
    {
        protected override IMediaStreamMetadata OnCreateMetadata()
        {
            return new AudioStreamMetadata()
            {
                Codecs =
                {
                    AudioCodec.G711a,
                    AudioCodec.G711u,
                    AudioCodec.G722,
                    AudioCodec.G729
                }
            };
        }

        protected override void OnDispose() {}

        public AudioStream(
            IDispatcher ua_core_disp,
            IMediaStreamChannel receiver,
            IMediaStreamChannel transmitter,
            Socket      socket
            )
            : base(ua_core_disp, receiver, transmitter, socket, MediaType.Audio)
        {
        }
    }
}
