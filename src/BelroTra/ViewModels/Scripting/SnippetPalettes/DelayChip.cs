/*
 * Chip that emits a single Lua delay call whose argument is one numeric millisecond parameter; the
 * parameter factory is also reused by IOPortChip for its pulse length.
 */
using Scripting.Utilities;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal class DelayChip : GenericChip
{
    public DelayChip(SnippetGroup group)
        : base(group, @"Delay")
    {
        SetParameters(
            new[]
            {
                CreateDelayParameter(this, "Delay (ms)"),
            }
        );
    }

    /// <summary>
    /// The range starts at 1 and excludes 0, so a new parameter starts at the minimum, giving
    /// delay(1).
    /// </summary>
    public static GenericParam CreateDelayParameter(GenericChip chip, string name = "Delay (ms)")
    {
        return new GenericParam(
            chip,
            name,
            new RangeStep(1, 8.64e+7, 1)
        );
    }

    protected override string OnGetLuaSnippet()
    {
        var delay = Parameters[0].GetValue();
        return $"delay({delay})";
    }
}
