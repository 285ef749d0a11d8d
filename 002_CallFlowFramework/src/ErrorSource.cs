using System;

namespace CallFlowFramework
{
	/// <summary>
	/// These are flavors of errors that I don't think can be
	/// combined into a single Exception type.
	/// </summary>
	public enum ErrorSource
	{
		/// <summary>
		/// Values are implicit (0, 1, 2), so inserting or reordering members renumbers the later
		/// ones.
		/// </summary>
		CurrentCallFlowNode,

		/// <summary>
		/// This indicates that the device went from active to not ready
		/// without us asking it to.
		/// </summary>
		CallFlowContext_RegistrationStateChangedUnexpectedly,

		/// <summary>
		/// A problem with the license.
		/// </summary>
		Licensing
	}
}
