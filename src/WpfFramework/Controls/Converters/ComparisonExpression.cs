/*
 * Binding converter that compares a bound number against a parameter with the chosen operator and
 * returns the result through the shared boolean helper in the target type. Both sides become
 * doubles under the binding culture. It is one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using WpfFramework.Utilities;

namespace WpfFramework.Controls.Converters
{
    internal class ComparisonExpression : ParameterExpressionBase, IValueConverter
    {
        public enum ComparisonOperator
        {
            Equal,
            NotEqual,
            GreaterThan,
            LessThan,
            GreaterThanEqual,
            LessThanEqual
        }

        public ComparisonExpression()
        { }

        public ComparisonOperator Operator { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value converts to 0; a ConverterParameter wins over the Parameter property.
            // E.g. value "3", parameter 5, LessThan gives true; a non-numeric string throws.
            double x = System.Convert.ToDouble(value, culture);
            double y = System.Convert.ToDouble(parameter ?? Parameter, culture);

            bool condition = Operator switch
            {
                ComparisonOperator.Equal => x == y,
                ComparisonOperator.NotEqual => x != y,
                ComparisonOperator.GreaterThan => x > y,
                ComparisonOperator.LessThan => x < y,
                ComparisonOperator.GreaterThanEqual => x >= y,
                ComparisonOperator.LessThanEqual => x <= y,
                _ => throw new ArgumentException(StringTable.INVALID_ARGUMENT)
            };

            return ConvertHelper(condition, targetType);
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Writing back to the source is never done.
            return Binding.DoNothing;
        }
    }
}
