/*
 * Converts WPF colors to and from hex text. ToString writes an optional prefix, then two hex
 * digits per channel with alpha first. The parsers share ExtractARGB, which strips a '#' or 0x
 * prefix, parses the rest as hex and reports how many characters remained. Six characters mean RGB
 * with an assumed or supplied alpha, and eight mean ARGB. Any other count is rejected, by
 * exception in FromARGB, FromRGB and ParseColor or by a false result in TryParseColor and
 * ValidateString.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Windows.Media;

namespace WpfFramework.Utilities {
  internal static class ColorHelper {
    /// <summary>
    /// Prefix flags are checked in order, so PrependHash wins over PrependHex, which wins over
    /// PrependHexUpper. With the defaults, A=0x80 R=0x12 G=0xAB B=0xFF gives "#8012ABFF", and an
    /// opaque color drops the alpha to give "#12ABFF".
    /// </summary>
    public static String ToString(Color color, ColorHelperOptions options = ColorHelperOptions.OptionalAlpha | ColorHelperOptions.UpperCase | ColorHelperOptions.PrependHash) {
      var builder = new StringBuilder();
      if(options.HasFlag(ColorHelperOptions.PrependHash)) {
        builder.Append('#');
      }
      else if(options.HasFlag(ColorHelperOptions.PrependHex)) {
        builder.Append("0x");
      }
      else if(options.HasFlag(ColorHelperOptions.PrependHexUpper)) {
        builder.Append("0X");
      }
      String format = options.HasFlag(ColorHelperOptions.UpperCase) ? "{0:X2}" : "{0:x2}";
      // IncludeAlpha always writes the alpha byte, and OptionalAlpha writes it only for a
      // non-opaque color. With neither flag a translucent color cannot be shown and is refused.
      if(options.HasFlag(ColorHelperOptions.IncludeAlpha) || (options.HasFlag(ColorHelperOptions.OptionalAlpha) && color.A != 0xff)) {
        builder.AppendFormat(CultureInfo.InvariantCulture, format, color.A);
      }
      else if(color.A != 0xff) {
        throw new ArgumentException(StringTable.INVALID_ARGUMENT, nameof(color));
      }
      builder.AppendFormat(CultureInfo.InvariantCulture, format, color.R);
      builder.AppendFormat(CultureInfo.InvariantCulture, format, color.G);
      builder.AppendFormat(CultureInfo.InvariantCulture, format, color.B);
      return builder.ToString();
    }

    public static Color ParseColor(String argb) {
      return FromARGB(argb);
    }

    public static Boolean TryParseColor(String argb, out Color color) {
      Int32 length = ExtractARGB(argb, out ulong number);
      if(length == 6 || length == 8) {
        color = Color.FromArgb(
          length == 6 ? (Byte)0xff : (Byte)(number >> 24),
          (Byte)(number >> 16),
          (Byte)(number >> 8),
          (Byte)(number)
        );
        return true;
      }
      color = default;
      return false;
    }

    /// <summary>
    /// Returns the count of characters after the prefix, or 0 when they are not valid hex, as for
    /// an empty string, a lone '#' or more digits than a ulong holds. A leading '0' not followed by
    /// x or X stays part of the digits.
    /// </summary>
    private static Int32 ExtractARGB(String argb, out ulong color) {
      Int32 index = 0;
      Int32 length = argb.Length;
      if(length > 0 && argb[0] == '#') {
        ++index;
      }
      else if(length > 1 && argb[0] == '0') {
        if(argb[1] == 'x' || argb[1] == 'X') {
          index += 2;
        }
      }
      if(ulong.TryParse(argb[index..], NumberStyles.HexNumber, null, out color)) {
        return length - index;
      }
      return 0;
    }

    public static Boolean ValidateString(String? argb, Boolean alphaIsError = false) {
      if(argb == null) {
        return false;
      }
      Int32 length = ExtractARGB(argb, out _);
      return (length == 6 || (!alphaIsError && length == 8));
    }

    public static Color FromRGB(String rgb, Byte alpha = 0xff) {
      if(ExtractARGB(rgb, out ulong number) != 6) {
        throw new FormatException(StringTable.INVALID_COLOR_FORMAT);
      }
      return Color.FromArgb(alpha, (Byte)(number >> 16), (Byte)(number >> 8), (Byte)(number));
    }

    public static Color FromARGB(String argb, Byte defaultAlpha = 0xff) {
      Int32 length = ExtractARGB(argb, out ulong number);
      switch(length) {
        case 6:
        case 8:
          return Color.FromArgb(
            length == 6 ? defaultAlpha : (Byte)(number >> 24),
            (Byte)(number >> 16),
            (Byte)(number >> 8),
            (Byte)(number)
          );
      }
      throw new FormatException(StringTable.INVALID_COLOR_FORMAT);
    }
  }
}
