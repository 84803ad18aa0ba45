/*
 * Swatch entry with an index, a name and an ARGB colour.
 */
using System.Windows.Media;

namespace WpfFramework.Controls.Types;

internal interface ISwatchColor
{
    int Index { get; }
    string Name { get; }
    Color ARGB { get; }
}
