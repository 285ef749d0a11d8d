/*
 * Code-behind for a WPF user control whose constructor just calls InitializeComponent to build the
 * markup-defined content, with no further behaviour.
 */
using System.Windows;
using System.Windows.Controls;

using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for AnswerActionFactoryView.xaml
    /// </summary>
    public partial class AnswerActionFactoryView : UserControl
    {
        public AnswerActionFactoryView()
        {
            InitializeComponent();
        }
    }
}
