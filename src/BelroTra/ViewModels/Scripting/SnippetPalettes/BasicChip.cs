/*
 * Chip whose Lua snippet is fixed at construction and whose availability starts true unless the
 * four-argument constructor says otherwise. SetAvailable updates the flag and raises the change
 * under the name Available, so bindings to that property refresh.
 */
namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class BasicChip : GenericChip
{
    private bool available_;

    private readonly string snippet_;

    public BasicChip(SnippetGroup group, string title, string snippet)
        : this(group, title, snippet, true)
    {}

    public BasicChip(SnippetGroup group, string title, string snippet, bool available)
        : base(group, title)
    {
        available_ = available;
        snippet_ = snippet;
    }

    public void SetAvailable(bool value) => UpdateProperty(ref available_, value, nameof(Available));

    public override bool Available => available_;

    protected override string OnGetLuaSnippet() => snippet_;
}
