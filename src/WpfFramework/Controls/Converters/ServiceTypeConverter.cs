using System;
using System.Windows.Data;
using WpfFramework.Mvvm;
using WpfFramework.Utilities.Enums;

namespace WpfFramework.Controls.Converters
{
    /// <summary>
    /// True when a service of ServiceType is registered for the bound value's type, as
    /// ViewModelControl looks it up.
    /// </summary>
    internal class ServiceTypeConverter : BoolConverterBase, IValueConverter
    {
        public ServiceTypeConverter()
        { }

        public Type ServiceType { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool result = value != null && MvvmHelper.GetServiceType(value, ServiceType, NullResult.DontThrow) != null;

            return ConvertHelper(result, targetType);
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
