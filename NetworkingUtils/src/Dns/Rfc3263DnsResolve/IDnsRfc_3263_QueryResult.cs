using System.Collections.Generic;
using System.Net;

namespace NetworkingUtils.Dns.Rfc3263DnsResolve
{
    /// <summary>
    /// One place to send a SIP message to, in the order RFC 3263 ranks them.
    /// </summary>
    public class DnsRfc3263Target
    {
        public IPEndPoint Address { get; private set; }

        public DnsRfc3263Target(IPEndPoint address)
        {
            Address = address;
        }
    }

    /// <summary>
    /// Empty when nothing could be resolved.
    /// </summary>
    public interface IDnsRfc_3263_QueryResult : IDnsQueryResult
    {
        IEnumerable<DnsRfc3263Target> Results { get; }
    }

    internal class DnsRfc3263QueryResult : IDnsRfc_3263_QueryResult
    {
        public IEnumerable<DnsRfc3263Target> Results { get; private set; }

        public DnsRfc3263QueryResult(IEnumerable<DnsRfc3263Target> results)
        {
            Results = results;
        }
    }
}
