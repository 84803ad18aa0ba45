/*
 * Choices for how a default visual state is presented.
 */
namespace BelroTra.ViewModels.Theming;

internal enum DefaultVisualStateMode
{
    Normal,
    None,
    Blank
}
