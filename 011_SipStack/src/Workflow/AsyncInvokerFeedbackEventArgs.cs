/*
 * Immutable progress report for AsyncInvoker.Feedback listeners: elapsed invocation time and the
 * configured timeout, both required to be positive.
 */
using System;

namespace SipStack.Workflow
{
    public class AsyncInvokerFeedbackEventArgs : EventArgs
    {
        private TimeSpan _invocationDuration;
        private TimeSpan _invocationTimeout;

        public TimeSpan InvocationDuration
        {
            get { return _invocationDuration; }
        }

        public TimeSpan InvocationTimeout
        {
            get { return _invocationTimeout; }
        }

        public AsyncInvokerFeedbackEventArgs(TimeSpan duration, TimeSpan timeout)
        {
            var duration_ms = duration.TotalMilliseconds;
            // Zero or negative durations are rejected; for example, a first feedback with zero
            // resolution throws ArgumentException.
            if (duration_ms <= Double.Epsilon)
            {
                throw new ArgumentException("duration must match a positive number but was " + duration_ms + " (in seconds)!");
            }

            var timeout_ms = timeout.TotalMilliseconds;
            // The timeout must also be positive; TimeSpan.MaxValue, which means no timeout,
            // passes.
            if (timeout_ms <= Double.Epsilon)
            {
                throw new ArgumentException("timeout must match a positive number but was " + timeout_ms + " (in seconds)!");
            }

            _invocationDuration = duration;
            _invocationTimeout = timeout;
        }
    }
}
