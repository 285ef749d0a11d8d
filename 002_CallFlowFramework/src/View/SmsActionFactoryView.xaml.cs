/*
 * Code-behind for a WPF user control; the constructor builds the markup content through
 * InitializeComponent and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for SmsActionFactoryView.xaml
    /// </summary>
    public partial class SmsActionFactoryView : UserControl
    {

        public SmsActionFactoryView()
        {
            InitializeComponent();
        }
    }
}
