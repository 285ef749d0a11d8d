/*
 * Code-behind for a WPF user control; the constructor only loads the XAML markup through
 * InitializeComponent and adds no logic.
 */
using System.Windows;
using System.Windows.Controls;

using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for ActionHelpView.xaml
    /// </summary>
    public partial class ActionHelpView : UserControl
    {
        public ActionHelpView()
        {
            InitializeComponent();
        }
    }
}
