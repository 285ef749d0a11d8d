/*
 * Shows each dialog view model modally in a new DialogWindow whose title combines the product name
 * and formatted version, and counts the dialogs currently open.
 */
using CallFlowFramework.Infrastructure;

namespace CallFlowFramework.Dialogs
{
    internal class DialogService : IDialogService
    {
        private readonly IApplicationInfo applicationInfo;
        private int openDialogCount = 0;

        public DialogService(IApplicationInfo applicationInfo)
        {
            this.applicationInfo = applicationInfo;
        }

        public void Show(IDialogViewModel dialogModel)
        {
            var dialog = new DialogWindow();
            dialog.Title = string.Format("{0} v{1}", applicationInfo.Product, applicationInfo.FormattedVersion);
            dialog.DataContext = dialogModel;

            // The count rises before ShowDialog blocks, and the finally block lowers it even if
            // the dialog throws, so a dialog opened from within another one brings it to 2.
            openDialogCount++;
            try
            {
                dialog.ShowDialog();
            }
            finally
            {
                openDialogCount--;
            }
        }

        public int OpenDialogCount
        {
            get { return openDialogCount; }
        }
    }
}
