/*
 * Code-behind for a WPF user control whose only work is the constructor's InitializeComponent
 * call, which builds the content declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for HoldActionFactoryView.xaml
    /// </summary>
    public partial class HoldActionFactoryView : UserControl
    {

        public HoldActionFactoryView()
        {
            InitializeComponent();
        }
    }
}
