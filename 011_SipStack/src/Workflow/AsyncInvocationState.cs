/*
 * Invoker lifecycle: Initial until Invoke, then Executing, then Terminated.
 */
namespace SipStack.Workflow
{
    public enum AsyncInvocationState
    {
        Initial,
        Executing,
        Terminated
    }
}
