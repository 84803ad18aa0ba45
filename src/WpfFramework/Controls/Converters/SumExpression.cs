/*
 * Multi-binding converter that adds its inputs as doubles and returns the sum in the target type.
 */
using System;
using System.Windows;
using System.Windows.Data;
using WpfFramework.Utilities;

namespace WpfFramework.Controls.Converters
{
    internal class SumExpression : IMultiValueConverter
    {
        public SumExpression()
        { }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double result = 0.0;
            // An empty array sums to 0 and a null input adds 0; each input's conversion sits
            // outside the try, so a failure there propagates.
            foreach (object o in values)
            {
                result += System.Convert.ToDouble(o, culture);
            }

            try
            {
                // E.g. inputs 2 and "3.5" with a string target give "5.5" under an invariant
                // culture; a sum that can't become the target type gives UnsetValue.
                return System.Convert.ChangeType(result, targetType, culture);
            }
            catch (Exception)
            {
                return DependencyProperty.UnsetValue;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // An empty array means nothing is written back to the sources.
            return Array.Empty<object>();
        }
    }
}
