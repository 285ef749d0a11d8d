/*
 * Lets each value converter also serve as its own XAML markup extension, which returns a single
 * lazily created instance of T instead of a new converter for each use.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace CallFlowFramework.Xaml
{
    public abstract class ConverterMarkupExtension<T> : MarkupExtension, IValueConverter where T : class, new() {
        /// <summary>
        /// Static per closed generic type, so each derived converter class keeps its own separate
        /// cached instance.
        /// </summary>
        private static T converter = null;
	
	    public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
		
        public ConverterMarkupExtension() {}
	    public override object ProvideValue(IServiceProvider serviceProvider) {
		    return converter = (converter == null ? new T() : converter);
	    }
    }
}
