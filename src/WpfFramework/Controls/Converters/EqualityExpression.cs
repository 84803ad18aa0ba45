/*
 * Converter that tests whether a bound value equals a parameter and passes the outcome through the
 * shared boolean helper; back-conversion returns the parameter, letting controls such as radio
 * buttons set the source to their value when the helper accepts the incoming value. A
 * ConverterParameter takes precedence over the Parameter property.
 */
using System;
using System.Reflection;
using System.Windows.Data;

namespace WpfFramework.Controls.Converters
{
    internal class EqualityExpression : ParameterExpressionBase, IValueConverter
    {
        public EqualityExpression()
        { }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value, or no parameter from either source, stays false.
            bool b = false;

            if (value != null)
            {
                parameter ??= Parameter;
                if (parameter != null)
                {
                    Type t = value.GetType();
                    if (!t.GetTypeInfo().IsEnum)
                    {
                        // Non-enum values compare after converting the parameter to the value's
                        // type, e.g. value int 5 with parameter "5" becomes 5 and gives true.
                        parameter = System.Convert.ChangeType(parameter, t, culture);
                        b = value.Equals(parameter);
                    }
                    else
                    {
                        Type pt = parameter.GetType();
                        if (pt == typeof(string))
                        {
                            // A string parameter is matched against the enum member's name
                            // case-sensitively; a value with no named member gives false.
                            string? s = Enum.GetName(t, value);
                            b = s != null && s.Equals(parameter);
                        }
                        else if (pt.GetTypeInfo().IsEnum)
                        {
                            // An enum parameter compares with Equals, so members of different enum
                            // types never match.
                            b = value.Equals(parameter);
                        }
                        else
                        {
                            throw new InvalidOperationException();
                        }
                    }
                }
            }

            return ConvertHelper(b, targetType);
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // When the helper rejects the incoming value, the source is left unchanged.
            if (!ConvertBackHelper(value))
            {
                return Binding.DoNothing;
            }

            object p = parameter ?? Parameter ?? throw new InvalidOperationException();
            if (!targetType.GetTypeInfo().IsEnum)
            {
                // Non-enum targets get the parameter converted to the target type.
                p = System.Convert.ChangeType(p, targetType, culture);
                return p ?? Binding.DoNothing;
            }

            if (p is string strParam)
            {
                // A string parameter is parsed as a member name of the target enum.
                return Enum.Parse(targetType, strParam);
            }

            if (p.GetType().GetTypeInfo().IsEnum)
            {
                return p;
            }

            throw new InvalidOperationException();
        }
    }
}
