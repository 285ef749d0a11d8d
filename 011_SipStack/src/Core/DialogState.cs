/*
 * Dialog lifecycle: unestablished, early, confirmed, then terminated.
 */
namespace SipStack.Core
{
    public enum DialogState
    {
        Unestablished,
        Early,
        Confirmed,
        Terminated
    }
}
