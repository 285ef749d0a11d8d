/*
 * Code-behind for a WPF user control with no logic beyond the constructor's InitializeComponent
 * call, which builds the XAML-declared content.
 */
using System.Windows;
using System.Windows.Controls;
using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for RegisterActionFactoryView.xaml
    /// </summary>
    public partial class RegisterActionFactoryView : UserControl
    {

        public RegisterActionFactoryView()
        {
            InitializeComponent();
        }
    }
}
