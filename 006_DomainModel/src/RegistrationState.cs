namespace DomainModel
{
	/// <summary>
	/// Member order fixes the numeric values; Failed and Removed are distinct end states.
	/// </summary>
	public enum RegistrationState
	{
		Inactive,
		Pending,
		Failed,
		Removed,
		Active
	}
}
