/*
 * Runs one IAsyncInvokable as a single-use asynchronous step: Invoke starts it and arms a timeout
 * on the synchronized timer. The invocation then ends through the invokable's InvocationTerminated
 * event, an Abort call or the timer's Timeout callback. Each ending moves the state to Terminated,
 * records a termination status, detaches from the invokable and raises StateChange; exceptions
 * from StateChange handlers are logged and swallowed. Termination and timeout callbacks must
 * arrive on the thread that constructed the invoker.
 */
using System;
using System.Threading;
using BuildingBlocksForThreadedDesigns.Extensions;
using HeartBeat;

namespace SipStack.Workflow
{
    public class AsyncInvoker : ITimeoutable
    {
        /// <summary>
        /// Thread id captured at construction; _validateThread compares callbacks against it.
        /// </summary>
        private int _mainThreadId;
        private AsyncInvocationState _state;
        private AsyncInvokerTerminationStatus _terminationStatus;
        private IAsyncInvokable _invokable;
        private ISynchronizedTimer _timer;
        /// <summary>
        /// Running total of the resolutions passed to Feedback, that is, elapsed time as the timer
        /// reports it; it is never reset.
        /// </summary>
        private TimeSpan _invocationTimeCounter;

        public event EventHandler<AsyncInvokerStateChangeEventArgs> StateChange;

        public event EventHandler<AsyncInvokerFeedbackEventArgs> Feedback;

        public void Invoke()
        {
            // A second Invoke, or an Invoke after termination, throws WorkflowBug here because the
            // state is no longer Initial.
            _validateState(AsyncInvocationState.Initial);
            _state = AsyncInvocationState.Executing;
            // Fired before the invokable starts, so listeners such as a sequence learn about the
            // current step before any termination event from it.
            _fireStateChange(new AsyncInvokerStateChangeEventArgs(AsyncInvocationState.Initial, AsyncInvocationState.Executing, String.Empty));

            try
            {
                // Subscribed before Invoke so that a termination raised synchronously inside
                // Invoke is still handled.
                _invokable.InvocationTerminated += _handleInvocableTerminated;
                // TimeSpan.MaxValue means no timeout: no timer is scheduled, so only the
                // invokable's own termination event or Abort ends the invocation.
                if (_invokable.Timeout != TimeSpan.MaxValue)
                {
                    _timer.Schedule(_invokable.Timeout, this);
                }

                _invokable.Invoke();
            }
            catch (Exception ex)
            {
                // A throwing Invoke becomes a Failure termination: the timer and the subscription
                // are undone first, then StateChange carries the exception message as its reason.
                _timer.Unschedule(this, false);
                _invokable.InvocationTerminated -= _handleInvocableTerminated;

                Logging.LogServices.Log.EnqueueErrorMessage("Invocable \"{0}\" raised an exception unpon invocation: {1}", _invokable.Name, ex);

                _terminationStatus = AsyncInvokerTerminationStatus.Failure;
                var old_state = _state;
                _state = AsyncInvocationState.Terminated;
                _fireStateChange(new AsyncInvokerStateChangeEventArgs(old_state, AsyncInvocationState.Terminated, ex.Message));
            }
        }

        public AsyncInvokerTerminationStatus TerminationStatus
        {
            get { return _terminationStatus; }
        }

        public AsyncInvocationState State
        {
            get { return _state; }
        }

        public IAsyncInvokable Invokable
        {
            get { return _invokable; }
        }

        private void _validateThread()
        {
            // Guards the callbacks that change state; the invoker has no locking, so it relies on
            // every such callback arriving on its constructing thread.
            if (Thread.CurrentThread.ManagedThreadId != _mainThreadId)
            {
                throw new InvalidOperationException("The operation is delivered on an invalid thread!");
            }
        }

        private void _validateState(AsyncInvocationState valid_state)
        {
            if (_state != valid_state)
            {
                var err = String.Format("Invoker \"{0}\" has encountered a bug! The current workflow state is {1} while the expected state is {2}.",
                    _invokable.Name, _state, valid_state);
                Logging.LogServices.Log.EnqueueErrorMessage(err);

                throw new WorkflowBug(err);
            }
        }

        private void _fireStateChange(AsyncInvokerStateChangeEventArgs args)
        {
            // Handler exceptions are logged, not rethrown, so a faulty listener cannot undo the
            // state transition already made.
            try
            {
                if (StateChange != null)
                {
                    StateChange(this, args);
                }
            }
            catch (Exception ex)
            {
                Logging.LogServices.Log.EnqueueErrorMessage(
                    "Invoker \"{0}\" handled an exception raised in a StateChange handler. Exception: {1}", 
                    _invokable.Name, ex);
            }
        }

