/*
 * Plain snippet group that exposes its chip list and lets outside code set visibility by
 * re-exposing the base IsVisible.
 */
namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

sealed class BasicGroup(SnippetPalette palette, string title) : SnippetGroup(palette, title)
{
    public ISnippetChipList Chips => ChipsProxy;

    public new bool IsVisible
    {
        get => base.IsVisible;
        set => base.IsVisible = value;
    }
}
