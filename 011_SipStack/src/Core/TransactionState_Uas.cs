namespace SipStack.Core
{
    /// <summary>
    /// The Confirmed values record how a server INVITE transaction ended before Terminated.
    /// </summary>
    public enum UasTransactionState_Invite
    {
        Proceeding, // 1xx responses where sent
        Completed, // Error >= 300 was issued and ACK is expected
        Confirmed_Success, // Final == 2xx
        /// <summary>
        /// No ACK arrived.
        /// </summary>
        Confirmed_NoAck,
        Confirmed_Error, // No ACK and Final >= 300
        Confirmed_CancelledByRemoteParty,
        Confirmed_CancelledLocally,
        Terminated
    }

    public enum UasTransactionState_NonInvite
    {
        Completed,
        Terminated
    }
}
