/*
 * Picks a button caption from three bound values: the first value if it is a non-empty string,
 * else the second, else the third.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BelroTra.Views.ControllerSpecific;

internal class LabelSelector : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        string label = values[0] as string;
        if (!string.IsNullOrEmpty(label)) return label;

        string defaultLabel = values[1] as string;
        if (!string.IsNullOrEmpty(defaultLabel)) return defaultLabel;

        // A third value that is null or not a string gives an empty caption rather than null.
        return values[2] as string ?? string.Empty;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
