/*
 * One-way binding converter that turns a StatusLevel into a short text glyph for status display.
 * Non-StatusLevel values pass through unchanged, and ConvertBack returns Binding.DoNothing so the
 * source is never updated.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;


namespace BelroTra;

internal class StatusLevelToIcon : IValueConverter
{
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Required by interface")]
    [SuppressMessage("ReSharper", "RedundantNameQualifier", Justification = "BCL has name collision")]
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ViewModels.StatusLevel status)
        {
            // Message, Warning and Error each map to a fixed string; any other level yields an
            // empty string, so no glyph is shown.
            return status switch
            {
                ViewModels.StatusLevel.Message => "\u00AD\u00AD¡",
                ViewModels.StatusLevel.Warning => "!",
                ViewModels.StatusLevel.Error => "X",

                _ => string.Empty
            };
        }

        return value;
    }


    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Required by interface")]
    [SuppressMessage("ReSharper", "RedundantNameQualifier", Justification = "BCL has name collision")]
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;


}
