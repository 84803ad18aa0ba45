/*
 * Converter that tests whether the bound value's runtime type can be assigned to a given type; it
 * is one-way.
 */
using System;
using System.Windows.Data;

namespace WpfFramework.Controls.Converters
{
    internal class ImplementsTypeConverter : BoolConverterBase, IValueConverter
    {
        public ImplementsTypeConverter()
        { }

        public Type Type { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A Type passed as ConverterParameter wins over the Type property; with neither, it
            // throws.
            Type? type = parameter as Type ?? Type ?? throw new InvalidOperationException();
            // A null value gives a null runtime type, which IsAssignableFrom reports as false;
            // e.g. Type IEnumerable with a List<int> value gives true.
            bool result = type.IsAssignableFrom(value?.GetType());

            return ConvertHelper(result, targetType);
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
