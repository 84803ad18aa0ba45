using System.Collections.Generic;
namespace WpfFramework.Controls.Types;

/// <summary>
/// The colours of a swatch, in palette order.
/// </summary>
internal interface ISwatchColorTable : IReadOnlyList<ISwatchColor> {
}
