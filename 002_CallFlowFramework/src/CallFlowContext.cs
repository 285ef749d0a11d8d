/*
 * Ties one telephony line to a call flow graph: the graph XML is loaded, a telephony configuration
 * is built from it or from arguments, the context is registered with StaticTelephonyManager, and
 * calls are tracked by name. Registration and call events arrive on telephony threads, are
 * serialized through _lock, and are forwarded to the active CallFlowNode only while the context is
 * neither closed nor terminating all calls. Close and CloseAllCalls hang up calls and then block
 * in Monitor.Wait on _lock until the event handlers remove Idle calls and call PulseAll. Every
 * constructor runs _initialize before _prepareRegistration, because registration reads the port
 * fields and the graph file's directory.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Xml.Linq;
using System.IO;

using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using DomainModel;
using Logging;
using RtpStack.Audio.MediaSinks;
using CallFlowFramework.TelephonyConfigurations;
using System.Security.Cryptography;

namespace CallFlowFramework
{
	/// <summary>
	/// Deriving from MarshalByRefObject lets another AppDomain use the context by reference;
	/// InitializeLifetimeService below keeps that reference alive.
	/// </summary>
	public class CallFlowContext : MarshalByRefObject
	{
		#region Private Fields

		/// <summary>
		/// Maps caller-chosen call names to calls; entries are added in AddCall and removed when a
		/// call reaches Idle, and Close and CloseAllCalls wait for it to become empty.
		/// </summary>
		Dictionary<string, ICall> _calls;
		CallFlowNode _activeNode;
		/// <summary>
		/// Guards _calls, _isClosed and _terminateAllCallsPending, and is also the monitor that
		/// Close and CloseAllCalls wait on and the handlers pulse.
		/// </summary>
		object _lock;
		bool _isClosed;
		Thread _vuThread;
		/// <summary>
		/// True only while CloseAllCalls runs; during that time call and media events are not
		/// forwarded to the active node.
		/// </summary>
		bool _terminateAllCallsPending;

		ushort _localPortRangeLowBound;
		ushort _localPortRangeHighBound;
		ushort _rtpPortRangeLowBound = 1024;
		ushort _rtpPortRangeHighBound = 65534;
		bool _rtpPortRangeUseEvenPorts = true;

		#endregion

		/// <summary>
		/// Copies the port settings, assigns a fresh ContextId, records the creating thread and
		/// parses the graph; if the file cannot be opened or parsed it throws before any
		/// registration exists.
		/// </summary>
		void _initialize(string graph_file_name, ushort local_port_range_low_bound, ushort local_port_range_high_bound,
			ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound, bool use_even_ports)
		{
			this._localPortRangeLowBound = local_port_range_low_bound;
			this._localPortRangeHighBound = local_port_range_high_bound;
			this._rtpPortRangeLowBound = rtp_port_range_low_bound;
			this._rtpPortRangeHighBound = rtp_port_range_high_bound;
			this._rtpPortRangeUseEvenPorts = use_even_ports;

			this.ContextId = Guid.NewGuid();

			// this method must be called from the same thread that created the CallFlowContext
			_vuThread = Thread.CurrentThread;
			this.IsInvalid = false;

			_lock = new object();
			_calls = new Dictionary<string, ICall>();

			// The stream is disposed once XElement.Load has read the whole document.
			using (Stream graph_file = File.OpenRead(graph_file_name))
			{
				_graphConfig = CallFlowGraph.Deserialize(XElement.Load(graph_file));
			}
		}

		/// <summary>
		/// Relies on _initialize having set the port fields; the graph's directory is passed on, so
		/// "flows/a.xml" gives "flows".
		/// </summary>
		void _prepareRegistration(string graph_file_name, string controller_name)
		{
			this.Registration = StaticTelephonyManager.ManageContext(this, Path.GetDirectoryName(graph_file_name),
				controller_name, this._localPortRangeLowBound, this._localPortRangeHighBound,
				this._rtpPortRangeLowBound, this._rtpPortRangeHighBound, this._rtpPortRangeUseEvenPorts);

			Registration.StateChanged += _handleRegistrationStateChanged;
		}

		// this event handler gets called from a registration thread
		void _handleRegistrationStateChanged(object sender, StateChangeEventArgs<RegistrationState> e)
		{
		    // Taking _lock serializes this with Close; once closed, the handler only wakes the
		    // Close loop so it can re-check the registration state.
		    lock (_lock)
		    {
		        if (_isClosed)
		        {
		            Monitor.PulseAll(_lock);
		        }
		        else
		        {
		            var activeNode = _activeNode;
		            if (activeNode != null)
		            {
		                activeNode.HandleRegistrationStateChanged(e.NewState, e.Reason);
		            }
		        }
		    }
		}

		/// <summary>
		/// The call's name is found by reference comparison over _calls and stays an empty string
		/// if the call is not tracked; the node is invoked outside the lock.
		/// </summary>
		void _handleMediaStarted(object sender, EventArgs e)
		{
			string call_name = string.Empty;
			ICall call = sender as ICall;
            bool allowed = false;
             
            lock (_lock)
            {
                foreach (string key in _calls.Keys)
                {
                    if (_calls[key] == call)
                    {
                        call_name = key;
                        break;
                    }
                }
                 
                if (!_isClosed && !_terminateAllCallsPending)
                {
                    allowed = true;
                }
            }

		    if (allowed)
		    {
		        // Copying the field once means a concurrent SetActiveNode cannot swap the node
		        // between the null check and the call.
		        var activeNode = _activeNode;
		        if (activeNode != null)
		        {
		            activeNode.HandleMediaStarted(call_name, call);
		        }
		    }
		}

		// this event handler gets called from the telephony call thread
		void _handleCallStateChanged(object sender, StateChangeEventArgs<CallState> e)
		{
			string call_name = string.Empty;
			ICall call = sender as ICall;
            bool allowed = false;
             
            lock (_lock)
            {
                // Looks up the name by reference; a pair whose Value matches gives its Key.
                call_name = _calls.FirstOrDefault(val => val.Value == call).Key;
                 
                // On Idle the recorder is closed and the call is removed and unsubscribed, which
                // shrinks _calls so the waits in Close and CloseAllCalls can finish.
                if (e.NewState == CallState.Idle)
                {
                    if (call.WholeCallRecorder != null) call.WholeCallRecorder.Close();
                    _calls.Remove(call_name);
                    call.StateChanged -= this._handleCallStateChanged;
                    call.MediaStarted -= this._handleMediaStarted;
                }
                 
                if (!_isClosed && !_terminateAllCallsPending)
                {
                    allowed = true;
                }
                else
                {
                    // While closing or terminating all calls, each state change wakes the waiters
                    // so they re-check their loop conditions instead of forwarding the event.
                    Monitor.PulseAll(_lock);
                }
            }

		    if (allowed)
		    {
		        var activeNode = _activeNode;
		        if (activeNode != null)
		        {
		            // GetCallCount takes _lock again. It is called after the lock above is
		            // released, and the node is invoked outside the lock. Active calls are the
		            // answered ones, which the stacks raise as InCall.
		            int call_count = GetCallCount(CallState.InCall);
		            activeNode.HandleCallStateChanged(call_name, call, e.NewState, e.Reason, call_count);
		        }
		    }
		}

		internal ITelephonyConfiguration TelephonyConfiguration
		{
			get;
			private set;
		}

		/// <summary>
		/// The node's handler runs while _lock is held; the inbound call is ignored when the
		/// context is closed or has no active node.
		/// </summary>
		internal void HandleInboundCall(ICall call)
		{
			lock(_lock)
			{
				if (!_isClosed && _activeNode != null)
				{
					_activeNode.HandleInboundCall(call);
				}
			}
		}

        /// <summary>
        /// LogData, LogMetric and LogWaitUnit relay to subscribers of the matching public events,
        /// with this context as sender.
        /// </summary>
        internal void LogData(string key, string value, string node_name)
        {
            LogDataAvailable.Raise(this, new LogEventArgs(key, value, node_name));
        }

        internal void LogMetric(string key, double value, string node_name)
        {
            MetricAvailable.Raise(this, new MetricEventArgs(key, value, node_name));
        }

        internal void LogWaitUnit()
        {
            WaitUnitPassed.Raise(this, EventArgs.Empty);
        }

		/// <summary>
		/// The action is handed to the active node's HandleMarshalSafely while holding _lock; it is
		/// dropped when the context is closed or no node is active.
		/// </summary>
		internal void MarshalSafely(Action action)
		{
			lock (_lock)
			{
				if (!_isClosed && _activeNode != null)
				{
					_activeNode.HandleMarshalSafely(action);
				}
			}
		}

		/// <summary>
		/// Records the error and marks the context invalid without taking _lock, then tells the
		/// current node, if any, that invocation failed.
		/// </summary>
		internal void RaiseCriticalException(string error_message, ErrorSource error_source)
        {
			this.ErrorMessage = error_message;
			this.ErrorSource = error_source;
			this.IsInvalid = true;
			var current_node = _activeNode;
			if (current_node != null)
			{
				current_node.SignalInvocatinFailed(error_message, error_source);
			}
		}

		internal void ConfigureCall(ICall call, string whole_call_record_file_name)
		{
			// A recorder sink is created only for a non-blank file name; it is closed in
			// _handleCallStateChanged when the call reaches Idle.
			if (call != null && !string.IsNullOrWhiteSpace(whole_call_record_file_name))
				call.WholeCallRecorder = new FileRecorderSinkSpecification(whole_call_record_file_name,
					StaticTelephonyManager.TelephonyDispatcher, false, false).CreateSink();
		}

		internal void HandleLicensingServerResponse(bool allow_context, string error_message)
		{
		    // Only a denial has an effect; an allowed response changes nothing.
		    if (!allow_context)
		    {
		        this.RaiseCriticalException(error_message, CallFlowFramework.ErrorSource.Licensing);
		    }
		}

		#region Public API

		/// <summary>
		/// Set false in _initialize and true by RaiseCriticalException; nothing here resets it
		/// afterwards.
		/// </summary>
		public bool IsInvalid
		{
			get;
			private set;
		}

		public string ErrorMessage
		{
			get;
			private set;
		}

		public ErrorSource ErrorSource
		{
			get;
			private set;
		}

		// This method is required so that we can extend the lifetime in a remoting situation
		// -> send CallFlowContexts between AppDomains (necessary when running the graphs in a WPF program)
		public override object InitializeLifetimeService()
		{
			// Returning null gives the remoted object an unlimited lease.
			return null;
		}

		public event EventHandler<LogEventArgs> LogDataAvailable;
		public event EventHandler<MetricEventArgs> MetricAvailable;
		public event EventHandler<EventArgs> WaitUnitPassed;
		
		/// <summary>
		/// Throws if the context is closed; a failure to obtain the line configuration becomes a
		/// Licensing critical exception and a null return. The new call is not tracked until it is
		/// passed to AddCall.
		/// </summary>
		public ICall CreateCall(string remote_number, string whole_call_record_file_name)
		{
			Validate.ArgumentNotNullOrEmpty(remote_number);

			lock (_lock)
			{
				if (_isClosed)
				{
					throw new InvalidOperationException("Could not create call because the context is already closed.");
				}

			    ITelephonyLineConfiguration telephony_line_configuration;
			    try
                {
                    telephony_line_configuration = StaticTelephonyManager.GetTelephonyLineConfiguration(this);
                }
                catch (Exception ex)
                {
                    this.RaiseCriticalException(ex.Message, ErrorSource.Licensing);
                    return null;
                }

			    ICall call = StaticTelephonyManager.MakeCall(telephony_line_configuration, remote_number);
				this.ConfigureCall(call, whole_call_record_file_name);

				return call;
			}
		}

		/// <summary>
		/// A duplicate name throws CallFlowError; on a closed context the call is silently not
		/// tracked and gets no event subscriptions.
		/// </summary>
		public void AddCall(string call_name, ICall value)
		{
			Validate.ArgumentNotNullOrEmpty(call_name);

			lock (_lock)
			{
				if (!_isClosed)
				{
					if (_calls.ContainsKey(call_name))
					{
						throw new CallFlowError(string.Format("Call '{0}' already exists in the context.", call_name), ErrorSource.CurrentCallFlowNode);
					}

					_calls.Add(call_name, value);
					value.StateChanged += _handleCallStateChanged;
					value.MediaStarted += _handleMediaStarted;
				}
			}
		}

		/// <summary>
		/// Returns null for an unknown name and throws when the context is closed.
		/// </summary>
		public ICall GetCall(string call_name)
		{
			ICall call = null;
			lock (_lock)
			{
				if (!_isClosed)
				{
					_calls.TryGetValue(call_name, out call);
				}
				else
					throw new InvalidOperationException("The operation could not be completed because the context is closed.");
			}
			return call;
		}

		/// <summary>
		/// Runs at most once; Monitor.Wait releases _lock while waiting, so the registration and
		/// call handlers can enter, update state and pulse.
		/// </summary>
		public void Close()
		{
			lock (_lock)
			{
				if (!_isClosed)
				{
					_isClosed = true;

					foreach (ICall call in _calls.Values)
					{
						call.Hangup();
					}
					Registration.Unregister();

					// wait until registration has been terminated and no calls are active
					while (!(Registration.State != RegistrationState.Unregistering && Registration.State != RegistrationState.Registered) || _calls.Count > 0)
					{
						Monitor.Wait(_lock);
					}

					// Reached only after registration has left those states and every call has
					// been removed.
					StaticTelephonyManager.UnmanageContext(this);
				}
			}
		}

		/// <summary>
		/// Unlike Close, the context stays open; afterwards the flag is cleared so the node
		/// receives call and media events again.
		/// </summary>
		public void CloseAllCalls()
		{
			lock (_lock)
			{
				_terminateAllCallsPending = true;

				foreach (ICall call in _calls.Values)
				{
					call.Hangup();
				}

				while (_calls.Count > 0)
				{
					// risk: dead lock on unhappy path (if Monitor.PulseAll is not called by ICall._handleCallStateChanged when a call reaches 'Idle')
					// timeout mechanism: prevents configurations from a dead lock at the expense of loosing calls without notification under high load conditions (Idle events are delayed without PulseAll)
					if (!Monitor.Wait(_lock, 10000))
					{
						// dead lock detected
						LogServices.Log.EnqueueErrorMessage("CloseAllCalls timeout. Calls: {0}", string.Join(", ", _calls.Select(call => call.Key + " : " + call.Value.State.ToString())));
					}
				}

				_terminateAllCallsPending = false;
			}
		}

        /// <summary>
        /// Not locked; readers copy the field before use, and setting null stops all forwarding to
        /// a node.
        /// </summary>
        public void SetActiveNode(CallFlowNode node)
        {
            _activeNode = node;
        }

		public Guid ContextId
		{
			get;
			private set;
		}

		public ILineRegistration Registration
		{
			get;
			private set;
		}

        /// <summary>
        /// Null when no graph is loaded; LicensingServerPort gives 0 in that case.
        /// </summary>
        internal string LicensingServerIP
        {
            get
            {
                if (_graphConfig != null)
                    return _graphConfig.LicensingServerIP;
                else
                    return null;
            }
        }

        internal int LicensingServerPort
        {
            get
            {
                if (_graphConfig != null)
                    return _graphConfig.LicensingServerPort;
                else
                    return 0;
            }
        }

		/// <summary>
		/// Counts tracked calls in the given state, for example 2 for InCall when two of three
		/// tracked calls are InCall; a closed context reports 0.
		/// </summary>
		public int GetCallCount(CallState call_state)
		{
			int result;

			lock (_lock)
			{
				if (!_isClosed)
					result = _calls.Values.Where(c => c.State == call_state).Count();
				else
					result = 0;
			}
			return result;
		}

		public string GetTelephonyDebugData()
		{
			return StaticTelephonyManager.GetTelephonyDebugData();
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Chooses SIP, Skinny or SIP provisioning settings from the graph's TelephonyType, reading
		/// credentials and server addresses from the graph file.
		/// </summary>
		public CallFlowContext(string graph_file_name, string controller_name, ushort local_port_range_low_bound = 0, ushort local_port_range_high_bound = 0,
			ushort rtp_port_range_low_bound = 1024, ushort rtp_port_range_high_bound = 65534, bool rtp_port_range_use_even_ports = true)
		{
			_initialize(graph_file_name, local_port_range_low_bound, local_port_range_high_bound, rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);
			switch (_graphConfig.TelephonyType)
			{
				case TelephonyConfigurations.TelephonyType.SIP:

					this.TelephonyConfiguration = new SipConfiguration(_graphConfig.LineId, _graphConfig.AuthUsername, _graphConfig.Password,
						_graphConfig.Domain, _graphConfig.Proxy, _graphConfig.StunHost, _graphConfig.UseStun);
					break;

				case TelephonyConfigurations.TelephonyType.Skinny:

					this.TelephonyConfiguration = new SkinnyConfiguration(_graphConfig.DeviceId, _graphConfig.DeviceType,
						_graphConfig.UccmAddress, _graphConfig.UccmPort);
					break;

				case TelephonyConfigurations.TelephonyType.SipProvisioning:

					// The SipProvisioningServerUrl app setting overrides the built-in provisioning
					// URL when present.
					this.TelephonyConfiguration = new SipProvisioningConfiguration(_graphConfig.ProvisioningId, _graphConfig.ProvisioningLineId,
						System.Configuration.ConfigurationManager.AppSettings["SipProvisioningServerUrl"] ?? "http://provisioning.example:88/");
					break;

			}

			_prepareRegistration(graph_file_name, controller_name);
		}

		public CallFlowContext(string graph_file_name, string controller_name, ITelephonyConfiguration telephony_configuration,
			ushort local_port_range_low_bound = 0, ushort local_port_range_high_bound = 0,
			ushort rtp_port_range_low_bound = 1024, ushort rtp_port_range_high_bound = 65534, bool rtp_port_range_use_even_ports = true)
		{
			// Checked before the graph file is read; the caller's configuration replaces anything
			// the graph would supply.
			Validate.ArgumentNotNull(telephony_configuration);
			_initialize(graph_file_name, local_port_range_low_bound, local_port_range_high_bound, rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);
			this.TelephonyConfiguration = telephony_configuration;

			_prepareRegistration(graph_file_name, controller_name);
		}

		// type SIP
		CallFlowContext(string graph_file_name, string controller_name, string line_id, string auth_username, string password,
			ushort local_port_range_low_bound, ushort local_port_range_high_bound,
			ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound, bool rtp_port_range_use_even_ports)
		{
			// Line id and credentials come from the arguments, while domain, proxy and STUN
			// settings still come from the graph.
			Validate.ArgumentNotNullOrEmpty(line_id);
			_initialize(graph_file_name, local_port_range_low_bound, local_port_range_high_bound, rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);

			this.TelephonyConfiguration = new SipConfiguration(line_id, auth_username, password, 
				_graphConfig.Domain, _graphConfig.Proxy, _graphConfig.StunHost, _graphConfig.UseStun);

			_prepareRegistration(graph_file_name, controller_name);
		}


		/// <summary>
		/// Exposes the private SIP constructor; credentials default to empty strings.
		/// </summary>
		public static CallFlowContext CreateSipCallFlowContext(string graph_file_name, string controller_name, string line_id,
			string auth_username = "", string password = "",
			ushort local_port_range_low_bound = 0, ushort local_port_range_high_bound = 0,
			ushort rtp_port_range_low_bound = 1024, ushort rtp_port_range_high_bound = 65534,
			bool rtp_port_range_use_even_ports = true)
		{
			return new CallFlowContext(graph_file_name, controller_name, line_id, auth_username, password,
				local_port_range_low_bound, local_port_range_high_bound,
				rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);
		}

		// type Skinny
		CallFlowContext(string graph_file_name, string controller_name, string device_id, SkinnyDeviceType device_type,
			ushort local_port_range_low_bound, ushort local_port_range_high_bound,
			ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound, bool rtp_port_range_use_even_ports)
		{
			// Device id and type come from the arguments; the UCCM address and port come from the
			// graph.
			Validate.ArgumentNotNullOrEmpty(device_id);
			_initialize(graph_file_name, local_port_range_low_bound, local_port_range_high_bound, rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);
			this.TelephonyConfiguration = new SkinnyConfiguration(device_id, device_type, _graphConfig.UccmAddress, _graphConfig.UccmPort);
			_prepareRegistration(graph_file_name, controller_name);
		}

		public static CallFlowContext CreateSkinnyCallFlowContext(string graph_file_name, string controller_name, string device_id, SkinnyDeviceType device_type,
			ushort local_port_range_low_bound = 0, ushort local_port_range_high_bound = 0,
			ushort rtp_port_range_low_bound = 1024, ushort rtp_port_range_high_bound = 65534,
			bool rtp_port_range_use_even_ports = true)
		{
			return new CallFlowContext(graph_file_name, controller_name, device_id, device_type, local_port_range_low_bound, local_port_range_high_bound,
				rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);
		}

        /// <summary>
        /// Set once by _initialize and read by the constructors and the licensing properties.
        /// </summary>
        private CallFlowGraph _graphConfig;
		#endregion
	}
}
