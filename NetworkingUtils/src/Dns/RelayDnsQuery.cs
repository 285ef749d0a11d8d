using System;

using BuildingBlocksForThreadedDesigns;
using DnsClient;

namespace NetworkingUtils.Dns
{
    /// <summary>
    /// A query run on a DNSManager worker thread whose result is relayed to a handler on a
    /// dispatcher: the query's own one when given, else the manager's.
    /// </summary>
    public abstract class RelayDnsQuery
    {
        private Action<RelayDnsQuery, IDnsQueryResult> _handler;

        /// <summary>
        /// Caller data carried to the handler untouched.
        /// </summary>
        public object State { get; private set; }

        public IDispatcher Dispatcher { get; set; }

        /// <summary>
        /// Runs on a worker thread; lookups go to DnsClient.
        /// </summary>
        internal abstract IDnsQueryResult Execute(ILookupClient client);

        internal void RaiseResult(IDnsQueryResult result, IDispatcher default_dispatcher)
        {
            var dispatcher = Dispatcher ?? default_dispatcher;
            dispatcher.BeginInvoke(() => _handler(this, result));
        }

        protected RelayDnsQuery(Action<RelayDnsQuery, IDnsQueryResult> handler, object state, IDispatcher dispatcher)
        {
            _handler = handler;
            State = state;
            Dispatcher = dispatcher;
        }
    }
}
