/*
 * One-way value converter that shows an object's Name when the object implements ISupportName, and
 * its ToString text otherwise.
 */
namespace BelroTra.Views.Components
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    using BelroTra.ViewModels.TreeStructure;

    internal class NameOrStringConverter : IValueConverter
    {
        public NameOrStringConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ISupportName supportName)
            {
                return supportName.Name;
            }
            else if (value?.ToString() is object result)
            {
                return result;
            }
            // Reached for a null value or a null ToString result, so the binding uses its fallback
            // value.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
