/*
 * Code-behind for a WPF user control; its constructor calls InitializeComponent to load the
 * XAML-defined content, and the class adds no other logic.
 */
using System.Windows;
using System.Windows.Controls;
using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for WaitForAnswerEventFactoryView.xaml
    /// </summary>
    public partial class WaitForAnswerEventFactoryView : UserControl
    {
        public WaitForAnswerEventFactoryView()
        {
            InitializeComponent();
        }
    }
}
