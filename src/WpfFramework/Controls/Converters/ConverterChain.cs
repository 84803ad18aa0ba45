/*
 * Converter that pipes a value through its list of converters in order.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Linq;
using System.Globalization;
using System;

namespace WpfFramework.Controls.Converters
{
    public class ConverterChain : List<IValueConverter>, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Each converter gets the previous output with the same targetType, parameter and
            // culture; for [A, B] the result is B(A(value)), and an empty chain returns the value
            // unchanged.
            return this.Aggregate(value, (current, converter) => converter.Convert(current, targetType, parameter, culture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
