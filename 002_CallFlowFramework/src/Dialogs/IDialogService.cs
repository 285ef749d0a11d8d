namespace CallFlowFramework.Dialogs
{
	/// <summary>
	/// Pops up dialogs in the GUI thread to provide feedback and receive user input.
	/// </summary>
	public interface IDialogService
    {
        /// <summary>
        /// Show a dialog
        /// </summary>
        /// <param name="dialogModel"></param>
        void Show(IDialogViewModel dialogModel);

        /// <summary>
        /// Determine if there are any dialogs open, indicated by a non-zero count
        /// </summary>
        int OpenDialogCount { get; } 
    }
}
