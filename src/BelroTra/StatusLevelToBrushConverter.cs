/*
 * One-way binding converter that colors status entries. A StatusLevel value becomes a fixed brush,
 * while any other value is returned unchanged so the binding sees the raw input. ConvertBack
 * returns Binding.DoNothing, so a two-way binding never writes back to the source.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;


namespace BelroTra;


/// <summary>
/// Map StatusLevel enum to associated brush.
/// </summary>
internal class StatusLevelToBrushConverter : IValueConverter
{


    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Required by interface")]
    [SuppressMessage("ReSharper", "RedundantNameQualifier", Justification = "BCL has name collision")]
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ViewModels.StatusLevel status)
        {
            // Message, Warning and Error each get their own brush; any other level value falls to
            // the default Lime.
            var brush = status switch
            {
                ViewModels.StatusLevel.Message => Brushes.DodgerBlue,
                ViewModels.StatusLevel.Warning => Brushes.Gold,
                ViewModels.StatusLevel.Error => Brushes.Crimson,

                _ => Brushes.Lime
            };

            return brush;
        }

        return value;
    }


    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Required by interface")]
    [SuppressMessage("ReSharper", "RedundantNameQualifier", Justification = "BCL has name collision")]
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;


}
