/*
 * Formats a Color as text through ColorHelper and parses text back into a Color for two-way
 * bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using WpfFramework.Utilities;
namespace WpfFramework.Controls.Converters;

internal class ColorToString : IValueConverter {
  /// <summary>
  /// Uppercase and the leading hash stay set in every case and only the alpha flag differs; the
  /// IncludeAlpha setter replaces the whole flag set rather than toggling one bit.
  /// </summary>
  private ColorHelperOptions options_ = ColorHelperOptions.OptionalAlpha | ColorHelperOptions.UpperCase | ColorHelperOptions.PrependHash;

  public ColorToString() {
  }

  public bool IncludeAlpha {
    get => options_.HasFlag(ColorHelperOptions.IncludeAlpha);
    set => options_ = value ?
          ColorHelperOptions.IncludeAlpha | ColorHelperOptions.UpperCase | ColorHelperOptions.PrependHash
          : ColorHelperOptions.OptionalAlpha | ColorHelperOptions.UpperCase | ColorHelperOptions.PrependHash;
  }

  public virtual object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    if (value is Color color) {
      return ColorHelper.ToString(color, options_);
    }

    return DependencyProperty.UnsetValue;
  }

  public virtual object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    // Non-string values, and text that ColorHelper cannot parse, give UnsetValue instead of
    // throwing.
    return value is string str && ColorHelper.TryParseColor(str, out var color) ? color : DependencyProperty.UnsetValue;
  }
}
