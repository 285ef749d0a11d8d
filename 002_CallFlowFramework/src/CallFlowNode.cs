using System;
using DomainModel;
using System.Threading;
using CallFlowFramework.Nodes.Settings;

namespace CallFlowFramework
{
    /// <summary>
    /// Base for one scripted step: Invoke() runs it once on the call-flow thread, and event
    /// handlers from other threads signal completion through a shared lock.
    /// </summary>
    public abstract class CallFlowNode : MarshalByRefObject
    {
        private CallFlowContext _ctx;
        public CallFlowContext Context { get { return _ctx; } }

        /// <summary>
        /// Guards every flag below and is the monitor Invoke() waits on; all event handlers take
        /// it, so no handler runs in parallel with OnInvoke or the wait loop.
        /// </summary>
        private object _critSection;

        bool _invokeComplete;
        bool _invokeSuccessful;
        string _error = null;
        ErrorSource _errorSource;

        protected void SignalInvocatinSucceeded()
        {
            lock (_critSection)
            {
                // A success arriving after a failure is ignored so the recorded error is not
                // overwritten; the pulse still wakes the waiter.
                if (_error == null)
                {
                    _invokeComplete = true;
                    _invokeSuccessful = true;
                }
                Monitor.Pulse(_critSection);
            }
        }

        /// <summary>
        /// Failure always wins: it overwrites any earlier result, including a success, because it
        /// sets the flags unconditionally.
        /// </summary>
        public void SignalInvocatinFailed(string error, ErrorSource error_source = ErrorSource.CurrentCallFlowNode)
        {
            lock (_critSection)
            {
                _invokeComplete = true;
                _invokeSuccessful = false;
                _errorSource = error_source;
                _error = error;
                Monitor.Pulse(_critSection);
            }
        }
        
        public TimeSpan Timeout { get; private set; }

        // User should set it to a descriptive name, that will appear in the log file; if not set - class name is used).
        public string Name { get; set; }

        /// <summary>
        /// override this function to receive the notification about the node timout
        /// </summary>
        protected virtual void OnTimeout()
        {
        }

        /// <summary>
        /// override this property and make it return false to avoid treating timeout as error
        /// </summary>
        protected virtual Boolean TreatTimeoutAsError { get { return true; } }

        /// <summary>
        /// override this function to receive the notification about a phone call state change
        /// </summary>
        protected virtual void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
        {
        }

        /// <summary>
        /// override this function to receive the notification about media start on a phone call
        /// </summary>
        protected virtual void OnMediaStarted(string call_name, ICall call)
        {
        }

        /// <summary>
        /// override this function to receive the notification about an inbound phone call
        /// </summary>
        protected virtual void OnInboundCall(ICall call)
        {
        }

        protected virtual void OnRegistrationStateChanged(RegistrationState new_state, string reason)
        {
        }

        protected virtual void OnCompletion()
        {
        }

        protected virtual INodeInvokeResult OnSuccessfulCompletion()
        {
            return null;
        }

        internal void HandleMarshalSafely(Action action)
        {
            lock(_critSection)
            {
                action();
            }
        }

        public void HandleCallStateChanged(string call_name, ICall call, CallState new_state, string reason, int active_call_count)
        {
            lock (_critSection)
            {
                // More than one active call fails the node instead of passing the event on; the
                // subclass handler never sees it.
                if(active_call_count > 1)
                {
                    string error = string.Format("The context contains {0} active calls which is not supported. Make sure the script is designed in a way that there is only 1 active call per Virtual User at any given instant (all other calls must be held).", active_call_count);
                    this.SignalInvocatinFailed(error,ErrorSource.CurrentCallFlowNode);
                }
                else
                {
                    this.OnCallStateChanged(call_name, call, new_state, reason);
                }
            }
        }

        public void HandleMediaStarted(string call_name, ICall call)
        {
            lock (_critSection)
            {
                OnMediaStarted(call_name, call);
            }
        }

        public void HandleInboundCall(ICall call)
        {
            lock (_critSection)
            {
                OnInboundCall(call);
            }
        }

        public void HandleRegistrationStateChanged(RegistrationState new_state, string reason)
        {
            lock (_critSection)
            {
                // A Failed registration is never forwarded to the subclass; it fails the node with
                // a context error source.
                if (new_state != RegistrationState.Failed)
                {
                    OnRegistrationStateChanged(new_state, reason);
                }
                else
                {
                    this.SignalInvocatinFailed(string.Format("Line registration failed unexpectedly with reason: {0}", reason), ErrorSource.CallFlowContext_RegistrationStateChangedUnexpectedly);
                }
            }
        }

