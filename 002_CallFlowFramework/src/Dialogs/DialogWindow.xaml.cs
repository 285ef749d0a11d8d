using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CallFlowFramework.Dialogs
{
    /// <summary>
    /// View for the dialog window.
    /// </summary>
    public partial class DialogWindow : Window
    {
        /// <summary>
        /// Creates a new DialogWindow instance.
        /// </summary>
        internal DialogWindow()
        {
            // The handlers wired here keep the view model's close request and the window's own
            // Closing in step; see HandleThisClosing and HandleModelCloseRequested.
            InitializeComponent();
            //wire to code to track whether close was selected
            Closing += HandleThisClosing;
            //track close requests of the view model
            DataContextChanged += HandleDataContextChanged;
        }

        /// <summary>
        /// Rebase on datacontext changes of host
        /// </summary>
        private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribe from the previous view model so a replaced context can no longer close
            // this window.
            var oldVm = (e.OldValue as ClosableViewModel);
            if (oldVm != null)
                oldVm.CloseRequested -= HandleModelCloseRequested;

            var vm = (e.NewValue as ClosableViewModel);
            if (vm != null)
                vm.CloseRequested += HandleModelCloseRequested;
        }

        /// <summary>
        /// Every close not started by the view model is cancelled and turned into the view model's
        /// cancel command, so the view model decides whether the dialog really closes.
        /// </summary>
        private void HandleThisClosing(object sender, CancelEventArgs e)
        {
            //trap this in case user cancel modal to manually close
            e.Cancel = true;
            // Deferred so the cancel command runs after the Closing event has finished rather than
            // re-entering it.
            Dispatcher.BeginInvoke((Action) (() =>
            {
                var context = DataContext as IDialogViewModel;
                if (context != null)
                    context.CancelCommand.Execute(null);
            }));
        }

        /// <summary>
        /// Close (X) handler
        /// </summary>
        private void HandleSystemCommandCloseWindow(object sender, ExecutedRoutedEventArgs e)
        {
            var model = DataContext as IDialogViewModel;
            if (model != null)
                model.CancelCommand.Execute(null);
        }

        /// <summary>
        /// Auto close handler.
        /// </summary>
        private void HandleModelCloseRequested(object sender, EventArgs e)
        {
            //unwire closing event since you only want to call close once this 
            //window gets closed and not canceled
            Closing -= HandleThisClosing;

            //call close
            Close();
        }

        /// <summary>
        /// Unwire events.
        /// </summary>
        private void Cleanup()
        {
            //unwire VM event
            var dataContext = DataContext as ClosableViewModel;
            if (dataContext != null) dataContext.CloseRequested -= HandleModelCloseRequested;
        }

        /// <summary>
        /// Size to content when rendered.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            HandleSizeToContent();
        }

        /// <summary>
        /// Centers the dialog over the main window once layout has produced ActualWidth and
        /// ActualHeight.
        /// </summary>
        private void HandleSizeToContent()
        {
            //wait to resize till after window rendered and size calculated
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action) (() =>
            {
                //change our size to fit content
                SizeToContent = SizeToContent.WidthAndHeight;

                //hunt for main window to center over
                var app = Application.Current;
                // Assumes Application.Current and its MainWindow exist; with no main window this
                // throws.
                var main = app.MainWindow;

                //center
                Left = main.Left + (main.Width - ActualWidth)/2; //don't use SizeToContent.Width since it is not computed yet
                // Example: main window at Top 100 with Height 600 and dialog ActualHeight 200
                // gives Top = 100 + (600 - 200)/2 = 300.
                Top = main.Top + (main.Height - ActualHeight)/2;
            }));
        }
    }
}
