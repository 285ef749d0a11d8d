using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using BuildingBlocksForThreadedDesigns;
using DnsClient;
using DnsClient.Protocol;

namespace NetworkingUtils.Dns.Rfc3263DnsResolve
{
    /// <summary>
    /// Locates a SIP server for a target host as RFC 3263 describes: an IP literal or an explicit
    /// port needs no service lookup; otherwise NAPTR (when ResolveDomain is set) then SRV records
    /// give host and port, and a plain address lookup with the default port is the fallback.
    /// </summary>
    public class RelayDnsRfc3263Query : RelayDnsQuery
    {
        private static readonly string[] _srvPrefixes = new[] { "_sip._udp.", "_sip._tcp.", "_sips._tcp." };

        public string Target { get; private set; }

        /// <summary>
        /// Asks for the domain's NAPTR records before the SRV lookup.
        /// </summary>
        public bool ResolveDomain { get; set; }

        public int DefaultPort { get; internal set; }

        /// <summary>
        /// Splits "host", "host:port", "[v6]" or "[v6]:port"; port is 0 when not given.
        /// </summary>
        internal void SplitTarget(out string host, out int port)
        {
            host = Target.Trim();
            port = 0;
            if (host.StartsWith("["))
            {
                int end = host.IndexOf(']');
                if (end > 0)
                {
                    if (end + 2 < host.Length && host[end + 1] == ':')
                        int.TryParse(host.Substring(end + 2), NumberStyles.None, CultureInfo.InvariantCulture, out port);
                    host = host.Substring(1, end - 1);
                }
                return;
            }
            int colon = host.LastIndexOf(':');
            if (colon > 0 && host.IndexOf(':') == colon
                && int.TryParse(host.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                host = host.Substring(0, colon);
            }
        }

        /// <summary>
        /// Null unless the target is an IP address, which resolves without any DNS traffic.
        /// </summary>
        internal IDnsRfc_3263_QueryResult TryResolveLiteral()
        {
            string host;
            int port;
            SplitTarget(out host, out port);
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
                return null;

            return new DnsRfc3263QueryResult(new[] { new DnsRfc3263Target(new IPEndPoint(address, port > 0 ? port : DefaultPort)) });
        }

        private static IEnumerable<IPAddress> _lookupAddresses(ILookupClient client, string host)
        {
            return client.Query(host, QueryType.A).Answers.OfType<ARecord>().Select(r => r.Address);
        }

        private static IEnumerable<SrvRecord> _lookupSrv(ILookupClient client, string name)
        {
            return client.Query(name, QueryType.SRV).Answers.OfType<SrvRecord>()
                         .OrderBy(r => r.Priority).ThenByDescending(r => r.Weight);
        }

        internal override IDnsQueryResult Execute(ILookupClient client)
        {
            var literal = TryResolveLiteral();
            if (literal != null)
                return literal;

            string host;
            int port;
            SplitTarget(out host, out port);

            var results = new List<DnsRfc3263Target>();
            if (port == 0)
            {
                var srv_names = new List<string>();
                if (ResolveDomain)
                {
                    // NAPTR records with the "s" flag name the SRV records to ask for, in order.
                    srv_names.AddRange(client.Query(host, QueryType.NAPTR).Answers.OfType<NAPtrRecord>()
                                             .Where(r => string.Equals(r.Flags, "s", StringComparison.OrdinalIgnoreCase)
                                                         && r.Services.StartsWith("SIP", StringComparison.OrdinalIgnoreCase))
                                             .OrderBy(r => r.Order).ThenBy(r => r.Preference)
                                             .Select(r => r.Replacement.Value.TrimEnd('.')));
                }
                if (srv_names.Count == 0)
                    srv_names.AddRange(_srvPrefixes.Select(prefix => prefix + host));

                foreach (var srv in srv_names.SelectMany(name => _lookupSrv(client, name)))
                {
                    foreach (var address in _lookupAddresses(client, srv.Target.Value.TrimEnd('.')))
                        results.Add(new DnsRfc3263Target(new IPEndPoint(address, srv.Port)));
                }
            }

            if (results.Count == 0)
            {
                foreach (var address in _lookupAddresses(client, host))
                    results.Add(new DnsRfc3263Target(new IPEndPoint(address, port > 0 ? port : DefaultPort)));
            }

            return new DnsRfc3263QueryResult(results);
        }

        public RelayDnsRfc3263Query(string target, Action<RelayDnsQuery, IDnsQueryResult> handler)
            : this(target, handler, null, null)
        {
        }

        public RelayDnsRfc3263Query(string target, Action<RelayDnsQuery, IDnsQueryResult> handler, object state, IDispatcher dispatcher)
            : base(handler, state, dispatcher)
        {
            Target = target;
        }
    }
}
