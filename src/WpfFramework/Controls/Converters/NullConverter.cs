/*
 * Converter that reports whether the bound value is non-null, through the shared boolean helper.
 */
using System;
using System.Windows.Data;

namespace WpfFramework.Controls.Converters
{
    internal class NullConverter : BoolConverterBase, IValueConverter
    {
        public NullConverter()
        { }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ConvertHelper(value != null, targetType);
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null is written back only when InvertResult is set and the helper accepts the
            // incoming value; otherwise the source is left unchanged.
            if (InvertResult && ConvertBackHelper(value))
            {
                return null;
            }

            return Binding.DoNothing;
        }
    }
}
