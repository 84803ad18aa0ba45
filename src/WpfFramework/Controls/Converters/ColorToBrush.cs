/*
 * Wraps a Color in a new SolidColorBrush on each call and gives UnsetValue for anything else;
 * ConvertBack returns Binding.DoNothing, so the source is never written.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
namespace WpfFramework.Controls.Converters;
public class ColorToBrush : IValueConverter {
  public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    return value is Color color ? new SolidColorBrush(color) : DependencyProperty.UnsetValue;
  }

  public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    return Binding.DoNothing;
  }
}
