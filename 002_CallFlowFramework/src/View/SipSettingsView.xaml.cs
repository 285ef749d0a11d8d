using System.Windows;
using System.Windows.Controls;

using CallFlowFramework.ViewModel.TelephonySettings;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for SipSettingsView.xaml
    /// </summary>
    public partial class SipSettingsView : UserControl
    {
        public SipSettingsView()
        {
            InitializeComponent();
        }

        #region UI Event Handlers.

        private void HandlePasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            //
            // Update the view-model with the password only if the MVVM architecture will not be 
            // violated. I.e., the view-model makes itself visible to the view as a data context only
            // as an instance of the SipSettingsViewModel class.
            //
            SipSettingsViewModel viewModel = this.DataContext as SipSettingsViewModel;
            // PasswordBox.Password cannot be bound, so it is copied by hand. The flag stops the
            // copy made from the view model from being written straight back.
            if (viewModel != null && !_passwordChangedFromViewModel)
                viewModel.Password = passwordBox.Password;
        }

        // We need to toggle the property below, and it is not exported to the view, by design.
        private bool _passwordChangedFromViewModel = false;
        /// <summary>
        /// Loads the password from a newly set view model into the box. The flag is set around the
        /// assignment because PasswordChanged fires during it. Any other kind of data context
        /// leaves the box unchanged.
        /// </summary>
        private void HandleThisDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SipSettingsViewModel viewModel = this.DataContext as SipSettingsViewModel;
            if (viewModel != null)
            {
                _passwordChangedFromViewModel = true;
                passwordBox.Password = viewModel.Password;
                _passwordChangedFromViewModel = false;
            }
        }

        #endregion UI Event Handlers.
    }
}
