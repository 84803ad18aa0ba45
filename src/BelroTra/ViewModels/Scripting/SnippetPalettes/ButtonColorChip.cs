/*
 * Emits a Lua call that sets either a button's normal colour or its alternate colour, chosen at
 * construction, from the selected button and the ARGB colour. The colour starts as cornflower
 * blue, and the swatch comes from the solution's style library.
 */
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Theming;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class ButtonColorChip : ButtonBaseChip
{
    private readonly bool altColor_;

    public ButtonColorChip(SnippetGroup group, ControllerDocument controller, bool altColor = false)
        : base(controller.ControllerDesc, group, !altColor ? "Set Colour" : "Set Alt Colour")
    {
        altColor_ = altColor;

        StyleLibrary styleLibrary = controller.Solution.StyleLibrary;
        Swatch = styleLibrary.Swatch;

        ARGB = MediaColors.CornflowerBlue;
    }

    public GenericParam Button => buttonParameter_;

    public Swatch Swatch { get; }

    private MediaColor argb_;

    public MediaColor ARGB
    {
        get => argb_;
        set
        {
            if (value == argb_)
                return;

            argb_ = value;
            // The snippet is refreshed before PropertyChanged is raised, so listeners on ARGB
            // already see the snippet for the new colour.
            RefreshLuaSnippet();
            RaisePropertyChanged(nameof(ARGB));
        }
    }

    protected override string OnGetLuaSnippet()
    {
        string altColor = !altColor_ ? "button_set_colour" : "button_set_alt_colour";
        string buttonRaw = ButtonValue;

        // Only R, G and B are written, as six hex digits, and alpha is dropped. For example,
        // cornflower blue (100, 149, 237) becomes 0x6495ED.
        return $"{altColor}({buttonRaw}, " +
               $"0x{ARGB.R:X2}{ARGB.G:X2}{ARGB.B:X2})\n";
    }
}
