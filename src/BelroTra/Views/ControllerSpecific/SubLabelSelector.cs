/*
 * One-way multi-value converter that returns the sub-label from the third bound value only when
 * the first or second value is a non-empty string, and an empty string otherwise. It expects at
 * least three values in that order.
 */
namespace BelroTra.Views.ControllerSpecific
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    internal class SubLabelSelector : IMultiValueConverter
    {
        public SubLabelSelector()
        {
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var typePlusName = values[0] as string;
            var name = values[1] as string;
            if (string.IsNullOrEmpty(typePlusName) && string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            else
            {
                // A third value that is not a string also yields an empty string.
                return values[2] as string ?? string.Empty;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
