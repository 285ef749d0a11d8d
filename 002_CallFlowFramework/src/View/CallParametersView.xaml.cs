/*
 * Code-behind for a WPF user control; its constructor only loads the XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for CallParametersView.xaml
    /// </summary>
    public partial class CallParametersView : UserControl
    {
        public CallParametersView()
        {
            InitializeComponent();
        }
    }
}
