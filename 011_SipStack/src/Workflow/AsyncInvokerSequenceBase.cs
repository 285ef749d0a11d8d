/*
 * Base for composite invokables built from a list of AsyncInvokers. It implements IAsyncInvokable,
 * tracks whether an invocation is running, and routes Invoke, HandleTimeout, Cancel and
 * HandleAbort to subclass hooks. Subclasses report the outcome through FireInvocationTerminated,
 * which clears the running flag.
 */
using System;
using System.Collections.Generic;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;

namespace SipStack.Workflow
{
    public abstract class AsyncInvokerSequenceBase : IAsyncInvokable
    {
        public event EventHandler<AsyncInvocationResultEventArgs> InvocationTerminated;

        private List<AsyncInvoker> _innerList;
        private bool _isInvoking;
        private string _name;

        protected abstract void OnInvoke();

        protected abstract void OnHandleTimeout();

        protected abstract void OnCancel();

        protected abstract void OnHandleAbort();

        protected void FireInvocationTerminated(bool success, string failure_reason)
        {
            // Cleared before notifying, so any later Cancel or HandleAbort becomes a no-op.
            _isInvoking = false;
            if (InvocationTerminated != null)
            {
                try
                {
                    // The first argument is the negated success flag.
                    InvocationTerminated(this, new AsyncInvocationResultEventArgs(!success, failure_reason));
                }
                catch (Exception ex)
                {
                    Logging.LogServices.Log.EnqueueErrorMessage(
                        "Sequence \"{0}\": error while firing InvocationTerminated. Error message: {1}", _name, ex);
                }
            }
        }

        protected List<AsyncInvoker> InnerList
        {
            get { return _innerList; }
        }

        /// <summary>
        /// Defaults to false, so an enclosing invoker applies Timeout.
        /// </summary>
        public bool DisregardTimeout { get; set; }

        public void Add(AsyncInvoker item)
        {
            // Duplicates are rejected by reference, because a subclass that locates steps with
            // IndexOf depends on each one appearing once.
            if (_innerList.Contains(item))
            {
                throw new InvalidOperationException("Sequence \"" + _name + "\": item is already in the sequence!");
            }

            _innerList.Add(item);
        }

        public string Name
        {
            get { return _name; }
        }

        public void Invoke()
        {
            _isInvoking = true;
            OnInvoke();
        }

        public void HandleTimeout()
        {
            // Not gated by the running flag, unlike Cancel and HandleAbort.
            OnHandleTimeout();
        }

        public TimeSpan Timeout { get; private set; }

        public void Cancel()
        {
            if (_isInvoking)
            {
                OnCancel();
            }
        }

        public void HandleAbort()
        {
            if (_isInvoking)
            {
                OnHandleAbort();
            }
        }

        public AsyncInvokerSequenceBase(string name, TimeSpan timeout)
        {
            _name = name;
            _innerList = new List<AsyncInvoker>();
            Timeout = timeout;
        }
    }
}
