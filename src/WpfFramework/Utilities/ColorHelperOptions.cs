using System;

namespace WpfFramework.Utilities;

/// <summary>Flags that specify the formatting for a <see cref="System.String"/>.</summary>
/// <seealso cref="ColorHelper.GetHexadecimalSting(System.Windows.Media.Color, ColorHelperOptions)"/>
[Flags]
internal enum ColorHelperOptions
{
    /// <summary>
    /// The low bits control alpha, bit 8 controls case and bits 12 to 14 control the prefix; the
    /// groups combine.
    /// </summary>
    IncludeAlpha    = 1 << 0,
    OptionalAlpha   = 1 << 1,

    UpperCase       = 1 << 8,

    /// <summary>
    /// Prefixes are meant to be used one at a time.
    /// </summary>
    PrependHash     = 1 << 12,
    PrependHex      = 1 << 13,
    PrependHexUpper = 1 << 14
}
