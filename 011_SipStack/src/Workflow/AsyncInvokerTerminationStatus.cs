/*
 * Outcome of an invocation; Unavailable until the invoker terminates.
 */
namespace SipStack.Workflow
{
    public enum AsyncInvokerTerminationStatus
    {
        Unavailable,
        Success,
        Timeout,
        Failure,
        Aborted
    }
}
