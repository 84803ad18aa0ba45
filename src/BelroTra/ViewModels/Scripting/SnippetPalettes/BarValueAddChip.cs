/*
 * Emits a Lua call that adds a delta from -100 to 100, in steps of 1, to the bar value. Only Delta
 * is passed to SetParameters, leaving out the inherited Enable parameter.
 */
using Scripting.Utilities;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class BarValueAddChip : BarBaseChip
{
    public BarValueAddChip(SnippetGroup group) : base(group, "Value Add")
    {
        DeltaParameter = new GenericParam(this, "Delta", new RangeStep(-100, 100, 1));
        SetParameters(DeltaParameter);
    }

    public GenericParam DeltaParameter { get; private set; } = default!;

    protected override string OnGetLuaSnippet()
    {
        string delta = DeltaParameter.GetValue();
        return $"bar_value_add({delta})\n";
    }
}
