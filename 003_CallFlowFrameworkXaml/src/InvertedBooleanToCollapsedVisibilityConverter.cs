/*
 * Inverts the boolean mapping: true gives Collapsed and everything else gives Visible, which shows
 * an element only while a flag is off. It reuses one cached instance through the markup-extension
 * base.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace CallFlowFramework.Xaml
{
    public class InvertedBooleanToCollapsedVisibilityConverter : ConverterMarkupExtension<InvertedBooleanToCollapsedVisibilityConverter> {
        public InvertedBooleanToCollapsedVisibilityConverter() {}
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Defaults to false, so null or a non-boolean value counts as false and leaves the
            // element Visible rather than collapsed.
            bool isVisible = false;

            if (value is bool)
                isVisible = (bool)value;
            else if (value is bool?) {
                bool? tmp = (bool?)value;
                isVisible = tmp.HasValue ? tmp.Value : false;
            }
            
            return isVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new System.Exception("The method or operation is not implemented.");
        }
    }
}
