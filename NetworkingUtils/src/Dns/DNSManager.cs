using System;
using System.Collections.Concurrent;
using System.Threading;

using BuildingBlocksForThreadedDesigns;
using DnsClient;
using Logging;

namespace NetworkingUtils.Dns
{
    /// <summary>
    /// Runs DNS queries on its own worker threads, so lookups never block the caller's dispatcher;
    /// results are handed back on that dispatcher.
    /// </summary>
    public class DNSManager
    {
        private IDispatcher _dispatcher;
        private BlockingCollection<RelayDnsQuery> _queue;
        private Thread[] _threads;
        private ILookupClient _client;
        private object _clientLock = new object();

        public IDispatcher Dispatcher { get { return _dispatcher; } }

        /// <summary>
        /// The resolver is made on first use, so a stack that never looks a name up never reads
        /// the system's resolver settings.
        /// </summary>
        private ILookupClient _getClient()
        {
            lock (_clientLock)
            {
                if (_client == null)
                {
                    _client = new LookupClient();
                }
                return _client;
            }
        }

        private void _threadProc()
        {
            foreach (var query in _queue.GetConsumingEnumerable())
            {
                IDnsQueryResult result = null;
                try
                {
                    result = query.Execute(_getClient());
                }
                catch (Exception ex)
                {
                    LogServices.Log.EnqueueErrorMessage(ex.ToString());
                }
                query.RaiseResult(result, _dispatcher);
            }
        }

        public void BeginQuery(RelayDnsQuery query)
        {
            _queue.Add(query);
        }

        /// <summary>
        /// Queries already queued are still answered before the threads end.
        /// </summary>
        public void ShutDownThreads(bool join)
        {
            _queue.CompleteAdding();
            if (join)
            {
                foreach (var thread in _threads)
                {
                    thread.Join();
                }
            }
        }

        public DNSManager(IDispatcher dispatcher, int threads)
        {
            _dispatcher = dispatcher;
            _queue = new BlockingCollection<RelayDnsQuery>();
            _threads = new Thread[Math.Max(1, threads)];
            for (int i = 0; i < _threads.Length; i++)
            {
                _threads[i] = new Thread(_threadProc);
                _threads[i].IsBackground = true;
                _threads[i].Name = "DNS Manager " + i;
                _threads[i].Start();
            }
        }
    }
}
