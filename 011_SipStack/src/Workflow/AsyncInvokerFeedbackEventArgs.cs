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

        /// <summary>
        /// Both values must be strictly positive, and a zero elapsed time is rejected.
        /// </summary>
        public AsyncInvokerFeedbackEventArgs(TimeSpan duration, TimeSpan timeout)
        {
            var durs = duration.TotalMilliseconds;
            if (durs <= Double.Epsilon)
            {
                throw new ArgumentException("duration must match a positive number but was " + durs + " (in seconds)!");
            }

            var tos = timeout.TotalMilliseconds;
            if (tos <= Double.Epsilon)
            {
                throw new ArgumentException("timeout must match a positive number but was " + tos + " (in seconds)!");
            }

            _invocationDuration = duration;
            _invocationTimeout = timeout;
        }
    }
}
