/*
 * Chains AsyncInvokers so that each one starts only after the previous one has terminated with
 * Success. OnInvoke starts the first invoker, and the StateChange handler then starts each next
 * one. The sequence reports success after the last step succeeds, or failure with that step's
 * reason as soon as any step ends otherwise. Cancel and abort are forwarded to the step that is
 * currently executing.
 */
using System;
using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace SipStack.Workflow
{
    public class AsyncInvokerSequence : AsyncInvokerSequenceBase
    {
        public event EventHandler<RefEventArgs<AsyncInvoker>> InvokerExecuted;

        /// <summary>
        /// Last invoker that reported Executing; cancel and abort target it.
        /// </summary>
        private AsyncInvoker _currentInvoker;

        private void _handleInvokerStateChange(object sender, AsyncInvokerStateChangeEventArgs e)
        {
            var invoker = sender as AsyncInvoker;
            if (e.NewState == AsyncInvocationState.Executing)
            {
                _currentInvoker = invoker;
                InvokerExecuted.Raise(this, new RefEventArgs<AsyncInvoker>(invoker));
            }

            if (invoker.State == AsyncInvocationState.Terminated)
            {
                invoker.StateChange -= _handleInvokerStateChange;
                if (invoker.TerminationStatus == AsyncInvokerTerminationStatus.Success)
                {
                    // Add forbids duplicates, so IndexOf finds this step uniquely. Example: with
                    // steps A, B and C, A succeeding starts B, and C succeeding ends the sequence
                    // with success.
                    var index = InnerList.IndexOf(invoker);
                    if (index == InnerList.Count - 1)
                    {
                        bool success = invoker.TerminationStatus == AsyncInvokerTerminationStatus.Success;
                        FireInvocationTerminated(success, String.Empty);
                    }
                    else
                    {
                        // The next step is invoked from within this handler, on the thread that
                        // delivered the previous step's termination.
                        invoker = InnerList[index + 1];
                        invoker.StateChange += _handleInvokerStateChange;
                        invoker.Invoke();
                    }
                }
                else
                {
                    FireInvocationTerminated(false, e.Reason);
                }
            }
        }

        protected override void OnCancel()
        {
            if (_currentInvoker != null)
            {
                _currentInvoker.Cancel();
            }
        }

        protected override void OnHandleAbort()
        {
            if (_currentInvoker != null)
            {
                _currentInvoker.Abort();
            }
        }

        protected override void OnInvoke()
        {
            // An empty sequence makes this indexer throw ArgumentOutOfRangeException.
            var invoker = InnerList[0];
            invoker.StateChange += _handleInvokerStateChange;
            invoker.Invoke();
        }

        protected override void OnHandleTimeout()
        {
            // Each unfinished step is detached and its invokable is told about the timeout
            // directly, bypassing its invoker; the sequence then fails with the reason Time-out.
            foreach (var item in InnerList)
            {
                if (item.State != AsyncInvocationState.Terminated)
                {
                    item.StateChange -= _handleInvokerStateChange;
                    item.Invokable.HandleTimeout();
                }
            }

            FireInvocationTerminated(false, "Time-out");
        }
        

        public AsyncInvokerSequence(string name, TimeSpan timeout)
            : base(name, timeout)
        {
        }
    }
}
