using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CallFlowFramework.View
{
    /// <summary>
    /// Interaction logic for CallFlowGraphView.xaml
    /// </summary>
    public partial class CallFlowGraphView : UserControl
    {

        public CallFlowGraphView()
        {
            // The dictionaries are merged before InitializeComponent so the resources the XAML
            // uses can be found while it loads. Application.Current must exist here, or this
            // throws.
            AddResourceDictionaries
                (
                  "pack://application:,,,/CallFlowFramework;component/Resources/Color.xaml",
                  "pack://application:,,,/CallFlowFramework;component/Resources/Brush.xaml",
                  "pack://application:,,,/CallFlowFramework;component/Resources/Geometry.xaml",
                  "pack://application:,,,/CallFlowFramework;component/Resources/Icon.xaml",
                  "pack://application:,,,/CallFlowFramework;component/Resources/TextBlock.xaml",
                  "pack://application:,,,/CallFlowFramework;component/Resources/Button.xaml",
                  "pack://application:,,,/CallFlowFramework;component/Resources/TextBox.xaml",
                  "pack://application:,,,/CallFlowFramework;component/Resources/ScrollBar.xaml",
                  "pack://application:,,,/CallFlowFramework;component/Resources/CheckBox.xaml"
                );
            InitializeComponent();
        }

        #region Private Methods.

        /// <summary>
        /// Add the resource dictionary specified by the string to the application's merged dictionaries.
        /// </summary>
        /// <param name="uris">One or more strings for use as URIs for resource dictionaries to merge.</param>
        private void AddResourceDictionaries(params string[] uris)
        {
            // Merge each of the resource dictionaries specified by the URI that was passed
            // as an argument into the application's resource dictionary.
            foreach (string uri in uris)
            {
                // A dictionary an earlier view already merged is not merged again.
                if (Application.Current.Resources.MergedDictionaries.Any(rd => rd.Source != null && rd.Source.OriginalString == uri))
                    continue;

                // Each URI gets its own dictionary, merged in the order given, so later
                // dictionaries can use keys from earlier ones.
                System.Windows.ResourceDictionary RD = new ResourceDictionary();
                RD.Source = new Uri(uri);

                Application.Current.Resources.MergedDictionaries.Add(RD);
            }
        }

        #endregion Private Methods.

        #region UI Event Handlers.

        /// <summary>
        /// Clicking the graph moves focus onto this control, so a text box that was holding
        /// keyboard focus loses it.
        /// </summary>
        private void HandleThisMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Focus();
        }

        #endregion UI Event Handlers.
    }
}
