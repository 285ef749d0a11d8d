using System.Windows.Input;

namespace CallFlowFramework.Dialogs
{
	/// <summary>
	/// The common interface for anything dialog based, so they can be called uniformly.
	/// </summary>
	public interface IDialogViewModel : IClosableViewModel
	{
        /// <summary>
        /// Perform the cancel action
        /// </summary>
		ICommand CancelCommand{ get; }
	}
}
