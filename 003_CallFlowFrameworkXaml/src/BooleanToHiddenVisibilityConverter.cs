/*
 * Maps true to Visible and everything else to Hidden, which keeps the element's layout space
 * reserved, unlike the Collapsed variant. As a markup extension it hands out one shared instance.
 */
using System;
using System.Globalization;
using System.Windows;

namespace CallFlowFramework.Xaml
{
    public class BooleanToHiddenVisibilityConverter : ConverterMarkupExtension<BooleanToHiddenVisibilityConverter> {
        public BooleanToHiddenVisibilityConverter() {}

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Any value that is not a boxed true, including null, stays false and yields Hidden.
            bool isVisible = false;

            if (value is bool)
                isVisible = (bool)value;
            else if (value is bool?) {
                bool? tmp = (bool?)value;
                isVisible = tmp.HasValue ? tmp.Value : false;
            }
            return isVisible ? Visibility.Visible : Visibility.Hidden;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
