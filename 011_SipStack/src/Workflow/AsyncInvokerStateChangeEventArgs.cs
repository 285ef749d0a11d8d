/*
 * Immutable StateChange payload: old and new invoker state plus a reason, such as Aborted,
 * Time-out or an exception message.
 */
using System;

namespace SipStack.Workflow
{
    public class AsyncInvokerStateChangeEventArgs : EventArgs
    {
        public AsyncInvocationState OldState { get; private set; }
        public AsyncInvocationState NewState { get; private set; }
        public string Reason { get; private set; }

        public AsyncInvokerStateChangeEventArgs(AsyncInvocationState old_state, AsyncInvocationState new_state, string reason)
        {
            OldState = old_state;
            NewState = new_state;
            Reason = reason;
        }
    }
}
