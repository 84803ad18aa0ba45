using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Data;
using WpfFramework.Utilities;
namespace WpfFramework.Controls.Converters;

/// <summary>
/// A multi-value AND or OR converter whose result is shaped by the base helper into bool,
/// Visibility or a target object.
/// </summary>
[SuppressMessage("Design", "MA0048:File name must match type name", Justification = "Single converted type")]
internal class BooleanExpression : MultiValueExpressionBase, IMultiValueConverter {
  // Implicit conversion to Visibility is based on ConvertToBoolean in System.Windows.ValueConvertHelper.cs
  // The valueIsTrue variable is defined as:
  // if (value is bool)
  //      valueIsTrue = (bool) value;
  // else
  //      valueIsTrue = System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
  //
  // The following are the docs on Convert.ToBoolean for each type that is supported natively:
  //
  // Char
  // Converts the specified Unicode character value to the equivalent Boolean value.
  //
  // SByte
  // Converts the specifed 8-bit signed integer value to the equivalent Boolean value.
  //
  // Byte
  // Converts the specified 8-bit unsigned integer value to the equivalent Boolean value.
  //
  // Int16
  // Converts the specified 16-bit signed integer value to the equivalent Boolean value.
  //
  // UInt16
  // Converts the specified 16-bit unsigned integer value to the equivalent Boolean value.
  //
  // Int32
  // Converts the specified 32-bit signed integer value to the equivalent Boolean value.
  //
  // UInt32
  // Converts the specified 32-bit unsigned integer value to the equivalent Boolean value.
  //
  // Int64
  // Converts the specified 64-bit signed integer value to the equivalent Boolean value.
  //
  // UInt64
  // Converts the specified 64-bit unsigned integer value to the equivalent Boolean value.
  //
  // Single
  // Converts the specifed single-precision floating-point number to an equivalent Boolean value.
  //
  // Double
  // Converts the specified double-precision floating-point number to the equivalent Boolean value.
  //
  // Decimal
  // Converts the specified decimal number to the equivalent Boolean value.
  //
  // String
  // Converts the specified string representation of a Boolean value to its Boolean equivalent.

  public BooleanExpression() {
  }

  public ExpressionOperator Operator { get; set; }

  public enum ExpressionOperator {
    And,
    Or
  }


  /// <summary>
  /// Evaluation stops at the first deciding value, so an unset value after that point is never
  /// seen. With no values at all, And gives true and Or gives false.
  /// </summary>
  public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
    bool booleanAndExpression = Operator == ExpressionOperator.And;

    foreach (var value in values) {
      // Any unset input makes the result unset.
      if (value == DependencyProperty.UnsetValue) {
        return DependencyProperty.UnsetValue;
      }

      if (booleanAndExpression) {
        if (!ConvertValue(value)) {
          return ConvertHelper(false, targetType);
        }
      } else if (ConvertValue(value)) {
        return ConvertHelper(true, targetType);
      }
    }

    return ConvertHelper(booleanAndExpression, targetType);
  }

  private bool ConvertValue(object value) {
    // Non-bool values are converted with the invariant culture, unlike BoolConverter, which uses
    // the binding culture.
    bool flag = value is bool b ? b : System.Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
    return InvertValues ? !flag : flag;
  }

  public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture) {
    return Array.Empty<object>();
  }
}
