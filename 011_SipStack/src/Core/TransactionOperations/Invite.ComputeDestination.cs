/*
 * Works out where a client transaction's request goes and obtains a transport for it. Invoke takes
 * the top Route entry if the route set is non-empty, otherwise the remote target. If that URI
 * converts directly to an endpoint, the transport is obtained at once and completion is posted
 * through the dialog's dispatcher. Otherwise an RFC 3263 DNS resolution starts, and its callback
 * tries each result in order until one yields a transport. The _isTerminated flag, set by Cancel
 * and by the terminal timeout, makes a DNS answer that arrives later return without reporting
 * anything.
 */
namespace SipStack.Core.TransactionOperations
{
    #region using

    using System;
    using System.Linq;
    using System.Net;

    using NetworkingUtils.Dns;
    using NetworkingUtils.Dns.Rfc3263DnsResolve;

    using SIPSorcery.SIP;

    using global::SipStack.Transport;

    #endregion

    public class ComputeRequestDestination_TransactionOperation
        : UacTransactionOperation
    {
        /// <summary>
        /// Protocol for the DNS path only: it picks the default port passed to resolution and the
        /// transport type for each candidate. The direct-endpoint path uses
        /// ResolvedDestination.Protocol instead.
        /// </summary>
        SIPProtocolsEnum _protocol;

        /// <summary>
        /// Reset at each Invoke and set by Cancel or OnTerminalTimeout.
        /// </summary>
        bool _isTerminated = false;

        public ComputeRequestDestination_TransactionOperation(UacTransaction ctx)
            : base(ctx)
        {
        }

        void _handleDnsRfc3263Response(RelayDnsQuery sender, IDnsQueryResult result)
        {
            var rfc_3263_query_result = result as IDnsRfc_3263_QueryResult;
            if (rfc_3263_query_result == null)
            {
                // This is a internal error should not happen.
                return;
            }

            // Check DNS query results.
            var dns_results = rfc_3263_query_result.Results;
            // The operation has already ended by cancel or timeout, so the late DNS answer is
            // dropped instead of raising termination a second time.
            if (_isTerminated)
            {
                return;
            }

            // A null or empty answer ends the operation as failed and names the host that was
            // queried.
            if (dns_results == null || dns_results.Count() <= 0)
            {
                RaiseInvocationTerminated(true, string.Format("Failed to resolve '{0}'", Destination));
                return;
            }

            var tx = Context<UacTransaction>();
            bool has_success = false;
            // Holds only thrown errors. A candidate that returns without a transport leaves it
            // unchanged.
            string last_error = null;

            // Loop over DNS results and try to obtain transport for first available DNS result.
            foreach (var res_item in dns_results)
            {
                IPEndPoint target = res_item.Address;
                try
                {
                    tx.ObtainTransport(target, (SipTransportType)_protocol);

                    // ObtainTransport can return without setting Transport. A null transport
                    // counts as failure and the loop moves on to the next result.
                    has_success = (tx.Transport != null);
                    if (has_success)
                    {
                        // Only the first candidate that yields a transport becomes the
                        // destination; the remaining results are not tried.
                        tx.DestinationEndpoint = target;

                        break;
                    }
                }
                catch (Exception xcpt)
                {
                    // A throwing candidate is skipped and the remaining results are still tried;
                    // its error is reported only if no result yields a transport.
                    last_error = xcpt.ToString();
                }
            }

            if (has_success)
            {
                RaiseInvocationTerminated();
                return;
            }

            // A thrown error takes precedence over the generic message. If the first result throws
            // and the second gives no transport, the first result's exception text is reported.
            RaiseInvocationTerminated(true, 
                                        last_error ?? string.Format("Could not obtain transport for '{0}', destination '{1}'. Check log for clues.", _protocol, Destination));
        }

        #region Operations

        protected override void OnTerminalTimeout()
        {
            // Set before the base call so that a DNS callback arriving after the timeout is
            // ignored.
            _isTerminated = true;

            // Notify Timeout event handlers, which will lead to workflow terminating the transaction for us.
            base.OnTerminalTimeout();
        }

        public override string Name
        {
            get
            {
                // Shows the remote target even when a Route entry decides the actual destination.
                return string.Format("Compute Request Destination for remote target '{0}'",
                                     Context<Transaction>().Context<ITransactionContext>().RemoteTarget);
            }
        }

        // Compute Request Destination is a special workflow event that is only executed once before the transaction begins.
        // Simplified semantics around DNS SRV/Host resolution, but also because we do not want naughty things to happen if we
        // have multiple redirect contacts etc.
        public override void Invoke()
        {
            // Clears state from any earlier invocation so a stale endpoint or flag cannot leak
            // into this run.
            _isTerminated = false;
            ResolvedDestination = null;
            bool resolve_domain = false;

            var tx = Context<UacTransaction>();
            var tx_ctx = tx.Context<ITransactionContext>();

            if (tx_ctx.RouteSet.Length > 0)
            {
                // When present, the top Route entry takes precedence over the remote target as the
                // next hop.
                var route = tx_ctx.RouteSet.TopRoute;

                var ep = route.ToSIPEndPoint();
                if (ep != null)
                {
                    Destination = ep.ToString();
                    ResolvedDestination = ep;
                }
                else
                {
                    // Route hosts go to DNS with resolve_domain left false. Only the remote-target
                    // path sets it true.
                    Destination = route.Host;
                    _protocol = route.URI.Protocol;
                }
            }
            else
            {
                var ep = tx_ctx.RemoteTarget.ToSIPEndPoint();
                if (ep != null)
                {
                    Destination = ep.ToString();
                    ResolvedDestination = ep;
                }
                else
                {
                    resolve_domain = true;
                    Destination = tx_ctx.RemoteTarget.Host;
                    _protocol = tx_ctx.RemoteTarget.Protocol;
                }
            }

            if (ResolvedDestination != null)
            {
                // The transaction's destination is built from the endpoint's address and port
                // before the transport is requested for it.
                tx.DestinationEndpoint = new IPEndPoint(ResolvedDestination.Address, ResolvedDestination.Port);
                try
                {
                    tx.ObtainTransport(tx.DestinationEndpoint, (SipTransportType)ResolvedDestination.Protocol);
                    // Completion is posted through the dialog's dispatcher instead of being raised
                    // directly inside Invoke.
                    tx_ctx.DialogContext.UaCoreDispatcher.BeginInvoke(() =>
                        {
                            RaiseInvocationTerminated();
                        });
                }
                catch (Exception xcpt)
                {
                    // The exception is copied into a local so the posted lambda reports it as an
                    // error.
                    var e = xcpt;
                    tx_ctx.DialogContext.UaCoreDispatcher.BeginInvoke(new System.Action(() =>
                        {
                            RaiseInvocationTerminated(true, e.ToString());
                        }));
                }
                return;
            }

            // Reached only when neither the route nor the remote target converted to an endpoint.
            string target = Destination;
            var dns_query = new RelayDnsRfc3263Query(target,
                                                     (s, r) => { _handleDnsRfc3263Response(s, r); })
                                {
                                    ResolveDomain = resolve_domain
                                };

            // The protocol's default port is given to the resolution, and the answer arrives in
            // _handleDnsRfc3263Response.
            new DnsRfc3263ResolveWorkflow(dns_query, tx_ctx.DialogContext.DnsManager)
                .Resolve(TransportManager.GetDefaultPort((SipTransportType)_protocol));
        }

        public SIPEndPoint ResolvedDestination { get; protected set; }
        public string Destination { get; protected set; }

        public override void Cancel()
        {
            // Only sets the flag. The DNS query already started keeps running, and its answer is
            // discarded on arrival.
            _isTerminated = true;
        }

        public override TimeSpan Timeout
        {
            // When this elapses, OnTerminalTimeout marks the operation terminated.
            get { return TimeSpan.FromSeconds(10); }
        }

        #endregion

    }

}
