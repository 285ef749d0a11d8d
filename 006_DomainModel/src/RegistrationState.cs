namespace DomainModel
{
	/// <summary>
	/// Member order fixes the numeric values; Failed and Removed are distinct end states.
	/// The names the stacks and the call-flow nodes use for the same state are aliases of it.
	/// </summary>
	public enum RegistrationState
	{
		Inactive,
		Pending,
		Failed,
		Removed,
		Active,
		Unregistering,

		Unregistered = Inactive,
		NotRegistered = Pending,
		Registering = Pending,
		InProgress = Pending,
		Registered = Active,
		LeaveInProgress = Unregistering
	}
}
