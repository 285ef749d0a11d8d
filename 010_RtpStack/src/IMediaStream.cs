/*
 * A disposable media stream that exposes typed metadata, its media type, its inbound endpoint and
 * its receive and transmit channels.
 */
using System;
using System.Net;

namespace RtpStack
{
    public interface IMediaStream: IDisposable
    {
        T Metadata<T>() where T : class, IMediaStreamMetadata;


        MediaType MediaType { get; }
        IPEndPoint InboundEndpoint { get;}
        /// <summary>
        /// Signals that InboundEndpoint has been assigned.
        /// </summary>
        event EventHandler InboundEndpointSet;

        // RTP media channel
        IMediaStreamChannel Receiver { get; set;}
        IMediaStreamChannel Transmitter { get; set;}
    }

}
