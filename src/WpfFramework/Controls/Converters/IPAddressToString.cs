/*
 * Converter between an IPAddress and its text form for two-way binding.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Data;

namespace WpfFramework.Controls.Converters
{
    internal class IPAddressToString : IValueConverter
    {
        public IPAddressToString()
        { }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                // Null shows as an empty string; any other non-address value gives UnsetValue.
                return string.Empty;
            }

            if (value is IPAddress ipAddress)
            {
                return ipAddress.ToString();
            }

            return DependencyProperty.UnsetValue;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string s)
            {
                // Only text that parses as an address is returned; any other string, or a
                // non-string, returns UnsetValue rather than a value.
                if (IPAddress.TryParse(s, out IPAddress? ipAddress))
                {
                    return ipAddress;
                }
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
