/*
 * Code-behind for a WPF user control whose constructor only loads its XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for SkinnySettingsView.xaml
    /// </summary>
    public partial class SkinnySettingsView : UserControl
    {

        public SkinnySettingsView()
        {
            InitializeComponent();
        }
    }
}
