/*
 * Code-behind for a WPF user control; the only code is the constructor's InitializeComponent call,
 * which loads the XAML-declared content.
 */
using System.Windows;
using System.Windows.Controls;
using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for TalkActionFactoryView.xaml
    /// </summary>
    public partial class TalkActionFactoryView : UserControl
    {

        public TalkActionFactoryView()
        {
            InitializeComponent();
        }
    }
}
