namespace SipStack.Core
{
    /// <summary>
    /// Outcome of a client transaction; challenged and other failures are kept apart.
    /// </summary>
    public enum UacTransactionState
    {
        TryingOrCalling,
        Proceeding,
        CompletedSuccessfully,
        CompletedUnsuccessfully_AuthenticationChallenged,
        CompletedUnsuccessfully_Other,
        Terminated,

        // The names the dialogs use for "no progress yet": the state a new transaction starts in.
        NotSet = TryingOrCalling,
        Created = TryingOrCalling
    }
}
