/*
 * Turns a bound object into a display label and works as both a single-value and a multi-value
 * converter. A shared helper picks the label by the object's type, and the multi-value form
 * returns the label of the first value that yields one. Both forms are one-way.
 */
namespace BelroTra.Views.Components
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    using BelroTra.ViewModels;
    using BelroTra.ViewModels.TreeStructure;

    internal class TypePlusNameConverter : IValueConverter, IMultiValueConverter
    {
        public TypePlusNameConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (GetTypePlusName(value, out var typePlusName))
            {
                return typePlusName;
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        /// <summary>
        /// Example: for the values null and then a node, the node's label is returned; if no value
        /// yields a label, the binding gets UnsetValue.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            foreach (var value in values)
            {
                if (GetTypePlusName(value, out var typePlusName))
                {
                    return typePlusName;
                }
            }
            return DependencyProperty.UnsetValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static bool GetTypePlusName(object value, [NotNullWhen(true)] out string? typePlusName)
        {
            // The switch takes the first matching case, so a node uses the SolutionSupport label
            // even if it also implements the name interfaces, and ISupportNameEx wins over
            // ISupportName.
            typePlusName = value switch
            {
                INode node => SolutionSupport.GetTypePlusName(node),
                ISupportNameEx supportName => supportName.ExtendedName,
                ISupportName supportName => supportName.Name,
                _ => null
            };

            // A null Name or ExtendedName counts as no label, so the multi-value form moves on to
            // the next value.
            return typePlusName is not null;
        }
    }
}
