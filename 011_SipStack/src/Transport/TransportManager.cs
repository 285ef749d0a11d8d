/*
 * Keeps a pool of SIP transports keyed by remote endpoint and spreads them across worker threads,
 * each thread owning one endpoint dictionary inside _transportMap. Every worker loops in
 * _threadProc, polling its transports' sockets with Socket.Select, letting readable transports
 * pull data, and retiring transports whose sockets report errors. GetOrCreateTransport reuses a
 * pooled transport or builds a UDP or TCP one, and _addToPool places each new entry in the
 * least-filled thread dictionary. Packets raised by any transport are re-raised from
 * PacketReceived with the source transport attached, and one ReaderWriterLock guards all the
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;
using Logging;
using SipStack.PacketModels;
using NetworkingUtils;
using NetworkingUtils.Stun;
using System.Linq;

namespace SipStack.Transport
{
    public class TransportManager
    {
        private ReaderWriterLock _lock;
        /// <summary>
        /// Holds one endpoint dictionary per worker thread. The same transport may be stored under
        /// several endpoints, so removal matches by value.
        /// </summary>
        private Dictionary<Thread, Dictionary<IPEndPoint, ISipTransport>> _transportMap;
        private bool _terminate;
        private IDispatcher _uaCoreDispatcher;
        private static Dictionary<SipTransportType, int> _defaultPortMap;
        private StunClientManager _stunMgr;
        private ushort _localPortRangeLowBound;
        private ushort _localPortRangeHighBound;



        private void _threadProc()
        {
            // This is the live dictionary shared with the pool methods, not a copy, which is why
            // every read and write below takes _lock.
            Dictionary<IPEndPoint, ISipTransport> transportSnapshot = _transportMap[Thread.CurrentThread];
            var socketMap = new Dictionary<Socket, ISipTransport>();
            var readList = new List<Socket>();
            var exceptionsList = new List<Socket>();
            while (!_terminate)
            {
                try
                {   
                    // The lists are rebuilt on each pass because Select prunes them to the ready
                    // sockets, and transports may have been added or removed in the meantime.
                    socketMap.Clear();
                    readList.Clear();
                    exceptionsList.Clear();

                    _lock.AcquireReaderLock(Timeout.Infinite);
                    try
                    {
                        foreach (var transport in transportSnapshot.Values)
                        {
                            var socket = transport.GetSocket();
                            socketMap.Add(socket, transport);
                            readList.Add(socket);
                            exceptionsList.Add(socket);
                        }
                    }
                    finally
                    {
                        _lock.ReleaseReaderLock();
                    }

                    // With no transports assigned, the thread sleeps 100 ms and then polls again.
                    if (readList.Count > 0)
                    {
                        // The timeout is in microseconds, so each wait lasts at most 20 ms. After
                        // the call, readList and exceptionsList hold only the sockets that became
                        // readable or reported an error.
                        Socket.Select(readList, null, exceptionsList, 20 * 1000);

                        foreach (var socket in readList)
                        {
                            // Each readable transport reads its own data. A transport that then
                            // reports a stored exception is retired along with the errored
                            // sockets.
                            socketMap[socket].TouchReadBuffer();
                            if (socketMap[socket].GetLastException() != null)
                                exceptionsList.Add(socket);

                        }

                        foreach (var socket in exceptionsList)
                        {
                            var transport = socketMap[socket];
                            transport.Shutdown();
                            // The transport's events are detached before its entries leave the
                            // dictionary, and the writer lock is taken once per retired transport.
                            _unsubscribeFromTransport(transport);

                            _lock.AcquireWriterLock(Timeout.Infinite);
                            try
                            {
                                // ToArray copies the pairs so entries can be removed during
                                // iteration. Every key mapped to this transport is removed, not
                                // just the first.
                                foreach(var kvp in transportSnapshot.ToArray())
                                    if (kvp.Value == transport)
                                        transportSnapshot.Remove(kvp.Key);
                            }
                            finally
                            {
                                _lock.ReleaseWriterLock();
                            }

                        }

                    }
                    else
                        System.Threading.Thread.Sleep(100);

                }
                catch (Exception e)
                {
                    LogServices.Log.EnqueueErrorMessage(e.ToString());
                }
            }
        }

        private void _handlePacketReceived(object sender, RefEventArgs<ISipPacket> e)
        {
            // The sender is the transport that raised the event, so subscribers learn which
            // transport delivered the packet.
            PacketReceived.Raise
            (
                this,
                new SipPacketEventArgs(e.Reference, sender as ISipTransport)
            );
        }

        private void _addToPool(IPEndPoint remote_ep, ISipTransport result)
        {
        
            _lock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                Dictionary<IPEndPoint, ISipTransport> target_hash = null;
            
                // Picks the dictionary with the fewest entries and keeps the first one seen on a
                // tie; for example, counts 3, 1, 1 pick the first dictionary holding 1.
                foreach (var hash in _transportMap.Values)
                {
                    if (target_hash == null || target_hash.Count > hash.Count)
                        target_hash = hash;
                }
                // Dictionary.Add throws if this endpoint is already in the chosen dictionary; the
                // finally block still releases the lock.
                target_hash.Add(remote_ep, result);
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }


        private void _handleTcpSocketAccepted(object sender, RefEventArgs<TcpTransport> e)
        {
            e.Reference.PacketReceived += _handlePacketReceived;
            // Connections accepted by a TCP transport are pooled under the peer's remote endpoint
            // and feed packets into the same handler.
            _addToPool((IPEndPoint)e.Reference.GetSocket().RemoteEndPoint, e.Reference);
        }

        public void GetOrCreateTransport(IPEndPoint remote_ep, SipTransportType transport_type, Action<ISipTransport, object> callback, object state)
        {
            ISipTransport result = null;
            try
            {
                _lock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    foreach (Dictionary<IPEndPoint, ISipTransport> hash in _transportMap.Values)
                    {
                        if (hash.TryGetValue(remote_ep, out result))
                            break;
                    }
                }
                finally
                {
                    _lock.ReleaseReaderLock();
                }

                if (result == null)
                {

                    switch (transport_type)
                    {
                        case (SipTransportType.UDP):
                            {
                                // UDP transports are ready as soon as they are constructed, bound
                                // to a port from the configured local range on the interface that
                                // routes to the destination.
                                var newResult = new UdpTransport(remote_ep.Address, _uaCoreDispatcher, _localPortRangeLowBound, _localPortRangeHighBound);
                                newResult.PacketReceived += _handlePacketReceived;
                                result = newResult;
                                break;
                            }

                        case (SipTransportType.TCP):
                            {
                                // TCP completes asynchronously. Here result stays null, and the
                                // completion delegate pools the transport and calls callback
                                // itself, only when the connection succeeds.
                                new TcpTransport(remote_ep, _uaCoreDispatcher, (sender, isSuccess, info) =>
                                {
                                    if (isSuccess)
                                    {
                                        sender.PacketReceived += _handlePacketReceived;
                                        sender.TcpSocketAccepted += _handleTcpSocketAccepted;

                                        _addToPool(remote_ep, sender);
                                        
                                        callback(sender, state);

                                    }

                                }, _localPortRangeLowBound, _localPortRangeHighBound);
                            }
                            break;
                    }

                    // UdpTransport implements IStunClient, so a new UDP transport is handed to the
                    // STUN manager before being pooled.
                    if (result is IStunClient)
                        _stunMgr.AddClient(result as IStunClient);

                    if (result != null)
                        _addToPool(remote_ep, result);
                }
            }
            catch (Exception e)
            {
                LogServices.Log.EnqueueErrorMessage(e.ToString());
            }

            // Reached for a pooled transport or a new UDP one. A lookup or creation that threw
            // before result was set gets no callback.
            if (result != null)
                callback(result, state);
        }

        public void RemoveTransportIfExists(IPEndPoint remote_ep)
        {
            _lock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                foreach (Dictionary<IPEndPoint, ISipTransport> hash in _transportMap.Values)
                {
                    if (hash.ContainsKey(remote_ep))
                    {
                        // Only the event subscriptions and the first matching entry are removed;
                        // the transport itself is not shut down here.
                        _unsubscribeFromTransport(hash[remote_ep]);
                        hash.Remove(remote_ep);
                        break;
                    }
                }
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }


        private void _unsubscribeFromTransport(ISipTransport transport)
        {
            transport.PacketReceived -= _handlePacketReceived;
            if (transport is TcpTransport)
                (transport as TcpTransport).TcpSocketAccepted -= _handleTcpSocketAccepted;
                
        }




        public void ShutDownThreads(bool join)
        {
            _terminate = true;
            if (join)
            {
                foreach (Thread thread in _transportMap.Keys)
                {
                    thread.Join();
                }
            }
        }
        public event EventHandler<SipPacketEventArgs> PacketReceived;
        
        /// <summary>
        /// Returns default port for transport specified
        /// </summary>
        /// <param name="transport_type"></param>
        /// <returns></returns>
        public static int GetDefaultPort(SipTransportType transport_type)
        {
            // The map is built on first use. A transport type without an entry makes the indexer
            // throw KeyNotFoundException.
            if (_defaultPortMap == null)
            {
                _defaultPortMap = new Dictionary<SipTransportType, int>();
                _defaultPortMap.Add(SipTransportType.TCP, 5060);
                _defaultPortMap.Add(SipTransportType.UDP, 5060);
                _defaultPortMap.Add(SipTransportType.TLS, 5061);
            }
            return _defaultPortMap[transport_type];
        }

        public TransportManager
        (
            StunClientManager stun_mrg,
            IDispatcher ua_core_dispatcher, 
            ushort local_port_range_low_bound,
            ushort local_port_range_high_bound,
            int thread_count = 1
        )
        {
            _stunMgr = stun_mrg;
            _uaCoreDispatcher = ua_core_dispatcher;
            _localPortRangeLowBound = local_port_range_low_bound;
            _localPortRangeHighBound = local_port_range_high_bound;
            _lock = new ReaderWriterLock();
            _transportMap = new Dictionary<Thread, Dictionary<IPEndPoint, ISipTransport>>();

            // Each dictionary is added to _transportMap before its thread starts, because
            // _threadProc looks up its own dictionary by Thread.CurrentThread on entry.
            for (int i = 0; i < thread_count; i++)
            {
                var thread = new System.Threading.Thread(_threadProc);
                thread.Name = string.Format("TransportManagerThread[{0}]", i);
                Dictionary<IPEndPoint, ISipTransport> dict = new Dictionary<IPEndPoint, ISipTransport>();
                _transportMap.Add(thread, dict);
                thread.Start();
            }
        }
    }
}
