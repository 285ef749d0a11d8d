using System;

namespace SipStack.Workflow
{
    /// <summary>
    /// Outcome of one async step and whether more invocations can follow.
    /// </summary>
    public class AsyncInvocationResultEventArgs : EventArgs
    {
        /// <summary>
        /// Indicates that the operation failed
        /// and no additional invocations are possible
        /// </summary>
        public bool IsTerminal { get; private set; }
        /// <summary>
        /// Human-readable description of the invocation result
        /// </summary>
        public string Reason { get; private set; }

        public AsyncInvocationResultEventArgs(bool is_terminal, string reason)
        {
            IsTerminal = is_terminal;
            Reason = reason;
        }
    }
}
