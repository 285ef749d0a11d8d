/*
 * Code-behind for a WPF user control; the constructor loads its XAML content via
 * InitializeComponent and does nothing else.
 */
using System.Windows;
using System.Windows.Controls;

using CallFlowFramework.ViewModel;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for RecordFileView.xaml
    /// </summary>
    public partial class RecordFileView : UserControl
    {
        public RecordFileView()
        {
            InitializeComponent();
        }
    }
}
