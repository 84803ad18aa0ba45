/*
 * Operations a property chip can apply. Set Previous has display text.
 */
using System.ComponentModel;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal enum PropertyChipOperation
{
    Set,
    Update,
    [Description("Set Previous")] SetPrevious,
    Toggle,
    Get
}
