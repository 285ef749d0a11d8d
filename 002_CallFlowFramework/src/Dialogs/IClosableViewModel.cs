using System;

namespace CallFlowFramework.Dialogs
{
	/// <summary>
	/// This interface should be exposed by all ViewModels who can be hosted in a generic
	/// ContentControl that can disclose to its container when it would like to be closed.
	/// </summary>
	public interface IClosableViewModel
	{
		/// <summary>
		/// Raised when the ViewModel wants its View to be closed.
		/// This event allows us to write source code than can host any instance of a ViewModel 
		/// in a generic ContentControl and know when to close the View.
		/// </summary>
		event EventHandler CloseRequested;
	}
}
