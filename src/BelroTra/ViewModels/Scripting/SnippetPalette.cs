/*
 * Holds the ordered snippet groups of a palette and, after the base class has handled them, passes
 * solution load and unload and node add, remove, rename and change notifications on to each group
 * in list order. Groups are added through GetGroupList before the palette is loaded, and Groups
 * shows the same list read-only. The palette also tracks one selected chip across all groups. The
 * chip notification methods move that selection when chips are added, swapped, removed or cleared.
 */
using System.Collections.Generic;
using System.Linq;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.Scripting;

abstract class SnippetPalette : SnippetBaseEx
{
    private readonly List<SnippetGroup> groups_ = [];

    protected SnippetPalette(SnippetCollection collection, string title) : base(collection, title)
    {
        // Groups wraps the same list, so groups added later through GetGroupList appear in it
        // without reassigning the property.
        Groups = groups_.AsReadOnly();
    }

    public IReadOnlyList<SnippetGroup> Groups { get; }

    protected IList<SnippetGroup> GetGroupList()
    {
        // Throws once loaded, because OnLoaded hands the solution to the groups present at that
        // moment and a group added afterwards would never get its load call.
        if (IsLoaded)
            throw new InvalidOperationException();

        return (groups_);
    }

    protected override void OnLoaded(SolutionDocument solution)
    {
        base.OnLoaded(solution);

        foreach (SnippetGroup group in groups_)
            group.OnLoad(solution, LoadOperation.Load);
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
        base.OnUnloaded(solution);

        foreach (SnippetGroup group in groups_)
            group.OnLoad(solution, LoadOperation.Unload);
    }

    protected override void OnNodeAdded(INode node)
    {
        base.OnNodeAdded(node);

        foreach (SnippetGroup group in groups_)
            group.OnNodeBroadcast(node, BroadcastOperation.Add, BroadcastArgs.Empty);
    }

    protected override void OnNodeRemoved(INode node)
    {
        base.OnNodeRemoved(node);

        foreach (SnippetGroup group in groups_)
            group.OnNodeBroadcast(node, BroadcastOperation.Remove, BroadcastArgs.Empty);
    }

    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        base.OnNodeRenamed(node, args);

        foreach (SnippetGroup group in groups_)
            group.OnNodeBroadcast(node, BroadcastOperation.Rename, args);
    }

    protected override void OnNodeChanged(INode node)
    {
        base.OnNodeChanged(node);

        foreach (SnippetGroup group in groups_)
            group.OnNodeBroadcast(node, BroadcastOperation.Changed, BroadcastArgs.Empty);
    }

    private SnippetChip? selectedChip_;

    public SnippetChip? SelectedChip
    {
        get => selectedChip_;
        set
        {
            if (value == selectedChip_)
                return;

            selectedChip_ = value;
            RaisePropertyChanged("SelectedChip");
        }
    }

    public void OnAddedChip(SnippetChip chip)
    {
        // The first chip added becomes selected only while nothing is selected.
        if (SelectedChip == null)
            SelectedChip = chip;
    }

    public void OnSwappedChip(SnippetChip chip, SnippetChip previous)
    {
        // When the selected chip is replaced, the selection moves to the replacement.
        if (SelectedChip == previous)
            SelectedChip = chip;
    }

    public void OnRemovingChip(SnippetChip chip)
    {
        // Removing a chip that is not selected leaves the selection alone.
        if (selectedChip_ != chip)
            return;

        // Prefers the chip just before the removed one in the flattened group order. With chips A,
        // B, C, removing B selects A. Removing A finds nothing before it, so the second search
        // selects B. If no other chip exists, the selection becomes null.
        selectedChip_ = groups_
            .SelectMany(group => group.Chips)
            .TakeWhile(c => chip != c).LastOrDefault();

        if (selectedChip_ == null)
        {
            selectedChip_ = groups_
                .SelectMany(group => group.Chips)
                .SkipWhile(c => chip != c).Skip(1).FirstOrDefault();
        }

        // The backing field is written directly so that a single change notification covers both
        // searches.
        RaisePropertyChanged("SelectedChip");
    }

    public void OnClearedChips(SnippetGroup group)
    {
        // Only reacts when the selected chip belongs to the cleared group.
        if (selectedChip_ == null || selectedChip_.Group != group)
            return;

        // Falls back to the first chip of any group in order, or null when there is none.
        selectedChip_ = groups_.SelectMany(a => a.Chips).FirstOrDefault();
        RaisePropertyChanged("SelectedChip");
    }
}
