/*
 * Converter that shows an enum value as its description text for string targets only; it is
 * one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using WpfFramework.Utilities;

namespace WpfFramework.Controls.Converters
{
    internal class EnumToDescription : IValueConverter
    {
        public EnumToDescription()
        { }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-string target or a non-enum value yields UnsetValue, so the binding falls back
            // to its FallbackValue.
            if (targetType == typeof(string))
            {
                if (value is Enum e)
                {
                    return e.ToDescriptionString();
                }
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
