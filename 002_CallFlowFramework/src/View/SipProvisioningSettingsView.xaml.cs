/*
 * Code-behind for a WPF user control; its constructor only calls InitializeComponent to load the
 * content declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for SipProvisioningSettingsView.xaml
    /// </summary>
    public partial class SipProvisioningSettingsView : UserControl
    {
        public SipProvisioningSettingsView()
        {
            InitializeComponent();
        }
    }
}
