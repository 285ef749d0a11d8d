/*
 * Code-behind for a WPF user control with no behaviour of its own; the constructor only builds its
 * XAML content via InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for UnholdActionFactoryView.xaml
    /// </summary>
    public partial class UnholdActionFactoryView : UserControl
    {

        public UnholdActionFactoryView()
        {
            InitializeComponent();
        }
    }
}
