/*
 * Base for bar chips that builds a shared "Enable" parameter limited to "true" and "false" and
 * routes its value changes to an overridable hook, which does nothing here. Each subclass chooses
 * whether to register the parameter.
 */
using Scripting.Utilities;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

abstract class BarBaseChip : GenericChip
{
    private static readonly IReadOnlyList<string> booleanValues_ = new[] {"true", "false"};

    protected readonly GenericParam enableParameter_;

    public BarBaseChip(SnippetGroup group, string title) : base(group, title)
    {
        enableParameter_ = new GenericParam(this, "Enable", booleanValues_) { ValueChangedCallback = OnEnableValueChanged };
    }

    protected string EnableValue => enableParameter_.GetRawValue();

    protected virtual void OnEnableValueChanged(GenericParam param, string value)
    {}
}
