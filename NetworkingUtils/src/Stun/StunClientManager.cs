/*
 * Keeps a list of STUN clients and one server endpoint, and switches them on and off together.
 * Enable parses or resolves the configured server on the timer's dispatcher and hands the endpoint
 * to each client, and each timer pulse then asks the clients to run STUN again. Disable clears the
 * endpoint, stops the pulse and tells the clients. The enabled flag and the endpoint are shared by
 * the pulse, the DNS answer and AddClient, so a client added late is started from the stored
 * endpoint, and a DNS answer that arrives after Disable is dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

using BuildingBlocksForThreadedDesigns;
using DnsClient;
using DnsClient.Protocol;
using HeartBeat;
using NetworkingUtils.Dns;

namespace NetworkingUtils.Stun
{
    /// <summary>
    /// Drives public-address discovery for every registered client: Enable resolves
    /// StunServerHost ("host" or "host:port", port 3478 by default) and starts each client's
    /// agent; a timer pulse then lets the agents resend and refresh. Work runs on the timer's
    /// dispatcher.
    /// </summary>
    public class StunClientManager
    {
        private const int _defaultStunPort = 3478;
        private static readonly TimeSpan _pulseInterval = TimeSpan.FromSeconds(1);

        private ISynchronizedTimer _timer;
        private DNSManager _dnsManager;
        private List<IStunClient> _clients;
        private RelayTimeoutable _pulse;
        private bool _enabled;
        private IPEndPoint _serverEndpoint;

        /// <summary>
        /// Resolves a STUN server name to its first IPv4 address on a DNS manager thread.
        /// </summary>
        private class StunServerQuery : RelayDnsQuery, IDnsQueryResult
        {
            public string Host { get; private set; }
            public IPAddress Address { get; private set; }

            internal override IDnsQueryResult Execute(ILookupClient client)
            {
                // Only A records are asked for, so a name with only IPv6 addresses gives null, and
                // then no client is started.
                Address = client.Query(Host, QueryType.A).Answers.OfType<ARecord>().Select(r => r.Address).FirstOrDefault();
                return this;
            }

            public StunServerQuery(string host, Action<RelayDnsQuery, IDnsQueryResult> handler)
                : base(handler, null, null)
            {
                Host = host;
            }
        }

        public string StunServerHost { get; set; }

        public IDispatcher UaCoreDispatcher { get { return _timer.Dispatcher; } }

        /// <summary>
        /// Runs the action inline when already on the dispatcher thread; otherwise BeginInvoke
        /// queues it to run later, so Enable and Disable may return before their work is done.
        /// </summary>
        private void _onDispatcher(Action action)
        {
            if (UaCoreDispatcher.IsInvokeRequired)
                UaCoreDispatcher.BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// The copy is taken under the lock so that loops can call into clients without holding it.
        /// A client removed by its Disposed handler during a loop then can't change the collection
        /// being enumerated.
        /// </summary>
        private IStunClient[] _snapshot()
        {
            lock (_clients)
            {
                return _clients.ToArray();
            }
        }

        private void _handlePulse()
        {
            // Pulses that come while the server is still being resolved, or after Disable, do
            // nothing.
            if (!_enabled || _serverEndpoint == null)
                return;

            foreach (var client in _snapshot())
                client.InvokeStun();
        }

        private void _startClients(IPEndPoint server)
        {
            // A DNS answer that arrives after Disable is dropped here, so a disabled manager hands
            // out no endpoint.
            if (!_enabled)
                return;

            _serverEndpoint = server;
            foreach (var client in _snapshot())
                client.HandleStunEnabled(server);
        }

        public void Enable()
        {
            _onDispatcher(() =>
            {
                // A second Enable while running does nothing, so a changed StunServerHost takes
                // effect only after Disable and Enable.
                if (_enabled || string.IsNullOrEmpty(StunServerHost))
                    return;

                _enabled = true;
                _timer.Schedule(_pulseInterval, _pulse);

                string host = StunServerHost.Trim();
                int port = _defaultStunPort;
                // A port is split off only when there is exactly one colon and it is not at the
                // start: "server:3479" gives host "server" and port 3479, while "::1" has several
                // colons, stays whole and keeps port 3478.
                int colon = host.LastIndexOf(':');
                if (colon > 0 && host.IndexOf(':') == colon)
                {
                    int.TryParse(host.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port);
                    host = host.Substring(0, colon);
                }

                IPAddress address;
                // A literal address starts the clients at once; a name goes to the DNS manager,
                // and the clients start only if the answer carries an address.
                if (IPAddress.TryParse(host, out address))
                {
                    _startClients(new IPEndPoint(address, port));
                }
                else
                {
                    _dnsManager.BeginQuery(new StunServerQuery(host, (q, r) =>
                    {
                        var resolved = (r as StunServerQuery) == null ? null : (r as StunServerQuery).Address;
                        if (resolved != null)
                            _startClients(new IPEndPoint(resolved, port));
                    }));
                }
            });
        }

        public void Disable()
        {
            _onDispatcher(() =>
            {
                if (!_enabled)
                    return;

                _enabled = false;
                // Cleared so that AddClient treats STUN as stopped until the next Enable sets the
                // endpoint again.
                _serverEndpoint = null;
                _timer.Unschedule(_pulse, false);
                foreach (var client in _snapshot())
                    client.HandleStunDisabled();
            });
        }

        /// <summary>
        /// A client leaves on its Disposed event; one added while STUN runs starts at once.
        /// </summary>
        public void AddClient(IStunClient client)
        {
            lock (_clients)
            {
                _clients.Add(client);
            }
            client.Disposed += (s, e) =>
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
            };

            // The client is started on the dispatcher with the stored endpoint. If the server is
            // still being resolved, this does nothing, and _startClients reaches the client later
            // because it is already in the list.
            _onDispatcher(() =>
            {
                if (_enabled && _serverEndpoint != null)
                    client.HandleStunEnabled(_serverEndpoint);
            });
        }

        public StunClientManager(ISynchronizedTimer timer, DNSManager dns_manager)
        {
            _timer = timer;
            _dnsManager = dns_manager;
            _clients = new List<IStunClient>();
            _pulse = new RelayTimeoutable(_handlePulse, null, false);
        }
    }
}
