/*
 * Maps a button's pressed state to an opacity: 0.2 when not pressed, and 0.7 when pressed with no
 * second value. When a second value is present, a pressed button gets 1.0 if that first-button
 * flag is true and 0.4 otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BelroTra.Views.ControllerSpecific;

[Obsolete]
internal class OpacityCalculator : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        bool? buttonPressed = values[0] as bool?;
        // A missing or non-boolean pressed value counts as not pressed.
        if (!buttonPressed.HasValue || !buttonPressed.Value) return 0.2;

        if (values.Length < 2) return 0.7;

        bool? firstButtonPressed = values[1] as bool?;
        if (firstButtonPressed.HasValue && firstButtonPressed.Value) return 1.0;
        return 0.4;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
