/*
 * Emits a button flash Lua call from the Button, Mode, Period and Duration parameters. Mode starts
 * at "none", and its change callback keeps ModeNotNone true for any other mode. That flag decides
 * whether the call carries only the button and mode, or also a period index and a duration. The
 * inherited Enable parameter is not registered.
 */
using System.Diagnostics.CodeAnalysis;
using BelroTra.ViewModels.Controllers;
using Scripting.Utilities;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class ButtonFlashChip : ButtonBaseChip
{
    private bool modeNotNone_;

    private static readonly IReadOnlyList<string> modes_ = ["none", "on-off", "bright-dim", "alt-colour"];
    private static readonly string[] periods_ = ["1 second", "½ second", "¼ second", "⅛ second"];

    [MemberNotNull(nameof(ModeParameter), nameof(PeriodParameter), nameof(DurationParameter))]
    private void SetParameters()
    {
        // The initializer sets the callback before Value, so if setting Value reports a change,
        // ModeValueChanged receives it.
        ModeParameter = new GenericParam(this, "Mode", modes_)
        {
            ValueChangedCallback = ModeValueChanged,
            Value = modes_[0]
        };

        // Set directly so the starting flag matches "none" whether or not the callback ran.
        modeNotNone_ = false;
        PeriodParameter = new GenericParam(this, "Period", periods_);
        DurationParameter = new GenericParam(this, "Duration (seconds)", new RangeStep(0, 60, 1));

        SetParameters(
            buttonParameter_,
            ModeParameter,
            PeriodParameter,
            DurationParameter);
    }

    public ButtonFlashChip(SnippetGroup group, ControllerDocument controller)
        : base(controller.ControllerDesc, group, "Set Flash")
    {
        SetParameters();
    }

    public GenericParam ButtonParameter => buttonParameter_;

    public GenericParam ModeParameter { get; private set; } = default!;

    public bool ModeNotNone
    {
        get => modeNotNone_;
        private set => UpdateProperty(ref modeNotNone_, value);
    }

    private void ModeValueChanged(GenericParam param, string value)
    {
        // A null mode also counts as none, so it produces the short two-argument form.
        ModeNotNone = value != null && value != modes_[0];
    }

    public GenericParam PeriodParameter { get; private set; } = default!;
    public GenericParam DurationParameter { get; private set; } = default!;

    protected override string OnGetLuaSnippet()
    {
        if (!ModeNotNone)
        {
            string buttonRaw = buttonParameter_.GetRawValue();
            string mode = ModeParameter.GetValue();

            return $"button_set_flash({buttonRaw}, {mode})\n";
        }

        string buttonRaw2 = buttonParameter_.GetRawValue();
        string mode2 = ModeParameter.GetValue();
        // The period is sent as an index: "¼ second" gives 2, and a value missing from the list
        // gives -1.
        int period = Array.IndexOf(periods_, PeriodParameter.GetRawValue());
        string duration = DurationParameter.GetValue();

        return $"button_set_flash({buttonRaw2}, {mode2}, {period}, {duration})\n";
    }
}
