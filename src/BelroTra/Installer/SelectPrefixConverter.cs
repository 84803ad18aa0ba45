using System;
using System.Globalization;
using System.Windows.Data;

namespace BelroTra.Installer;

/// <summary>
/// Defines the <see cref="SelectPrefixConverter" />
/// </summary>
class SelectPrefixConverter : IValueConverter
{
	/// <summary>
	/// Gets or sets the value for default prefix length.
	/// </summary>
	public int	PrefixLength { get; set; }

	/// <summary>
	/// The Convert.
	/// </summary>
	/// <param name="value">The value<see cref="object"/>.</param>
	/// <param name="targetType">The targetType<see cref="Type"/>.</param>
	/// <param name="parameter">The parameter<see cref="object"/>.</param>
	/// <param name="culture">The culture<see cref="CultureInfo"/>.</param>
	/// <returns>The <see cref="object"/>.</returns>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Null or a null ToString leaves the target unchanged instead of showing empty text.
		if (value == null)
		{
			return Binding.DoNothing;
		}

		var valueText = value.ToString();
		if (valueText == null)
		{
			return Binding.DoNothing;
		}

		// A binding parameter parsable as an integer overrides PrefixLength, e.g. "3" turns
		// "Nebula" into "Neb".
		if ((parameter == null) || (!int.TryParse(parameter.ToString(), out var prefixLength)))
		{
			prefixLength = PrefixLength;
		}

		// Text no longer than the length is returned whole; a negative length makes the range
		// throw.
		return (valueText.Length <= prefixLength) ? valueText : valueText[..prefixLength];
	}

	/// <summary>
	/// The ConvertBack.
	/// </summary>
	/// <param name="value">The value<see cref="object"/>.</param>
	/// <param name="targetType">The targetType<see cref="Type"/>.</param>
	/// <param name="parameter">The parameter<see cref="object"/>.</param>
	/// <param name="culture">The culture<see cref="CultureInfo"/>.</param>
	/// <returns>The <see cref="object"/>.</returns>
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
