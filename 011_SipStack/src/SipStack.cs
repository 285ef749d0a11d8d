/*
 * Routes SIP traffic for a user agent between the network, its dialogs and its transactions. The
 * constructor wires a dispatcher, a time source and timer, DNS and STUN managers and a transport
 * manager whose PacketReceived event feeds _handlePacketReceived. Responses are matched to
 * transactions by top Via branch, or to dialogs by Call-ID when there is no branch. Requests are
 * matched to transactions, then to dialogs by Call-ID and local tag, and otherwise answered
 * statelessly. Dialogs are kept by Call-ID until they raise Terminated; transactions are kept by
 * branch until a timed sweep removes those flagged for collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net;
using SIPSorcery.SIP;

using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;

using NetworkingUtils.Stun;
using NetworkingUtils.Dns;
using SipStack.Transport;
using SipStack.Core;
using SipStack.Core.Dialogs;
// Remove ambiguity with this alias reference
using TimeSource = HeartBeat.TimeSource;

namespace SipStack {
	/// <summary>
	/// Holds a line's id and credentials; Id simply exposes LineId to satisfy the domain interface.
	/// </summary>
	public class SipLineConfiguration : DomainModel.ITelephonyLineConfiguration {
		#region ITelephonyLineConfiguration Members
		public string Id { get{ return LineId; }}
		#endregion

		public string LineId { get; private set; }
		public string AuthUsername { get; private set; }
		public string Password { get; private set; }

		/// <summary>
		/// Stores the values exactly as given, with no null or format checks.
		/// </summary>
		public SipLineConfiguration(string line_id, string auth_username, string password){
			this.LineId = line_id;
			this.AuthUsername = auth_username;
			this.Password = password;
		}
	}

	public class SipStack : IDialogContext, ITransactionContainer {
		private TransportManager _transportManager;
		/// <summary>
		/// These bounds go both to the TransportManager and to every media stream factory created
		/// in GetMediaFactory.
		/// </summary>
		private ushort _localPortRangeLowBound;
		private ushort _localPortRangeHighBound;

		/// <summary>
		/// Defaults to ports 1024 through 65534 with even ports only; SetRtpPortRange overrides
		/// these, but factories already cached in _mediaFactoryMap keep the values they were built
		/// with.
		/// </summary>
		private ushort _rtpPortRangeLowBound = 1024;
		private ushort _rtpPortRangeHighBound = 65534;
		private bool _rtpPortRangeUseEvenPorts = true;

		/// <summary>
		/// Keyed by Call-ID; Dictionary.Add throws if a second dialog with the same Call-ID is
		/// added.
		/// </summary>
		Dictionary<string, PseudoDialog> _dialogs;
		/// <summary>
		/// Keyed by the top Via branch of each transaction.
		/// </summary>
		Dictionary<string, Transaction> _transactions;
		/// <summary>
		/// The OutboundProxy setter leaves this with zero or one route, and dialogs read it through
		/// IDialogContext.RouteSet.
		/// </summary>
		SIPRouteSet _preExistingRouteSet;

		public HeartBeat.ISynchronizedTimer Timer { get; private set; }
		public IDispatcher UaCoreDispatcher { get; private set; }

		/// <summary>
		/// Unsubscribes before removing so the stack keeps no reference to the finished dialog,
		/// then drops it by its Call-ID.
		/// </summary>
		void _handlePseudoDialogTermination(object sender, EventArgs e) {
			PseudoDialog dialog = sender as PseudoDialog;
			dialog.Terminated -= this._handlePseudoDialogTermination;
			this._dialogs.Remove(dialog.CallId);
		}

		#region IDialogContext Members
		/// <summary>
		/// Builds one UDP media stream factory per local address on first use and caches it, so two
		/// calls on the same address share a factory.
		/// </summary>
		RtpStack.IMediaStreamFactory IDialogContext.GetMediaFactory(IPAddress nic) {
			RtpStack.IMediaStreamFactory result = null;

			if(_mediaFactoryMap.ContainsKey(nic)) result = _mediaFactoryMap[nic];
			else{
				result = new RtpStack.UdpMediaStreamFactory(nic, this.StunManager, this._localPortRangeLowBound, this._localPortRangeHighBound, this._rtpPortRangeLowBound, this._rtpPortRangeHighBound, this._rtpPortRangeUseEvenPorts);
				_mediaFactoryMap.Add(nic, result);
			}

			return result;
		}

		TransportManager IDialogContext.TransportManager {
			get{ return this._transportManager; }
		}

		ITransactionContainer IDialogContext.TransactionContainer {
			get { return this; }
		}

		#region ITransactionContainer Members
		/// <summary>
		/// Dictionary.Add throws ArgumentException if a transaction with the same branch is already
		/// registered.
		/// </summary>
		void ITransactionContainer.AddTransaction(Transaction t) {
			this._transactions.Add(t.Branch, t);
		}

		void ITransactionContainer.RemoveTransaction(Transaction t) {
			this._transactions.Remove(t.Branch);
		}

		SIPRouteSet IDialogContext.RouteSet {
			get { return _preExistingRouteSet; }
		}

		#endregion

		StatelessUas IDialogContext.StatelessUas {
			get { return this._statelessUas; }
		}
		#endregion

		/// <summary>
		/// Sets the range used by media factories created afterwards; the bounds are not checked
		/// against each other.
		/// </summary>
		public void SetRtpPortRange(ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound, bool use_even_ports = true) {
			this._rtpPortRangeLowBound = rtp_port_range_low_bound;
			this._rtpPortRangeHighBound = rtp_port_range_high_bound;
			this._rtpPortRangeUseEvenPorts = use_even_ports;
		}

		/// <summary>
		/// The getter returns the host of the first route, or an empty string when no proxy is set.
		/// </summary>
		public string OutboundProxy {
			get {
				string result = string.Empty;
				if(this._preExistingRouteSet.Length > 0) {
					result = this._preExistingRouteSet.GetAt(0).Host;
				}
				return result;
			}
			set {
				// Clears all existing routes first, so assigning null or empty removes the proxy.
				while(this._preExistingRouteSet.Length > 0) {
					this._preExistingRouteSet.RemoveBottomRoute();
				}
				if(!String.IsNullOrEmpty(value)) {
					if(!value.StartsWith(SIPSchemesEnum.sip.ToString() + ":"))value = SIPSchemesEnum.sip.ToString() + ":" + value;
					SIPRoute route = new SIPRoute(value);
					route.IsStrictRouter = false;
					this._preExistingRouteSet.AddBottomRoute(route);
				}
			}
		}

		/// <summary>
		/// Builds the address of record from user and host, hooks termination cleanup and registers
		/// the dialog by Call-ID before returning it.
		/// </summary>
		public Registration_PseudoDialog CreateRegistration(string auth_user_name, string password, string aor_user, string host) {
			SIPURI aor = new SIPURI(aor_user, host, null);
			Registration_PseudoDialog registration = new Registration_PseudoDialog(auth_user_name, password, aor, this);
			registration.Terminated += this._handlePseudoDialogTermination;
			this._dialogs.Add(registration.CallId, registration);
			return registration;
		}

		/// <summary>
		/// Local and remote identities share the same host; the dialog is tracked by Call-ID and
		/// removed again when it terminates.
		/// </summary>
		public InviteSession_Dialog CreateInviteSession(string auth_user_name, string password, string local_identity, string remote_identity, string display_name, string host) {
			SIPURI laor = new SIPURI(local_identity, host, null);
			SIPURI raor = new SIPURI(remote_identity, host, null);
			InviteSession_Dialog iv = new Core.Dialogs.InviteSession_Dialog(auth_user_name, password, laor, raor, this);
			iv.LocalDisplayName = display_name;
			iv.Terminated += _handlePseudoDialogTermination;
			this._dialogs.Add(iv.CallId, iv);
			return iv;
		}

		public AllowedMethodsCollection AllowedSipMethods { get; private set; }

		public string UserAgent { get; set; }
		private Dictionary<IPAddress, RtpStack.IMediaStreamFactory> _mediaFactoryMap;
		public bool IsSecure { get; set; }

		/// <summary>
		/// Order matters: the dispatcher exists before the objects that take it, the time source is
		/// started before the timer uses it, DNS precedes STUN, and STUN precedes the transport
		/// manager.
		/// </summary>
		public SipStack(ushort local_port_range_low_bound, ushort local_port_range_high_bound, int transport_thread_count = 1) {
			this._localPortRangeLowBound = local_port_range_low_bound;
			this._localPortRangeHighBound = local_port_range_high_bound;

			Version v = this.GetType().Assembly.GetName().Version;
			this.UserAgent = String.Format("Example Softphone v{0}.{1}.{2}", v.Major, v.Minor, v.Revision);

			// Audio defaults are null pipeline factories until a caller assigns real ones.
			this.DefaultAudioReceiverSpec = new RtpStack.Audio.NullAudioReceiverPipelineFactory();
			this.DefaultAudioTransmitterSpec = new RtpStack.Audio.NullAudioTransmitterSpecification();

			this._mediaFactoryMap = new Dictionary<IPAddress, RtpStack.IMediaStreamFactory>();

			this._preExistingRouteSet = new SIPRouteSet();
			this._dialogs = new Dictionary<string, PseudoDialog>();
			this._transactions = new Dictionary<string, Transaction>();

			this.UaCoreDispatcher = new OwnThreadDispatcher("UA Core Dispatcher");

			this.AllowedSipMethods = new AllowedMethodsCollection(this.UaCoreDispatcher,
				SIPMethodsEnum.ACK.ToString(),
				SIPMethodsEnum.BYE.ToString(),
				SIPMethodsEnum.CANCEL.ToString(),
				SIPMethodsEnum.INVITE.ToString(),
				SIPMethodsEnum.REGISTER.ToString(),
				SIPMethodsEnum.OPTIONS.ToString());

			this._timeSrc = new TimeSource(Logging.LogServices.Log, "UA-Core Time-Src");
			this._timeSrc.Resolution = TimeSpan.FromMilliseconds(500);
			this._timeSrc.Start();
			this.Timer = new HeartBeat.SynchronizedTimer(Logging.LogServices.Log, this._timeSrc, this.UaCoreDispatcher);
			this.DnsManager = new DNSManager(this.UaCoreDispatcher, 1);
			this.StunManager = new StunClientManager(this.Timer, this.DnsManager);

			this._transportManager = new TransportManager(this.StunManager, this.UaCoreDispatcher, local_port_range_low_bound, local_port_range_high_bound, transport_thread_count);
			this._transportManager.PacketReceived += this._handlePacketReceived;
			this.IsSecure = false;

			this._garbageCollector = new HeartBeat.RelayTimeoutable(this._releaseTerminatedTransactions, null, false);

			this._statelessUas = new StatelessUas(this);

			// Scheduling is done on the UA core dispatcher thread; when the constructor runs on
			// another thread the call is queued there instead.
			if(UaCoreDispatcher.IsInvokeRequired) {
				UaCoreDispatcher.BeginInvoke(() => {
					Timer.Schedule(TimeSpan.FromSeconds(5), _garbageCollector);
				});
			} else Timer.Schedule(TimeSpan.FromSeconds(5), _garbageCollector);
		}

		HeartBeat.RelayTimeoutable _garbageCollector;
		/// <summary>
		/// Collects keys into an array first, because removing from a Dictionary while enumerating
		/// it throws InvalidOperationException.
		/// </summary>
		private void _releaseTerminatedTransactions() {
			string[] keys = this._transactions.Where(kvp => kvp.Value.ShouldBeCollected).Select(kvp => kvp.Key).ToArray();
			foreach(string key in keys) {
				this._transactions.Remove(key);
			}
		}

		/// <summary>
		/// Private backing event raised for each new inbound INVITE; the public InboundSession only
		/// forwards subscriptions to it.
		/// </summary>
		event EventHandler<RefEventArgs<InviteSession_Dialog>> InboundSessionHandlers;
		public event EventHandler<RefEventArgs<InviteSession_Dialog>> InboundSession {
			add { this.InboundSessionHandlers += value;	}
			remove { this.InboundSessionHandlers -= value;	}
		}

		private StatelessUas _statelessUas;

		/// <summary>
		/// Stops transport threads first so no further packets arrive, then the time source, DNS
		/// threads and, when it owns a thread, the dispatcher.
		/// </summary>
		public void ShutDown() {
			this._transportManager.ShutDownThreads(true);
			// Start only requests the time source's thread; Stop throws until that thread has started.
			while(this._timeSrc.State == ThreadedElementState.Pending) System.Threading.Thread.Sleep(10);
			this._timeSrc.Stop();
			this.DnsManager.ShutDownThreads(true);
			if(this.UaCoreDispatcher is OwnThreadDispatcher) {
				(this.UaCoreDispatcher as OwnThreadDispatcher).Shutdown();
			}
		}

		public int TransactionCount { get { return this._transactions.Count; }}
		public int PseudoDialogCount { get { return this._dialogs.Count; }}
		public StunClientManager StunManager { get; private set; }
		public DNSManager DnsManager { get; private set; }

		#region Production of Resolved Media Pipeline Factories (topic?)
		public RtpStack.IMediaPipelineFactory<RtpStack.Audio.AudioStreamTransmitterType> DefaultAudioTransmitterSpec { get; set; }
		public RtpStack.IMediaPipelineFactory<RtpStack.Audio.AudioStreamReceiverType> DefaultAudioReceiverSpec { get; set; }
		#endregion

		private HeartBeat.ITimeSource _timeSrc;

		#region Receive Path
		/// <summary>
		/// Fills in an empty rport parameter in the top Via with the port the response arrived on,
		/// so ";rport" received on port 5060 becomes ";rport=5060"; a value already present is left
		/// alone.
		/// </summary>
		private void _processResponseAsPer_Rfc_3581(SIPResponse response, int recv_port) {
			SIPViaHeader top_via = response.Header.Vias.TopViaHeader;
			if(top_via.ViaParameters.Has("rport")) {
				string rport = top_via.ViaParameters.Get("rport");
				if(String.IsNullOrEmpty(rport)) {
					top_via.ViaParameters.Set("rport", recv_port.ToString());
				}
			}
		}

		/// <summary>
		/// Dispatches each incoming packet; responses and requests take separate paths, and a
		/// packet with no match is dropped or answered statelessly.
		/// </summary>
		private void _handlePacketReceived(object sender, SipPacketEventArgs e) {
			if(e.Packet.PacketType == PacketModels.SipPacketType.Response) {
				var response = e.Packet.PacketModel as SIPResponse;
				this._processResponseAsPer_Rfc_3581(response, e.Packet.ReceivedFrom.Port);

				// A response whose branch matches no transaction, or a CANCEL response with no
				// cancel transaction, falls through and is dropped.
				string branch = e.Packet.GetTopViasBranch();
				if(!String.IsNullOrEmpty(branch)) {
					if(this._transactions.ContainsKey(branch)) {
						// Test for cancellation response
						if(response.Header.CSeqMethod == SIPMethodsEnum.CANCEL) {
							// A CANCEL shares its branch with the INVITE it cancels, so its
							// response goes to that INVITE client transaction's cancel
							// transaction.
							var uac = this._transactions[branch] as Core.Transactions.Invite_UacTransaction;
							if((uac != null) && (uac.CancelTransaction != null)) {
								uac.CancelTransaction.ProcessPacket(e.Packet, e.Transport);
								return;
							}
						} else {
							this._transactions[branch].ProcessPacket(e.Packet, e.Transport);
							return;
						}
					}
				} else {
					// Without a branch, the response is routed to the dialog with the same
					// Call-ID, if any.
					string call_id = e.Packet.GetDialogId().CallId;
					if(this._dialogs.ContainsKey(call_id)) {
						this._dialogs[call_id].ProcessPacket(e.Packet, e.Transport);
						return;
					}
				}
			} else {
				var request = (e.Packet.PacketModel as SIPRequest);
				SIPViaHeader top_via = request.Header.Vias.TopViaHeader;
				// If the Via host is a name rather than an IP literal, TryParse sets this to null,
				// so the received parameter is always added.
				IPAddress top_via_host = IPAddress.Any;
				IPAddress.TryParse(top_via.Host, out top_via_host);

				if(!e.Packet.ReceivedFrom.Address.Equals(top_via_host)) {
					top_via.ViaParameters.Set("received", e.Packet.ReceivedFrom.Address.ToString());
				}

				// Methods outside AllowedSipMethods get 405 Method Not Allowed.
				if(this.AllowedSipMethods.Contains(request.Method.ToString())) {
					string branch = request.Header.Vias.TopViaHeader.Branch;
					if(this._transactions.ContainsKey(branch)) {
						var t = this._transactions[branch];
						Core.UasTransaction uas = t as Core.UasTransaction;
						// A same-method request on the same branch with a lower CSeq than the
						// transaction's request, such as INVITE CSeq 3 against one holding CSeq 5,
						// is rejected with 500.
						if(uas != null && uas.TransactionRequest.Header.CSeq > request.Header.CSeq && uas.TransactionRequest.Method == request.Method) {
							_statelessUas.Reply_500_Server_Internal_Error(request, e.Transport);
							return;
						}
						// When the transaction does not accept the packet, a BYE for a known
						// dialog with a matching local tag ends the invite session, a mismatched
						// tag gets 481, and other methods except ACK get 481.
						if(!t.ProcessPacket(e.Packet, e.Transport)) {
							if(this._dialogs.ContainsKey(request.Header.CallId) && request.Method == SIPMethodsEnum.BYE) {
								PseudoDialog dialog = this._dialogs[request.Header.CallId];
								if(dialog.LocalTag == e.Packet.GetDialogId().LocalTag) {
									if(dialog is InviteSession_Dialog) {
										(dialog as InviteSession_Dialog).CancelOrBye();
									}
								} else _statelessUas.Reply_481_Call_Transaction_Does_Not_Exist(request, e.Transport);
							} else if(request.Method != SIPMethodsEnum.ACK) _statelessUas.Reply_481_Call_Transaction_Does_Not_Exist(request, e.Transport);
						}
					} else {
						// No To tag means an out-of-dialog request; only INVITE and OPTIONS are
						// answered, and other methods get no reply here.
						if(String.IsNullOrEmpty(request.Header.To.ToTag)) {
							switch(request.Method) {
								case SIPMethodsEnum.INVITE:
									// The Call-ID is checked both before and after the dialog is
									// built from the packet, and a clash either time gets 500
									// instead of a second dialog.
									if(this._dialogs.ContainsKey(request.Header.CallId)) {
										this._statelessUas.Reply_500_Server_Internal_Error(request, e.Transport);
										break;
									}
									InviteSession_Dialog d = new Core.Dialogs.InviteSession_Dialog(e.Packet, e.Transport, string.Empty, string.Empty, this);
									if(this._dialogs.ContainsKey(d.CallId)) {
										this._statelessUas.Reply_500_Server_Internal_Error(request, e.Transport);
										break;
									}
									this._dialogs.Add(d.CallId, d);
									d.Terminated += this._handlePseudoDialogTermination;
									// Subscribers are notified before Run so they can configure
									// the session before it proceeds.
									this.InboundSessionHandlers.Raise(this, new RefEventArgs<InviteSession_Dialog>(d));
									d.Run();
									break;
								case SIPMethodsEnum.OPTIONS:
									this._statelessUas.Reply_200_OK(request, e.Transport);
									break;
							}
						} else {
							// In-dialog requests reach the dialog only when both the Call-ID and
							// the local tag match; otherwise 481 is sent.
							if(this._dialogs.ContainsKey(request.Header.CallId)) {
								PseudoDialog d = this._dialogs[request.Header.CallId];
								if(d.LocalTag == e.Packet.GetDialogId().LocalTag) {
									d.ProcessPacket(e.Packet, e.Transport);
								} else this._statelessUas.Reply_481_Call_Transaction_Does_Not_Exist(request, e.Transport);
							} else this._statelessUas.Reply_481_Call_Transaction_Does_Not_Exist(request, e.Transport);
						}
					}
				} else {
					this._statelessUas.Reply_405_Method_Not_Allowed(request, e.Transport);
				}
			}
		}
		#endregion
	}
}
