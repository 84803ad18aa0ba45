/*
 * Converts binding values with Convert.ChangeType under the binding culture. Convert uses the
 * TargetType property in place of the binding's target type when it is set, while ConvertBack
 * always uses the type the binding passes in.
 */
using System;
using System.Windows.Data;
namespace WpfFramework.Controls.Converters;

internal class ChangeTypeConverter : IValueConverter {
  public Type? TargetType { get; set; }
  public virtual object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    return System.Convert.ChangeType(value, TargetType ?? targetType, culture);
  }

  public virtual object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    return System.Convert.ChangeType(value, targetType, culture);
  }
}
