/*
 * States of an INVITE session, separating inbound, outbound and redirecting setup and pending
 * target refreshes by direction.
 */
namespace SipStack.Core.Dialogs
{
    public enum InviteSessionState
    {
        Unestablished,
        Establishing_Inbound,
        Establishing_Outbound,
        Establishing_Redirecting,
        Established_Idle,
        TargetRefreshPending_Inbound,
        TargetRefreshPending_Outbound,
        CancelOrByePending,
        ByePending,
        Terminated
    }
}
