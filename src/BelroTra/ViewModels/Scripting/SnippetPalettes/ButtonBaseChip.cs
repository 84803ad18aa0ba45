/*
 * Base for button chips that builds a "Button" choice sized to the controller's button count and
 * an "Enable" choice of "true" and "false". Subclasses decide which of the two to register.
 */
using Scripting.Controllers;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

abstract class ButtonBaseChip : GenericChip
{
    /// <summary>
    /// Indexed by button count minus one. A count of 4 uses index 3, which lists "1" to "4". Odd
    /// counts map to empty lists.
    /// </summary>
    private static readonly string[][] buttons_ =
    [
        [],
        ["1", "2"],
        [],
        ["1", "2", "3", "4"],
        [],
        ["1", "2", "3", "4", "5", "6"],
        [],
        ["1", "2", "3", "4", "5", "6", "7", "8"],
        [],
        ["1", "2", "3", "4", "5", "6", "7", "8", "9", "10"]
    ];

    private static readonly IReadOnlyList<string> booleanValues_ = new[] {"true", "false"};

    protected readonly GenericParam buttonParameter_;
    protected readonly GenericParam enableParameter_;

    protected string ButtonValue => buttonParameter_.GetRawValue();
    protected string EnableValue => enableParameter_.GetRawValue();

    public ButtonBaseChip(ControllerDesc controllerDesc, SnippetGroup group, string title) : base(group, title)
    {
        int buttonCount = controllerDesc.ButtonCount;

        buttonParameter_ = new GenericParam(this, "Button", buttons_[buttonCount - 1]);
        enableParameter_ = new GenericParam(this, "Enable", booleanValues_);
    }
}
