/*
 * Code-behind for a WPF user control whose constructor only calls InitializeComponent, building
 * the content declared in the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for WaitForCallEventFactoryView.xaml
    /// </summary>
    public partial class WaitForCallEventFactoryView : UserControl
    {
        public WaitForCallEventFactoryView()
        {
            InitializeComponent();
        }
    }
}
