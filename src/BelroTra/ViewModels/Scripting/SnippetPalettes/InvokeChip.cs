/*
 * Chip titled by the invocable's name whose Lua text comes entirely from that invocable's
 * GetInvokeSnippet.
 */
namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal class InvokeChip : GenericChip
{
    public InvokeChip(SnippetGroup group, IInvokeFromScript invocable)
        : base(group, invocable)
    {
        Source = invocable;
    }

    public IInvokeFromScript Source { get; }

    protected override string OnGetLuaSnippet() => Source.GetInvokeSnippet();
}
