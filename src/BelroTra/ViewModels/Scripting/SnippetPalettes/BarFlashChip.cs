/*
 * Builds a bar flash Lua call from the Enable, Period and Duration parameters. When Enable is off,
 * only the enable value is emitted. Otherwise the call also carries the period as its position in
 * the period list and the duration value. The Enable property follows the inherited parameter
 * through the base class hook.
 */
using System.Diagnostics.CodeAnalysis;
using Scripting.Utilities;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class BarFlashChip : BarBaseChip
{
    private static readonly string[] periods_ = new[] {"1 second", "½ second", "¼ second", "⅛ second"};

    private bool enable_;

    [MemberNotNull(nameof(PeriodParameter), nameof(DurationParameter))]
    private void SetParameters()
    {
        // Seeds enable_ from the parameter's current value, so Enable is correct even before any
        // change has been reported.
        enable_ = enableParameter_.Value == "true";
        PeriodParameter = new GenericParam(this, "Period", periods_);
        DurationParameter = new GenericParam(this, "Duration (seconds)", new RangeStep(0, 60, 1));
        SetParameters(
            EnableParameter,
            PeriodParameter,
            DurationParameter);
    }

    public BarFlashChip(SnippetGroup group) : base(group, "Set Flash")
    {
        SetParameters();
    }

    public GenericParam EnableParameter => enableParameter_;

    public bool Enable
    {
        get => enable_;
        private set => UpdateProperty(ref enable_, value);
    }

    protected override void OnEnableValueChanged(GenericParam param, string value)
    {
        base.OnEnableValueChanged(param, value);
        // Only the exact text "true" counts as enabled.
        Enable = value == "true";
    }

    public GenericParam PeriodParameter { get; private set; } = default!;
    public GenericParam DurationParameter { get; private set; } = default!;

    protected override string OnGetLuaSnippet()
    {
        if (!Enable)
        {
            // The disabled form passes only the raw enable text.
            string enable = EnableParameter.GetRawValue();
            return $"bar_set_flash({enable})\n";
        }

        string enable2 = EnableParameter.GetRawValue();
        // The period is sent as an index: "½ second" gives 1 and "⅛ second" gives 3. A raw value
        // that is not in the list gives -1.
        int period = Array.IndexOf(periods_, PeriodParameter.GetRawValue());
        string duration = DurationParameter.GetValue();

        return $"bar_set_flash({enable2}, {period}, {duration})\n";
    }
}
