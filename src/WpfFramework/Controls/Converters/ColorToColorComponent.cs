/*
 * Reads the red, green or blue byte of a Color, chosen by a ColorComponent passed as the converter
 * parameter, and returns it as hex text or as a number, depending on the target type.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using WpfFramework.Utilities.Enums;
namespace WpfFramework.Controls.Converters;

// Extracts a single color component (R, G, or B) from a color
internal class ColorToColorComponent : IValueConverter {
  public ColorToColorComponent() {
  }

  public virtual object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    // A parameter that is not a ColorComponent value, such as a plain string, skips all of this
    // and gives UnsetValue.
    if (value is Color color && parameter is ColorComponent colorComponent) {
      byte result = colorComponent switch {
        ColorComponent.Red => color.R,
        ColorComponent.Green => color.G,
        ColorComponent.Blue => color.B,
        _ => throw new InvalidOperationException(),
      };
      // String is tested first and gives two uppercase hex digits, so a component of 10 becomes
      // "0A".
      if (targetType == typeof(string)) {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X2}", result);
      }

      // Because object is assignable from byte, an object target receives the raw byte.
      if (targetType.IsAssignableFrom(typeof(byte))) {
        return result;
      }

      if (targetType.IsAssignableFrom(typeof(float))) {
        return (float)result;
      }

      if (targetType.IsAssignableFrom(typeof(double))) {
        return (double)result;
      }
    }

    return DependencyProperty.UnsetValue;
  }

  public virtual object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    return Binding.DoNothing;
  }
}
