/*
 * Emits a Lua call that sets the bar to a value from 0 to 100 in steps of 1. Only Value is passed
 * to SetParameters, leaving out the inherited Enable parameter.
 */
using Scripting.Utilities;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class BarSetValueChip : BarBaseChip
{
    public BarSetValueChip(SnippetGroup group) : base(group, "Set Value")
    {
        ValueParameter = new GenericParam(this, "Value", new RangeStep(0, 100, 1));
        SetParameters(ValueParameter);
    }

    public GenericParam ValueParameter { get; private set; } = default!;

    protected override string OnGetLuaSnippet()
    {
        string value = ValueParameter.GetValue();
        return $"bar_set_value({value})\n";
    }
}
