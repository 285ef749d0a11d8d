/*
 * Contract for work that an AsyncInvoker drives: start it, observe its end through
 * InvocationTerminated, and react to timeout, cancel and abort.
 */
using System;

namespace SipStack.Workflow
{
    public interface IAsyncInvokable
    {
        bool DisregardTimeout { get; set; }
        TimeSpan Timeout { get; }
        string Name { get; }
        void Invoke();
        void HandleTimeout();
        event EventHandler<AsyncInvocationResultEventArgs> InvocationTerminated;
        void Cancel();
        void HandleAbort();
    }
}
