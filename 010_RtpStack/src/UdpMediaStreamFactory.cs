/*
 * Creates audio streams, each joining a receive channel and a transmit channel from two pipeline
 * factories with a UDP socket taken from a pool, and registers each stream with the STUN client
 * manager. The pool starts empty and is refilled during a take whenever it drops below half of
 * PoolSize. New sockets are bound to Nic on ports from a RtpPortNumberAllocationStrategy built
 * from the RTP range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetworkingUtils.Stun;
using RtpStack.Audio;

namespace RtpStack
{
    public class UdpMediaStreamFactory : IMediaStreamFactory
    {
        private List<Socket> _socketPool;
        private StunClientManager _stunMgr;

        private Socket _getSocketFromPool()
        {
            Socket res = null;

            // Loops so that, if the pool was empty but refilling succeeded, the next round takes
            // one of the new sockets.
            while (res == null)
            {
                lock (_socketPool)
                {
                    if (_socketPool.Count > 0)
                    {
                        res = _socketPool[0];
                        _socketPool.RemoveAt(0);
                    }
                    // With PoolSize 5 the refill threshold is 2: taking a socket from a pool of 2
                    // leaves 1, so sockets are added until there are 5 again.
                    if (_socketPool.Count < Math.Max(PoolSize / 2, 1))
                    {
                        Exception ex = null;
                        for (int i = _socketPool.Count; i < Math.Max(PoolSize, 1); ++i)
                        {
                            int tryCount = 0;
                            Socket tmp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            // Mono sets SO_REUSEADDR on every socket; without this a random port
                            // could take over one that is in use.
                            tmp.ExclusiveAddressUse = true;
                            // Each new socket gets up to 25 random ports, and the last bind
                            // exception is kept.
                            while (tryCount < 25)
                            {
                                int port = PortAllocationStrategy.GetPort();
                                try
                                {
                                    tmp.Bind(new IPEndPoint(Nic, port));
                                    break;
                                }
                                catch (Exception e)
                                {
                                    ex = e;
                                    ++tryCount;
                                }
                            }
                            // A socket that could not be bound stops the refill and leaves the
                            // pool partly filled.
                            if (!tmp.IsBound)
                            {
                                break;
                            }
                            _socketPool.Add(tmp);
                        }
                        // The last bind error reaches the caller only when no socket could be
                        // taken or created.
                        if (res == null && _socketPool.Count == 0)
                        {
                            throw ex;
                        }
                    }
                }
            }
            return res;
        }

        public int PoolSize { get; private set; }
        public IPAddress Nic { get; private set; }

        public IMediaStream CreateAudioStream(IMediaPipelineFactory<AudioStreamReceiverType> receiver_spec, IMediaPipelineFactory<AudioStreamTransmitterType> transmitter_spec)
        {
            IMediaStreamChannel receiveChannel = receiver_spec.CreateChannel();
            IMediaStreamChannel transmitChannel = transmitter_spec.CreateChannel();
            // The socket is taken from the pool under its lock, so concurrent calls get different
            // sockets.
            AudioStream stream = new AudioStream(_stunMgr.UaCoreDispatcher, receiveChannel, transmitChannel, _getSocketFromPool());
            if (stream != null)
            {
                _stunMgr.AddClient(stream);
            }
            return stream;
        }

        public IPortAllocationStrategy PortAllocationStrategy { get; private set; }

        public UdpMediaStreamFactory(IPAddress nic, StunClientManager stun_mgr,
            ushort local_port_range_low_bound, ushort local_port_range_high_bound,
            ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound, bool rtp_port_range_use_even_ports = true, 
            int pool_size = 5)
        {
            PortAllocationStrategy = new RtpPortNumberAllocationStrategy( rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);
            Nic = nic;
            PoolSize = pool_size;
            _socketPool = new List<Socket>();
            _stunMgr = stun_mgr;
        }
    }
}
