/*
 * Ties one socket to a receiver channel, a transmitter channel and a STUN agent. The constructor
 * creates the agent on the socket and raises InboundEndpointSet whenever the agent reaches
 * Uninitialized or StunBindingComplete. It then builds metadata through the subclass hook and
 * assigns both channels, which makes this stream their owner. Dispose runs the subclass hook,
 * closes the receiver, stops the transmitter, disposes the socket and then notifies STUN
 * listeners.
 */
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using NetworkingUtils.Stun;
using System;
using System.Net;
using System.Net.Sockets;

namespace RtpStack
{
    public abstract class SingleSocketMediaStreamBase
        : IMediaStream, IDisposable, IStunClient
    {
        private IMediaStreamMetadata   _metadata;
        private EventHandler           _disposedHandler;

        private IMediaStreamChannel    _receiver;
        private IMediaStreamChannel    _transmitter;
        private object                 _lock = new Object();

        protected abstract IMediaStreamMetadata OnCreateMetadata();

        /// <summary>
        /// Raised only at the end of Dispose.
        /// </summary>
        event EventHandler IStunClient.Disposed
        {
            add { _disposedHandler += value; }
            remove { _disposedHandler -= value; }
        }

        /// <summary>
        /// Each STUN pulse is passed straight to the agent.
        /// </summary>
        void IStunClient.InvokeStun()
        {
            StunAgent.HandlePulse();
        }

        void IStunClient.HandleStunEnabled(IPEndPoint stun_endpoint)
        {
            StunAgent.Start(stun_endpoint);
        }

        void IStunClient.HandleStunDisabled()
        {
            StunAgent.Stop();
        }

        protected abstract void OnDispose();

        public StunAgent  StunAgent { get; private set; }

        /// <summary>
        /// Returns null when the metadata is not of type T.
        /// </summary>
        public T Metadata<T>() where T : class, IMediaStreamMetadata
        {
            return _metadata as T;
        }

        public MediaType  MediaType { get; private set; }

        public IPEndPoint InboundEndpoint
        {
            get
            {
                IPEndPoint externalEp = null;

                // Null while STUN binding is in progress; the local socket endpoint is used when
                // STUN is off or the agent gave up (both Uninitialized).
                switch (StunAgent.CurrentState)
                {
                    case StunAgentStateTag.StunBindingComplete:
                        externalEp = StunAgent.ReflexiveIpEndpoint;
                        break;

                    case StunAgentStateTag.Uninitialized:
                        externalEp = Socket.LocalEndPoint as IPEndPoint;
                        break;
                }

                return externalEp;
            }
        }

        public event EventHandler InboundEndpointSet;

        public Socket     Socket { get; private set; }

        /// <summary>
        /// The socket is disposed before Disposed listeners are notified. Closing the receiver
        /// clears its owner, which takes it off the driver.
        /// </summary>
        public void Dispose()
        {
            OnDispose();

            if (Receiver != null)
            {
                Receiver.Close();
            }

            if (Transmitter != null)
            {
                Transmitter.Stop();
            }

            Socket.Dispose();

            _disposedHandler.Raise(this);
        }

        public IMediaStreamChannel Receiver
        {
            get { return _receiver; }
            // When one channel replaces another, the old one loses its owner and the new one takes
            // over its sequence number and SSRC, so outgoing RTP numbering carries on.
            set
            {
                lock (_lock)
                {
                    if (value != _receiver)
                    {
                        if (_receiver != null)
                        {
                            _receiver.Owner = null;
                            value.PacketSeqNo = _receiver.PacketSeqNo;
                            value.SSRC = _receiver.SSRC;
                        }

                        _receiver = value;
                        // Setting Owner lets the channel register itself with the driver.
                        _receiver.Owner = this;
                    }
                }
            }
        }

        public IMediaStreamChannel Transmitter
        {
            get { return _transmitter; }
            set
            {
                lock (_lock)
                {
                    if (value != _transmitter)
                    {
                        if (_transmitter != null)
                        {
                            _transmitter.Owner = null;
                            value.PacketSeqNo = _transmitter.PacketSeqNo;
                            value.SSRC = _transmitter.SSRC;
                        }

                        _transmitter = value;
                        _transmitter.Owner = this;
                    }
                }
            }
        }


        /// <summary>
        /// OnCreateMetadata is called here, before the derived constructor body runs, so it must
        /// not depend on state that body sets.
        /// </summary>
        public SingleSocketMediaStreamBase(
            IDispatcher ua_core_disp,
            IMediaStreamChannel receiver,
            IMediaStreamChannel transmitter,
            Socket      socket,
            MediaType   media_type
            )
        {
            StunAgent = new StunAgent(socket, ua_core_disp);
            // Only Uninitialized and StunBindingComplete announce an endpoint, matching the states
            // in which InboundEndpoint is not null.
            StunAgent.StateChanged += delegate(object s, 
                                               StateChangeEventArgs<StunAgentStateTag> e)
                                      {
                                          if (e.NewState == StunAgentStateTag.Uninitialized
                                              || e.NewState == StunAgentStateTag.StunBindingComplete)
                                          {
                                              InboundEndpointSet.Raise(this);
                                          }
                                      };

            Socket            = socket;
            MediaType       = media_type;

            _metadata       = OnCreateMetadata();

            // Both channels get their owner here, so registration with the driver happens during
            // construction.
            Transmitter       = transmitter;
            Receiver          = receiver;
        }
    }
}