        private void _handleInvocableTerminated(object sender, AsyncInvocationResultEventArgs e)
        {
            _validateThread();

            var old_state = _state;
            // Only an Executing invoker reacts; a notification that arrives after Abort, Timeout
            // or an earlier termination leaves state and status unchanged.
            if (_state == AsyncInvocationState.Executing)
            {
                _state = AsyncInvocationState.Terminated;
                _timer.Unschedule(this, false);
                _invokable.InvocationTerminated -= _handleInvocableTerminated;
                // IsTerminal marks a failed outcome; any other termination counts as Success.
                if (e.IsTerminal)
                {
                    _terminationStatus = AsyncInvokerTerminationStatus.Failure;
                }
                else
                {
                    _terminationStatus = AsyncInvokerTerminationStatus.Success;
                }
                _fireStateChange(new AsyncInvokerStateChangeEventArgs(old_state, AsyncInvocationState.Terminated, e.Reason));
            }
        }

        public void Cancel()
        {
            // Cancel only asks the invokable to stop, and is ignored unless Executing; the state
            // changes later, when the invokable raises InvocationTerminated.
            if (_state == AsyncInvocationState.Executing)
            {
                _invokable.Cancel();
            }
        }

        public void Abort()
        {
            // Unlike Cancel, Abort terminates synchronously with status Aborted; the invokable is
            // unsubscribed before HandleAbort, so any termination event it raises while aborting
            // is not seen here.
            if (_state == AsyncInvocationState.Executing)
            {
                _state = AsyncInvocationState.Terminated;
                _timer.Unschedule(this, false);
                _invokable.InvocationTerminated -= _handleInvocableTerminated;
                _terminationStatus = AsyncInvokerTerminationStatus.Aborted;
                _fireStateChange(new AsyncInvokerStateChangeEventArgs(AsyncInvocationState.Executing, AsyncInvocationState.Terminated, "Aborted"));
                // HandleAbort runs after StateChange, so listeners see the Aborted outcome before
                // the invokable is told to abort.
                _invokable.HandleAbort();
            }
        }

        bool ITimeoutable.IsOneShot
        {
            get { return true; }
        }

        void ITimeoutable.Timeout()
        {
            _validateThread();
            // Timeout is valid only while Executing; a timer firing in any other state throws
            // WorkflowBug.
            _validateState(AsyncInvocationState.Executing);
            
            // When the invokable disregards timeouts, nothing changes and the invocation stays
            // Executing.
            if (!_invokable.DisregardTimeout)
            {
                _state = AsyncInvocationState.Terminated;
                _terminationStatus = AsyncInvokerTerminationStatus.Timeout;
                // The state is already Terminated and the handler is detached before HandleTimeout
                // runs, so a termination event raised inside it cannot change the Timeout status.
                _invokable.InvocationTerminated -= _handleInvocableTerminated;

                // Exceptions from HandleTimeout are logged so that StateChange still fires.
                try
                {
                    _invokable.HandleTimeout();
                }
                catch (Exception ex)
                {
                    Logging.LogServices.Log.EnqueueErrorMessage(
                        "Invoker \"{0}\" handled an exception raised by HandleTimeout. Exception: {1}",
                        _invokable.Name, ex);
                }

                _fireStateChange(new AsyncInvokerStateChangeEventArgs(AsyncInvocationState.Executing, AsyncInvocationState.Terminated, "Time-out"));
            }
        }

        void ITimeoutable.Feedback(TimeSpan resolution)
        {
            // Example: three calls with a 100 ms resolution leave the counter at 300 ms, which is
            // passed to listeners along with the invokable's Timeout.
            _invocationTimeCounter += resolution;
            if (Feedback != null)
            {
                // The args constructor rejects a non-positive duration or timeout; that exception
                // is thrown inside this try and is only logged.
                try
                {
                    Feedback(this, new AsyncInvokerFeedbackEventArgs(_invocationTimeCounter, _invokable.Timeout));
                }
                catch (Exception ex)
                {
                    Logging.LogServices.Log.EnqueueErrorMessage(
                        "Invoker \"{0}\" handled an exception raised in a Feedback handler. Exception: {1}",
                        _invokable.Name, ex);
                }
            }
        }

        public AsyncInvoker(ISynchronizedTimer timer, IAsyncInvokable invokable)
        {
            // The constructing thread becomes the only thread allowed to deliver termination and
            // timeout callbacks.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            _state = AsyncInvocationState.Initial;
            // Stays Unavailable until the invocation terminates.
            _terminationStatus = AsyncInvokerTerminationStatus.Unavailable;
            _invokable = invokable;
            _timer = timer;
        }
    }
}