        /// <summary>
        /// This happens on the main thread - not the "call flow" worker thread. Override this function if you'd like to handle something important on every "heartbeat" of Virtual User. Warning: do not block!
        /// </summary>
        public virtual void RaiseNodeEvents()
        {
        }

        // This function gets invoked on the same thread as for CallFlowContext
        public INodeInvokeResult Invoke()
        {
            DateTime started = DateTime.Now;

            this.Context.SetActiveNode(this);
            // Looked up before taking the node lock, so the context lookup does not run while this
            // node's lock is held.
            ICall call_if_set = GetCurrentCallSafe();
            lock (_critSection)
            {
                if (Context.IsInvalid)
                {
                    throw new CallFlowError(Context.ErrorMessage, Context.ErrorSource);
                }

                // A node is single-use: once completed, whether by success, failure or an earlier
                // Invoke, a second Invoke throws.
                if (_invokeComplete)
                {
                    throw new CallFlowError("The node has already been invoked.", ErrorSource.CurrentCallFlowNode);
                }

                Context.LogData(ReadableNodeDescription, "invoking...", this.Name);

                // NOTE: this may SignalInvocatinFailed() right away. Or start timeout clock, so that Monitor.Wait() may be used below.
                OnInvoke(call_if_set);

                // OnInvoke may already have completed the node synchronously; in that case there
                // is no wait.
                if (!_invokeComplete)
                {
                    // TickCount differences stay correct across its wraparound as long as the
                    // timeout is under about 24 days.
                    int timeout_started = Environment.TickCount;

                    while (!_invokeComplete)
                    {
                        // Remaining time is computed afresh each pass so wakeups do not extend the
                        // timeout; e.g. Timeout 3 s and 1200 ms elapsed gives 1800 left.
                        int milliseconds_left_to_timeout = (int)(this.Timeout.TotalSeconds * 1000) - (Environment.TickCount - timeout_started);

                        if (milliseconds_left_to_timeout <= 0)
                            break;

                        // Waits are capped at 500 ms so the wait unit is logged and
                        // RaiseNodeEvents runs at least that often; the 1800 ms above waits only
                        // 500.
                        if (milliseconds_left_to_timeout > 500)
                            milliseconds_left_to_timeout = 500;

                        // Wait releases the lock, which lets the event handlers run and pulse;
                        // spurious or early wakeups just loop again.
                        Monitor.Wait(_critSection, milliseconds_left_to_timeout);

                        Context.LogWaitUnit();

                        this.RaiseNodeEvents();
                    }
                }

                // Runs in every outcome, before any exception: success, failure or timeout.
                this.OnCompletion();

                if (_invokeComplete)
                {
                    if (!_invokeSuccessful)
                    {
                        throw new CallFlowError(string.Format("{0}:\t{1}", this.ReadableNodeDescription, _error), _errorSource);
                    }
                }
                else
                {
                    // assert: _invokeComplete == false
                    if (TreatTimeoutAsError)
                    {
                        throw new CallFlowError(string.Format("{0}:\tthe operation has timed out", this.ReadableNodeDescription), ErrorSource.CurrentCallFlowNode);                        
                    }
                }

                INodeInvokeResult result = OnSuccessfulCompletion();

                // Measured from before the lock was taken, so it includes time spent waiting for
                // the lock and the call lookup.
                TimeSpan finished_in = DateTime.Now - started;

                Context.LogData(ReadableNodeDescription, "successfully invoked", this.Name);
                Context.LogMetric(string.Format("{0} time, sec", this.GetType().Name), finished_in.TotalSeconds, this.Name);
                return result;
            }
        }

        abstract protected void OnInvoke(ICall call);

        virtual protected ICall GetCurrentCallSafe()
        {
            return null;
        }

        public abstract string ReadableNodeDescription { get; }

        public CallFlowNode(CallFlowContext ctx, TimeSpan timeout)
        {
            Validate.ArgumentNotNull(ctx);

            _ctx = ctx;
            Timeout = timeout;

            // Each node gets its own lock object, so events for one node never block another.
            _critSection = new object();
        }

        public CallFlowNode(CallFlowSettings settings)
        {
            Validate.ArgumentNotNull(settings);

            _ctx = settings.Ctx;
            Timeout = settings.Timeout;

            _critSection = new object();
        }
    }

}
