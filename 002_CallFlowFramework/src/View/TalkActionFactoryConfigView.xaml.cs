/*
 * Code-behind for a WPF user control whose constructor just calls InitializeComponent; the content
 * it shows comes from the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for TalkActionFactoryConfigView.xaml
    /// </summary>
    public partial class TalkActionFactoryConfigView : UserControl
    {
        public TalkActionFactoryConfigView()
        {
            InitializeComponent();
        }
    }
}
