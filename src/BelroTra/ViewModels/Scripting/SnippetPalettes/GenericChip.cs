/*
 * Base for chips whose Lua text comes from a subclass through OnGetLuaSnippet and whose title is a
 * fixed string or derived from a named source. Generated text is cached in two forms, LuaSnippet
 * without a trailing newline and GetLuaSnippet with exactly one, and RefreshLuaSnippet clears both
 * so the next read regenerates them. Parameters are replaced as a whole through SetParameters.
 */
using System;
using System.Collections.Generic;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal abstract class GenericChip : SnippetChip
{
    readonly protected ISupportName? source_;

    private string? title_;
    private string? luaSnippet_;
    private string? getLuaSnippet_;

    protected GenericChip(SnippetGroup group, string title)
        : base(group)
    {
        this.title_ = title;

        Parameters = Array.Empty<GenericParam>();
    }

    protected GenericChip(SnippetGroup group, ISupportName source)
        : base(group)
    {
        source_ = source;

        Parameters = Array.Empty<GenericParam>();
    }

    public override bool Available => true;

    /// <summary>
    /// For source-based chips title_ starts null and is computed on first read, so the overridable
    /// ConvertNameToTitle is not called from the base constructor.
    /// </summary>
    public override string Title => title_ ?? (title_ = ConvertNameToTitle(source_!.Name));

    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        base.OnNodeRenamed(node, args);

        if (node != source_)
        {
            return;
        }

        this.UpdateProperty(ref title_, ConvertNameToTitle(args.Name), nameof(Title));
        RefreshLuaSnippet();
    }

    protected virtual string ConvertNameToTitle(string name) => name;

    public IReadOnlyList<GenericParam> Parameters { get; private set; }

    protected void SetParameters(params GenericParam[] parameters)
    {
        Parameters = parameters;
        RaisePropertyChanged(nameof(Parameters));
    }

    public string LuaSnippet
    {
        get
        {
            static string NormaliseSnippet(string snippet)
            {
                // OnGetLuaSnippet must return a non-empty string since its last character is read;
                // a trailing newline is dropped for display.
                if (snippet[^1] != '\n') 
                { 
                    return snippet;
                }

                return snippet[..^1];
            }

            return luaSnippet_ ??= NormaliseSnippet(OnGetLuaSnippet());
        }
    }

    public override string GetLuaSnippet()
    {
        static string NormaliseSnippet(string snippet)
        {
            // Adds a newline only when missing: delay(1) becomes delay(1) plus a newline, text
            // already ending in one is kept.
            if (snippet[^1] != '\n')
            {
                return snippet + '\n';
            }
            return snippet;
        }

        return getLuaSnippet_ ??= NormaliseSnippet(OnGetLuaSnippet());
    }
    protected abstract string OnGetLuaSnippet();

    public void RefreshLuaSnippet()
    {
        luaSnippet_ = getLuaSnippet_ = null;
        RaisePropertyChanged(nameof(LuaSnippet));
    }
}
