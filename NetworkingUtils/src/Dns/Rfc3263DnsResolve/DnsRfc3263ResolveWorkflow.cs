using BuildingBlocksForThreadedDesigns;

namespace NetworkingUtils.Dns.Rfc3263DnsResolve
{
    /// <summary>
    /// Runs one RFC 3263 query: an IP literal is answered at once on the dispatcher, anything
    /// else goes to the DNS manager's threads. The handler is always called later, never inside
    /// Resolve.
    /// </summary>
    public class DnsRfc3263ResolveWorkflow
    {
        private RelayDnsRfc3263Query _query;
        private DNSManager _dnsManager;

        public void Resolve(int default_port)
        {
            _query.DefaultPort = default_port;

            var literal = _query.TryResolveLiteral();
            if (literal != null)
            {
                _query.RaiseResult(literal, _dnsManager.Dispatcher);
            }
            else
            {
                _dnsManager.BeginQuery(_query);
            }
        }

        public DnsRfc3263ResolveWorkflow(RelayDnsRfc3263Query query, DNSManager dns_manager)
        {
            _query = query;
            _dnsManager = dns_manager;
        }

        /// <summary>
        /// Starts resolving at once; a non-null dispatcher takes the handler's call instead of
        /// the query's or the manager's.
        /// </summary>
        public DnsRfc3263ResolveWorkflow(RelayDnsRfc3263Query query, DNSManager dns_manager, IDispatcher dispatcher, int default_port)
            : this(query, dns_manager)
        {
            if (dispatcher != null)
                _query.Dispatcher = dispatcher;
            Resolve(default_port);
        }
    }
}
