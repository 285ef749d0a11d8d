/*
 * Keeps a pool of skinny transports and runs one background thread that polls their sockets. On
 * each pass the thread copies the pool under a reader lock, selects readable and failed sockets,
 * lets each readable transport read and parse its data, and then shuts down and removes every
 * transport whose socket failed or that recorded an exception. CreateTransport builds a TCP
 * transport and adds it to the pool only after its connect succeeds, then reports through the
 * caller's callback. The thread starts in the constructor and runs until ShutDownThreads sets the
 * stop flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using NetworkingUtils;
using Logging;

namespace skinny_stack.Transport
{
    public class SkinnyTransportManager 
    {
        /// <summary>
        /// Default TCP port returned by GetDefaultPort, and so by each TCP transport's DefaultPort.
        /// </summary>
        private const int DEFAULT_SKINNY_TCP_PORT = 2000;

        private void _threadProc()
        {
            // Rebuilt on every pass because the pool can change between passes; Select and the
            // reads then run on this snapshot without holding the lock.
            Dictionary<Socket, ISkinnyTransport> sock_2_transp = new Dictionary<Socket,ISkinnyTransport>();
            List<Socket> read = new List<Socket>();
            List<Socket> err = new List<Socket>();

            while (false == _terminate)
            {
                try
                {
                    sock_2_transp.Clear();
                    read.Clear();
                    err.Clear();

                    // A timeout of -1 waits for the lock indefinitely.
                    _lock.AcquireReaderLock(-1);
                    try
                    {
                        foreach(ISkinnyTransport next in _transports)
                        {
                            Socket s = next.GetSocket();
                            sock_2_transp.Add(s, next);
                            read.Add(s);
                            err.Add(s);
                        }
                    }
                    finally
                    {
                        _lock.ReleaseReaderLock();
                    }
                    
                    if (read.Count > 0)
                    {
                        // Select prunes both lists down to ready sockets; its timeout is in
                        // microseconds, so 20000 waits at most 20 ms, which bounds how quickly the
                        // stop flag is noticed.
                        Socket.Select(read, null, err, 20000);
                        
                        foreach(Socket s in read)
                        {        
                            // A readable socket either has data or has been closed;
                            // TouchReadBuffer records a ConnectionReset when nothing is available.
                            sock_2_transp[s].TouchReadBuffer();
                            // Checked after the read, so an error from this read or from an
                            // earlier send removes the transport in the same pass.
                            if (null != sock_2_transp[s].GetLastException())
                            {
                                err.Add(s);
                            }
                        }
                        
                        foreach(Socket s in err)
                        {
                            ISkinnyTransport to_remove = sock_2_transp[s];
                            // Shutdown closes the socket and also fires the transport's ready
                            // callback with false before the transport is removed by reference.
                            to_remove.Shutdown();

                            _lock.AcquireWriterLock(-1);
                            try
                            {
                                _transports.RemoveAll(item => item == to_remove);
                            }
                            finally
                            {
                                _lock.ReleaseWriterLock();
                            }
                        }
                    }
                    else 
                    {
                        // Avoids busy spinning while the pool is empty.
                        Thread.Sleep(100);
                    }
                }
                catch (Exception exc)
                {
                    // Any exception is logged and the loop carries on with the next pass.
                    LogServices.Log.EnqueueErrorMessage(exc.ToString());
                }
            }            
        }

        /// <summary>
        /// The writer lock keeps the add from overlapping the polling thread's snapshot.
        /// </summary>
        private void _addToPool(ISkinnyTransport result)
        {
            _lock.AcquireWriterLock(-1);
            try
            {
                _transports.Add(result);
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        public void CreateTransport(IPEndPoint remote_ep, SkinnyTransportType transport_type, Action<ISkinnyTransport, object> callback, object state)
        {
            try
            {
                switch (transport_type)
                {
                    case SkinnyTransportType.TCP:
                        // The ready callback runs on the dispatcher thread. On success the
                        // transport is pooled before the caller is told; on failure the caller
                        // receives null. A later Shutdown fires the same callback with false, so
                        // the caller is called again with null.
                        new TcpSkinnyTransport(remote_ep, _uaCoreDispatcher, (sender, isSuccess, error_info) =>
                        {
                            if (isSuccess)
                            {
                                _addToPool(sender);
                                callback(sender, state);
                            }
                            else
                                callback(null, state);
                        });
                        // For any other transport type nothing is created and the callback is
                        // never invoked.
                        break;
                }
            }
            catch(Exception exc)
            {
                // Exceptions from building the transport, such as a failed bind, are logged and
                // the callback is not invoked.
                LogServices.Log.EnqueueErrorMessage(exc.ToString());
            }
        }

        /// <summary>
        /// Only removes the transport from the pool; it does not shut it down.
        /// </summary>
        public void RemoveTransportIfExists(ISkinnyTransport transport)
        {
            _lock.AcquireWriterLock(-1);
            try
            {
                _transports.RemoveAll(item => item == transport);
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// The flag is read at the top of the loop, so the thread exits after its current select or
        /// 100 ms sleep, and Join blocks until then. Pooled transports are not shut down here.
        /// </summary>
        public void ShutDownThreads(bool join)
        {
            _terminate = true;
            if (join)
            {
                _thread.Join();
            }
        }

        public static int GetDefaultPort(SkinnyTransportType transport_type)
        {
            // The map is built lazily and maps only TCP, so any other type throws
            // KeyNotFoundException from the indexer.
            if (null == _defaultPortMap)
            {
                _defaultPortMap = new Dictionary<SkinnyTransportType, int>();
                _defaultPortMap.Add(SkinnyTransportType.TCP, DEFAULT_SKINNY_TCP_PORT);
            }
            return _defaultPortMap[transport_type];
        }

        public SkinnyTransportManager(IDispatcher ua_core_dispatcher)
        {
            _uaCoreDispatcher = ua_core_dispatcher;
            _lock = new ReaderWriterLock();       
            _transports = new List<ISkinnyTransport>();

            // The thread starts in the constructor, so polling runs before any transport is added.
            _thread = new Thread(_threadProc);
            _thread.Name = "SkinnyTransportManagerThread";
            _thread.Start();
        }

        ReaderWriterLock _lock ;
        List<ISkinnyTransport> _transports;
        
        Thread _thread;
        bool _terminate;

        IDispatcher _uaCoreDispatcher;

        static Dictionary<SkinnyTransportType, int> _defaultPortMap;
    }
}
