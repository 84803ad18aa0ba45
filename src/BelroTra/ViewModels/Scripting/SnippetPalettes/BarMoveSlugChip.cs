/*
 * Emits a Lua call that moves the bar slug "up" or "down". Only Direction is passed to
 * SetParameters, so the inherited Enable parameter is left out of this chip's parameters.
 */
namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class BarMoveSlugChip : BarBaseChip
{
    private static readonly IReadOnlyList<string> directions_ = new[] {"up", "down"};

    public BarMoveSlugChip(SnippetGroup group) : base(group, "Move Slug")
    {
        DirectionParameter = new GenericParam(this, "Direction", directions_);
        SetParameters(DirectionParameter);
    }

    public GenericParam DirectionParameter { get; private set; } = default!;

    protected override string OnGetLuaSnippet()
    {
        string direction = DirectionParameter.GetValue();
        return $"bar_move_slug({direction})\n";
    }
}
