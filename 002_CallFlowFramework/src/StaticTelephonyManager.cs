/*
 * Owns one process-wide telephony stack that every call-flow context shares. ManageContext builds
 * the stack when the first context arrives and waits for the licensing server's answer. It then
 * registers each line id once, and later contexts on the same line reuse that registration.
 * Outbound calls from MakeCall and inbound calls from the telephony event are kept in _calls until
 * they reach Completed. UnmanageContext removes a context, and when the last one leaves it hangs
 * up the calls and tears down telephony, the RTP drivers, the dispatchers, the licensing proxy and
 * logging. Telephony work runs on TelephonyDispatcher, and callers block on _lock with
 * Monitor.Wait until a PulseAll wakes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainModel;
using RtpStack;
using RtpStack.Audio.RTPAudio;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using CallFlowFramework.TelephonyConfigurations;
using System.Net;
using Logging;
using System.Diagnostics;
using System.Threading;
using SipStack;
using Newtonsoft.Json;
using skinny_stack;
using System.Xml.Linq;

namespace CallFlowFramework
{
    internal static class StaticTelephonyManager
    {
        /// <summary>
        /// Creates an ICall object, which represents an attempt to dial {remote_number} using {telephony_line_configuration}.  Blocks until CallState.Trying.
        /// </summary>
        public static ICall MakeCall(ITelephonyLineConfiguration telephony_line_configuration, string remote_number)
        {
            // _lock stays held for the whole call, but Monitor.Wait gives it up while waiting.
            // That lets the dispatcher delegate take it and set done; without that release the two
            // threads would deadlock.
            lock (_lock)
            {
                ICall result = null;
                Exception error = null;
                bool done = false;

                // MakeCall must run on the telephony dispatcher thread. This thread only waits for
                // the result, or for the failure that it hands on to the caller.
                TelephonyDispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            // This runs on the dispatcher thread, and the closure writes the
                            // result back into the waiting caller's local.
                            result = _telephony.MakeCall(telephony_line_configuration, remote_number);
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        lock (_lock)
                        {
                            done = true;
                            Monitor.PulseAll(_lock);
                        }
                    });

                // The loop guards against spurious wakeups and against pulses from unrelated
                // waiters on _lock.
                while (!done)
                {
                    Monitor.Wait(_lock);
                }

                // A null result covers both an exception and a plain null return from the
                // telephony layer. The message uses the exception's text when there is one.
                if (result == null)
                {
                    throw new CallFlowError(string.Format("Could not make the call to '{0}': {1}", remote_number,
                        error != null ? error.Message : "the telephony layer made no call"), ErrorSource.CurrentCallFlowNode);
                }

                // The handler removes the call from _calls once it reaches Completed and pulses
                // _lock, which ends UnmanageContext's wait for calls to finish.
                result.StateChanged += _handleCallStateChanged;
                _calls.Add(result);
                return result;
            }
        }

        /// <summary>
        /// Only a SipTelephony gives counts. With no telephony, or any other telephony type, the
        /// default text is returned.
        /// </summary>
        public static string GetTelephonyDebugData()
        {
            string s = "Telephony is shut down";
            lock (_lock)
            {
                SipTelephony st = _telephony as SipTelephony;

                if (st != null)
                {
                    s = string.Format("Transaction Count: {0}, Dialog Count: {1}", st.TransactionCount, st.PseudoDialogCount); 
                }
            }
            return s;
        }

        /// <summary>
        /// Raises the error on every context of every line in _contextMap.
        /// </summary>
        public static void HandleCriticalError(string error_message, ErrorSource error_source)
        {
            foreach (var context_list in _contextMap.Values)
            {
                foreach (var ctx in context_list)
                {
                    ctx.RaiseCriticalException(error_message, error_source);
                }
            }
        }

        /// <summary>
        /// Called when a context is constructed.  If this is the first context managed, telephony is initialized.  {targetLineSetting} and line credentials are recorded and the {ctx} is pushed into a list indexed by its {targetLineSetting}.
        /// </summary>
        /// <returns>The <see cref="ILineRegistration"/> object that's assigned to the provided <see cref="CallFlowContext"/> during the registration process.</returns>
        public static ILineRegistration ManageContext(CallFlowContext ctx, string solution_path, string controller_name, 
            ushort local_port_range_low_bound, ushort local_port_range_high_bound,
            ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound,
            bool rtp_port_range_use_even_ports)
        {
            // Every Monitor.Wait below releases _lock. UnmanageContext can therefore run in the
            // middle of this method, and that is why the pending-shutdown flag and the creation
            // counter exist.
            lock (_lock)
            {
                // While this counter is non-zero, UnmanageContext skips the final teardown, so
                // telephony is not destroyed under a context that is still being created.
                _currentlyCreatingContextCount++;
                try
                {
                    // The flag can only be seen as true when this call got _lock during
                    // UnmanageContext's wait for calls to end.
                    if (_isShutdownPending)
                    {
                        var mes = "New Virtual User has requested a telephony operation while the telephony layer is being shut down. To avoid this error, ensure that there is at least one Virtual User running at any given instant of the process lifetime.";
                        throw new Exception(mes);
                    }
                    // Only the first context's port ranges are used. Later contexts' port
                    // arguments are ignored for as long as the telephony stack exists.
                    if (_telephony == null)
                        _initialize(ctx, local_port_range_low_bound, local_port_range_high_bound, rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);

                    var resetEvent = new AutoResetEvent(false);
                    bool licensingResult = false;
                    string licensingMessage = null;
                    bool licensingResultReady = false;

                    // The callback may run on another thread. It sets the flags before pulsing, so
                    // the loop below sees them when it wakes.
                    Action<bool, string> licensingResponse = (res, mes) =>
                    {
                        licensingResult = res;
                        licensingMessage = mes;
                        licensingResultReady = true;
                        lock (_lock)
                        {
                            Monitor.PulseAll(_lock);
                        }
                    };

                    // Each context overwrites this shared flag. It is true only when the
                    // controller name is null or "None".
                    IsVugen = _getIsVugen(controller_name);

                    // The proxy is made once, from the licensing server address of the first
                    // context that gets here.
                    if (_licensingProxy == null)
                        _licensingProxy = new ValmeLinProxy(IPAddress.Parse(ctx.LicensingServerIP), ctx.LicensingServerPort);

                    _licensingProxy.SendRequest(ctx.ContextId, licensingResponse, ctx.HandleLicensingServerResponse);

                    ILineRegistration result = null;
                    try
                    {

                        Action register_action = null;
                        bool registration_made = false;
                        Exception registration_error = null;

                        // The wait is at most 60 seconds. Each Wait times out after 100 ms, so the
                        // flag is re-checked even without a pulse.
                        var endTime = DateTime.Now.AddSeconds(60);
                        while (!licensingResultReady && DateTime.Now < endTime)
                        {
                            Monitor.Wait(_lock, 100);
                        }

                        if (!licensingResultReady)
                            throw new CallFlowError("Error creating context. BRIVEVIO Licensing Server Response Timeout", ErrorSource.Licensing);
                        if (!licensingResult)
                            throw new CallFlowError("Error creating context: " + (licensingMessage ?? "<empty>"), ErrorSource.Licensing);

                        List<CallFlowContext> context_list = null;

                        ITelephonyLineConfiguration telephony_line_configuration = GetTelephonyLineConfiguration(ctx);

                        // If no entry exists for the line id, this context adds itself first, so
                        // that others arriving meanwhile wait rather than register the line again.
                        // If an entry exists, the context reuses the first context's Registration
                        // once that is non-null.
                        while (result == null)
                        {
                            if (!_contextMap.TryGetValue(telephony_line_configuration.Id, out context_list))
                            {
                                context_list = new List<CallFlowContext>();
                                context_list.Add(ctx);
                                _contextMap.Add(telephony_line_configuration.Id, context_list);

                                // The registration action is created once and reused. The
                                // dispatcher runs it, and it pulses waiters on _lock. When no
                                // registration comes of it, the line is given up so that the
                                // next context on it makes its own, and the error is thrown.
                                TelephonyDispatcher.BeginInvoke(register_action ?? (register_action = () =>
                                    {
                                        try
                                        {
                                            result = _telephony.MakeRegistration(telephony_line_configuration);
                                        }
                                        catch (Exception e)
                                        {
                                            registration_error = e;
                                        }
                                        lock (_lock)
                                        {
                                            registration_made = true;
                                            Monitor.PulseAll(_lock);
                                        }
                                    }));
                                // This waits for the dispatcher to finish the registration
                                // attempt, whether it succeeded or threw.
                                while (!registration_made)
                                {
                                    Monitor.Wait(_lock);
                                }
                                if (result == null)
                                {
                                    _contextMap.Remove(telephony_line_configuration.Id);
                                    throw registration_error ?? new CallFlowError("Error creating context: no registration was made for the line", ErrorSource.CurrentCallFlowNode);
                                }
                            }
                            else
                            {
                                // Once a registration exists, the context joins the shared list
                                // and gets the same ILineRegistration object.
                                if (context_list.Count > 0 && context_list[0].Registration != null)
                                {
                                    result = context_list[0].Registration;
                                    context_list.Add(ctx);
                                }
                                else
                                {
                                    // This briefly gives up _lock so other threads can progress,
                                    // then retries. If the entry has been removed meanwhile, the
                                    // next pass registers the line itself.
                                    Monitor.Wait(_lock, 1);
                                }
                            }
                        }
                    }
                    catch 
                    {
                        // After the licensing request has been sent, any failure tells the
                        // licensing server that this context is gone, then rethrows.
                        _licensingProxy.SendContextRemoved(ctx.ContextId);
                        throw;
                    }

                    return result;
                }
                finally
                {
                    // The counter is decremented on every exit path, including the licensing and
                    // registration errors.
                    _currentlyCreatingContextCount--;
                }
            }
        }

        /// <summary>
        /// Sets up logging, telephony, RTP drivers and dispatchers.
        /// </summary>
        private static void _initialize(CallFlowContext ctx,
            ushort local_port_range_low_bound, ushort local_port_range_high_bound,
            ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound,
            bool rtp_port_range_use_even_ports)
        {
            // The log file name is fixed on first initialization and reused after any later
            // re-initialization. Example name: "2024-01-01-00-00-00.000-1234-lanmebex-log.db3".
            _logFileName = _logFileName ?? string.Format("{0}-{1}-lanmebex-log.db3",
                DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss.fff"),
                Process.GetCurrentProcess().Id.ToString());
            // Logging gets the same file name on every initialization.
            LogServices.FileName = _logFileName;
            LogServices.MaxEntryCount = 1000000;

            // The stack is configured from the first context and the port ranges it was given.
            _telephony = StaticTelephonyFactory.CreateTelephony(ctx, local_port_range_low_bound, local_port_range_high_bound, rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);
            // Inbound calls reach _handleInboundCall, which routes them to the contexts on the
            // called line.
            _telephony.InboundCall += _handleInboundCall;

            ReceiverDriver = new HighPerfReceiverDriver();
            TransmitterDriver = new HighPerfTransmitterDriver();

            // MakeCall and line registration are queued on this dispatcher, which belongs to the
            // telephony stack itself.
            TelephonyDispatcher = _telephony.UaCoreDispatcher;
            RtpReceiverDispatcher = new RTPReceiverDispatcher();
        }

        /// <summary>
        /// Turns a context's configuration into a line configuration, whose Id is the key into
        /// _contextMap. For SipProvisioning, credentials are fetched from the provisioning server
        /// on every call, including the second call made by UnmanageContext.
        /// </summary>
        public static DomainModel.ITelephonyLineConfiguration GetTelephonyLineConfiguration(CallFlowContext ctx)
        {
            DomainModel.ITelephonyLineConfiguration tlc = null;
            switch (ctx.TelephonyConfiguration.TelephonyType)
            {
                case TelephonyType.SIP:
                    SipConfiguration sc = ctx.TelephonyConfiguration as SipConfiguration;
                    tlc = new SipLineConfiguration(sc.LineId, sc.AuthUsername, sc.Password);
                    break;
                case TelephonyType.Skinny:
                    SkinnyConfiguration skc = ctx.TelephonyConfiguration as SkinnyConfiguration;
                    tlc = new SkinnyLineConfiguration(skc.DeviceId, skc.DeviceType);
                    break;
                case TelephonyType.SipProvisioning:
                    SipProvisioningConfiguration pc = ctx.TelephonyConfiguration as SipProvisioningConfiguration;
                    // A single proxy instance is shared, and its Url is overwritten on each
                    // request.
                    var psp = GetTelephonyService<SipProvisioningProxyService>();
                    psp.Url = pc.SipProvisioningServerUrl;
                    var msg = psp.GetLineCredentials(pc.ProvisioningId, pc.LineId);
                    tlc = new SipLineConfiguration(msg.LineId, msg.AuthorizationName, msg.Password);
                    break;
                default:
                    throw new Exception("Unknown telephony type : " + ctx.TelephonyConfiguration.TelephonyType);
            }

            return tlc;
        }

        /// <summary>
        /// Keeps one instance per requested type and creates it on first request. FirstOrDefault
        /// returns the first entry assignable to the type, so an instance of a derived type also
        /// satisfies a request for its base.
        /// </summary>
        public static TelephonyServiceType GetTelephonyService<TelephonyServiceType>() where TelephonyServiceType : class, ITelephonyService, new()
        {
            lock (_telephonyServices)
            {
                TelephonyServiceType ts = _telephonyServices.FirstOrDefault(ts1 => ts1 is TelephonyServiceType) as TelephonyServiceType;
                if (ts == null)
                {
                    ts = new TelephonyServiceType();
                    _telephonyServices.Add(ts);
                }
                return ts;
            }
        }

        /// <summary>
        /// Decrements active context counter.  If counter reaches 0, telephony is shut down.
        /// </summary>
        public static void UnmanageContext(CallFlowContext ctx)
        {
            // The line configuration is resolved before _lock is taken. Its Id must match the key
            // ManageContext used, because the indexer below requires an entry for it.
            ITelephonyLineConfiguration telephony_line_configuration = GetTelephonyLineConfiguration(ctx);
            lock (_lock)
            {
                List<CallFlowContext> context_list = _contextMap[telephony_line_configuration.Id];
                context_list.Remove(ctx);

                if (_licensingProxy != null)
                    _licensingProxy.SendContextRemoved(ctx.ContextId);

                if (context_list.Count == 0)
                    _contextMap.Remove(telephony_line_configuration.Id);

                if (_contextMap.Count == 0)
                {
                    // While this is set, a ManageContext that gets _lock during the wait below
                    // fails instead of starting work on a stack that is being stopped.
                    _isShutdownPending = true;

                    // Hangup failures are only logged, so one failing call does not stop the
                    // others from being hung up.
                    foreach (var c in _calls)
                    {
                        try
                        {
                            c.Hangup();
                        }
                        catch (Exception ex)
                        {
                            Logging.LogServices.Log.EnqueueErrorMessage(ex.ToString());
                        }
                    }

                    // Calls are given up to 10 seconds to reach Completed. Waiting releases _lock
                    // so _handleCallStateChanged can remove them and pulse.
                    var endTime = DateTime.Now.AddSeconds(10);
                    while (_calls.Count > 0 && DateTime.Now < endTime)
                    {
                        Monitor.Wait(_lock, 100);
                    }

                    // Calls still active after the deadline are just dropped from tracking.
                    if (_calls.Count > 0)
                        _calls.Clear();

                    // Both counts are checked again, because during the wait a context may have
                    // been added or may still be in creation. In either case the stack is kept.
                    if (_contextMap.Count == 0 && _currentlyCreatingContextCount == 0)
                    {
                        // The dispatcher reference is cleared before the stack that owns it is
                        // shut down.
                        TelephonyDispatcher = null;

                        _telephony.ShutDown();
                        _telephony = null;

                        ReceiverDriver.Shutdown(true);
                        TransmitterDriver.Shutdown(true);

                        ReceiverDriver = null;
                        TransmitterDriver = null;

                        RtpReceiverDispatcher.Shutdown();
                        RtpReceiverDispatcher = null;

                        _licensingProxy.ShutDown();
                        _licensingProxy = null;

                        LogServices.Shutdown();
                    }
                    // The flag is reset whether or not teardown happened, so later contexts can be
                    // managed again.
                    _isShutdownPending = false;
                }
            }
        }

        /// <summary>
        /// Only Completed ends tracking. The pulse wakes UnmanageContext if it is waiting for calls
        /// to drain.
        /// </summary>
        private static void _handleCallStateChanged(object sender, StateChangeEventArgs<CallState> e)
        {
            if (e.NewState == CallState.Completed)
            {
                lock (_lock)
                {
                    _calls.Remove(sender as ICall);
                    Monitor.PulseAll(_lock);
                }
            }
        }

        /// <summary>
        /// The call is tracked and subscribed under _lock, and the line's contexts are copied to an
        /// array there. Handlers then run outside the lock, so they can call back into this class,
        /// and later list changes do not affect the loop.
        /// </summary>
        private static void _handleInboundCall(object sender, InboundCallEventArgs e)
        {
            CallFlowContext[] contexts = null;
            lock (_lock)
            {
                _calls.Add(e.Reference);
                e.Reference.StateChanged += _handleCallStateChanged;

                List<CallFlowContext> context_list = null;
                if (_contextMap.TryGetValue(e.Reference.LocalLineId, out context_list))
                {
                    contexts = context_list.ToArray();
                }
            }

            if (contexts != null)
            {
                foreach (var ctx in contexts)
                {
                    ctx.HandleInboundCall(e.Reference);
                }
            }
        }

        /// <summary>
        /// Returns true only for a null name or "None", and false for anything else.
        /// </summary>
        private static bool _getIsVugen(string controller_name)
        {
            if (controller_name == null || controller_name == "None")
            {
                return true;
            }
            else if (controller_name == null || controller_name != "None")
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Current telephony configuration reference.  Can be null.
        /// </summary>
        private static ITelephony _telephony;

        /// <summary>
        /// Guards access to inbound call list, context map.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Set only while UnmanageContext is tearing down after the last context left.
        /// </summary>
        private static bool _isShutdownPending;

        /// <summary>
        /// Maps each telephony line id to the contexts that use that line.
        /// </summary>
        private static Dictionary<string, List<CallFlowContext>> _contextMap = new Dictionary<string, List<CallFlowContext>>();

        /// <summary>
        /// Maintains all active calls across contexts for the given telephony configuration.
        /// </summary>
        private static List<ICall> _calls = new List<ICall>();

        /// <summary>
        /// The driver for receiving RTP packets.
        /// </summary>
        public static IMediaChannelDriver ReceiverDriver
        {
            get { return _receiverDriver; }
            private set { _receiverDriver = value; }
        }

        /// <summary>
        /// The driver for receiving RTP packets.
        /// </summary>
        private static IMediaChannelDriver _receiverDriver;

        /// <summary>
        /// The driver for transmitting RTP packets.
        /// </summary>
        public static IMediaChannelDriver TransmitterDriver
        {
            get { return _transmitterDriver; }
            private set { _transmitterDriver = value; }
        }

        /// <summary>
        /// The driver for transmitting RTP packets.
        /// </summary>
        private static IMediaChannelDriver _transmitterDriver;

        /// <summary>
        /// The main dispatcher for telephony.
        /// </summary>
        public static IDispatcher TelephonyDispatcher
        {
            get { return _telephonyDispatcher; }
            private set { _telephonyDispatcher = value; }
        }
        private static IDispatcher _telephonyDispatcher;

        /// <summary>
        /// The dispatcher for rtp packet management.
        /// </summary>
        public static RTPReceiverDispatcher RtpReceiverDispatcher
		{
		  get { return _rtpReceiverDispatcher; }
		  private set { _rtpReceiverDispatcher = value; }
		}
        private static RTPReceiverDispatcher _rtpReceiverDispatcher;
		
		private static ValmeLinProxy _licensingProxy = null;

        /// <summary>
        /// Counts ManageContext calls still in progress, so that teardown can be held back.
        /// </summary>
        private static int _currentlyCreatingContextCount = 0;

        /// <summary>
        /// Set once per process and reused when telephony is initialized again.
        /// </summary>
        private static string _logFileName = null;

        public static bool IsVugen
        {
            get;
            private set;
        }
        /// <summary>
        /// Guarded by its own lock, not _lock.
        /// </summary>
        private static List<ITelephonyService> _telephonyServices = new List<ITelephonyService>();
    }
}
