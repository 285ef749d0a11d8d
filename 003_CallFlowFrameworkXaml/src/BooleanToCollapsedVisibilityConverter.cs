/*
 * Maps a boolean to Visible when true and to Collapsed otherwise, so a hidden element gives up its
 * layout space. XAML can use it directly as a markup extension, and every use shares one cached
 * instance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace CallFlowFramework.Xaml
{
    public class BooleanToCollapsedVisibilityConverter : ConverterMarkupExtension<BooleanToCollapsedVisibilityConverter> {
        public BooleanToCollapsedVisibilityConverter() {}
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Starts false, so null, false and any non-boolean value all end as Collapsed;
            // parameter and culture are ignored.
            bool isVisible = false;

            if (value is bool)
                isVisible = (bool)value;
            else if (value is bool?) {
                bool? tmp = (bool?)value;
                isVisible = tmp.HasValue ? tmp.Value : false;
            }
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new System.Exception("The method or operation is not implemented.");
        }
    }
}
