/*
 * Maps a bool to a bool, a Visibility or one of two configurable objects for WPF bindings, and
 * maps such values back. BoolConverter turns its input into a bool and passes it to
 * BoolConverterBase, which applies InvertResult first and then picks the output form from the
 * requested target type; ConvertBack undoes that choice.
 */
using System;
using System.Windows;
using System.Windows.Data;
using WpfFramework.Utilities;
namespace WpfFramework.Controls.Converters;

internal class BoolConverter : BoolConverterBase, IValueConverter {
  public BoolConverter() {
  }

  public virtual object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    // Non-bool input goes through Convert.ToBoolean with the binding culture, and any exception it
    // raises reaches the caller.
    bool result = value is bool flag ? flag : System.Convert.ToBoolean(value, culture);
    return ConvertHelper(result, targetType);
  }

  public virtual object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    return ConvertBackHelper(value);
  }
}

internal abstract class BoolConverterBase {
  public object TrueTarget { get; set; } = "true";

  public object FalseTarget { get; set; } = "false";

  protected BoolConverterBase() {
  }

  // Invert the result before assigning
  public bool InvertResult { get; set; }

  // hide visibility instead of collapsing it when target type is Visibility
  public bool UseHiddenVisibility { get; set; }

  protected object ConvertHelper(bool target, Type targetType) {
    if (InvertResult) {
      target = !target;
    }

    if (targetType == typeof(bool)) {
      return target;
    }

    // Example: with InvertResult set and input true for a Visibility target, target becomes false,
    // so the result is Hidden if UseHiddenVisibility is set and Collapsed if not.
    if (targetType == typeof(Visibility)) {
      return target ? Visibility.Visible : (UseHiddenVisibility ? Visibility.Hidden : Visibility.Collapsed);
    }

    return target ? TrueTarget : FalseTarget;
  }

  protected bool ConvertBackHelper(object value) {
    if (value is bool flag) {
      return InvertResult ? !flag : flag;
    }

    if (value is Visibility visibility) {
      return InvertResult ? (visibility != Visibility.Visible) : (visibility == Visibility.Visible);
    }

    if (TrueTarget.Equals(value)) {
      return !InvertResult;
    }

    // A value that matches neither target gives false, and so does FalseTarget when InvertResult
    // is off.
    return FalseTarget.Equals(value) && InvertResult;
  }
}
