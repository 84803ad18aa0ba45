/*
 * Base class for tree nodes: it holds the parent link, child nodes, leaf objects, a load state,
 * selection and per-level status counts. OnLoad drives a recursive walk: loading caches the
 * solution, runs OnLoading, loads leaves then children, marks the node Loaded and runs OnLoaded.
 * Unloading broadcasts Remove first, then walks children before leaves. Broadcast batches are
 * passed down to leaves and children before the node's own per-operation hooks run, and those
 * hooks run only once the node is Loaded. Message, warning and error counts decide the single
 * status record the node keeps in the solution while linked.
 */
using System.Collections.Generic;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.TreeStructure;

/// <summary>
/// Implemention of <see cref="INode"/> API.
/// </summary>
/// <remarks>
/// Derivations must be sealed at the Component level and not sealed at Abstract level.
/// It shouln't be inherited on more than 2 levels, at Abstract and Component.
/// </remarks>
internal abstract class NodeBase : ObservableObject, INode, INodeErrorAPI
{
    private string? description_;

    /// <summary>
    /// Set from the start of a load until the end of an unload; while null, Solution falls back to
    /// SolutionSupport.GetSolution.
    /// </summary>
    private SolutionDocument? solution_;
    private readonly INode? parent_;
    /// <summary>
    /// Created on first use; childrenProxy_ wraps this same list read-only, so it reflects later
    /// adds and removes.
    /// </summary>
    private List<INode>? children_;
    private IReadOnlyList<INode>? childrenProxy_;
    private LoadState loadState_;

    private bool isSelected_;

    /// <summary>
    /// Leaf objects that take part in load, unload and broadcast walks but are not INode children.
    /// </summary>
    private List<NodeLeaf>? nodeLeafs_;

    /// <summary>
    /// True from OnLoading until OnUnloading; while false, count changes update only the counters
    /// and never touch the solution's status records.
    /// </summary>
    private bool linkedSolution_;

    /// <summary>
    /// Counts per status level; the highest nonzero level decides which single record the node
    /// holds.
    /// </summary>
    private int messageCount_;

    private int warningCount_;

    private int errorCount_;

    protected NodeBase(string name)
    {
        Name = name;
    }

    protected NodeBase(INode parent, string name)
    {
        parent_ = parent;
        Name = name;
    }

    protected NodeBase(NodeModel? model, string name)
    {
        NullableModel = model;
        Name = name;
    }

    /// <summary>
    /// The parent is fixed at construction; a node built without one is a root.
    /// </summary>
    protected NodeBase(NodeModel? model, INode parent, string name)
    {
        NullableModel = model;
        parent_ = parent;
        Name = name;
    }

    /// <summary>
    /// Throws when the node was built without a model; NullableModel is the form for nodes that may
    /// have none.
    /// </summary>
    protected NodeModel Model => NullableModel ?? throw new InvalidOperationException();

    protected NodeModel? NullableModel { get; }

    #region ISupportName API
    public virtual string Name { get; }

    public virtual string ExtendedName => Name;

    #endregion

    #region INode API
    public string? Description
    {
        get => description_;
        protected set { this.UpdateProperty(ref description_, value); }
    }

    public object? Icon => null;

    public virtual bool UserCanDelete => true;

    public override string ToString() => this.GetTypePlusName();

    public SolutionDocument Solution => solution_ ?? SolutionSupport.GetSolution(this);

    /// <summary>
    /// Throws for a root node; TryGetParent is the non-throwing form.
    /// </summary>
    public INode Parent => parent_ ?? throw new InvalidOperationException();

    public bool TryGetParent([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out INode? parent)
    {
        parent = parent_;
        return parent is not null;
    }

    protected IReadOnlyList<INode> GetChildren()
    {
        // Creates both the list and its wrapper on first call, even for a node that never adds
        // children.
        return childrenProxy_ ??= (children_ ??= new List<INode>()).AsReadOnly();
    }

    protected void AddChild(INode child)
    {
        this.AssertSubTreeModifiable();

        // The child must already have been constructed with this node as parent; AddChild only
        // records it and does not set the parent.
        if (child.Parent != this)
            throw new ArgumentException("Not a child", nameof(child));

        if (children_ is null)
            children_ = new List<INode>();
        children_.Add(child);
        // A child added to a Loaded node is loaded at once with LoadExisting, which in NodeBase
        // also broadcasts Add for it.
        if (IsLoaded(out var solution))
            child.OnLoad(solution, LoadOperation.LoadExisting);
    }

    protected void RemoveChild(INode child)
    {
        this.AssertSubTreeModifiable();

        if (children_ is null)
            throw new InvalidOperationException();
        var index = children_.IndexOf(child);
        if (index == -1)
            throw new ArgumentException("Not a child", nameof(child));

        // The model entry goes first, then the list entry, and the child is unloaded only after it
        // has left the list.
        NullableModel?.RemoveChild(child);
        children_.RemoveAt(index);
        if (IsLoaded(out var solution))
            child.OnLoad(solution, LoadOperation.Unload);
    }

    /// <summary>
    /// Private setter, so only OnLoad moves the state.
    /// </summary>
    public LoadState LoadState
    {
        get => loadState_;
        private set { this.UpdateProperty(ref loadState_, value); }
    }

    #endregion

    /// <summary>
    /// solution_ is set before the state can reach Loaded and cleared only after Unloaded, so a
    /// true result comes with a non-null solution.
    /// </summary>
    private bool IsLoaded([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SolutionDocument? solution)
    {
        solution = solution_;
        return loadState_ == LoadState.Loaded;
    }

    public virtual void OnLoad(SolutionDocument solution, LoadOperation operation)
    {
        // This should protect against collection modified exceptions while we enumerate the children
        using var broadcastLock = solution.GetNodeBroadcastLock();

        if (operation == LoadOperation.Load || operation == LoadOperation.LoadExisting)
        {
            // Loading a node twice, or during an unload, throws; each node moves Unloaded,
            // Loading, Loaded.
            if (LoadState != LoadState.Unloaded)
                throw new InvalidOperationException();
            LoadState = LoadState.Loading;
            // Cached before OnLoading so AddErrorRecord and the hooks can reach the solution.
            solution_ = solution;

            OnLoading(solution);

            // There are no mandated child load loops here like there are for unloading
            if (nodeLeafs_ is not null)
                foreach (var nodeLeaf in nodeLeafs_)
                    nodeLeaf.OnLoad(solution, operation);
            if (children_ is not null)
                foreach (var child in children_)
                    child.OnLoad(solution, operation);
            // The node turns Loaded only after its whole subtree has loaded, so children run while
            // the parent is still Loading.
            LoadState = LoadState.Loaded;

            OnLoaded(solution);

            // LoadExisting is passed down unchanged, so each NodeBase descendant loaded here
            // broadcasts its own Add once it reaches Loaded; a plain Load broadcasts none.
            if (operation == LoadOperation.LoadExisting)
            {
                // Wrapped Load gets their events raised by child objects. It needs to happen after it's fully loaded.
                // Child objects like ProjectItem can get their events raised in OnLoaded.
                solution.OnNodeBroadcast(this, BroadcastOperation.Add, BroadcastArgs.Empty);
            }
        }
        else if (operation == LoadOperation.Unload)
        {
            // Unload is only called after OnLoad wraps up 
            if (LoadState != LoadState.Loaded || solution != solution_)
                throw new InvalidOperationException();

            // Remove is broadcast while the node is still Loaded and still has its solution
            // cached.
            solution.OnNodeBroadcast(this, BroadcastOperation.Remove, BroadcastArgs.Empty);

            LoadState = LoadState.Unloading;

            OnUnloading(solution);

            // Child objects like ProjectItem need to remove their error records before they are uninitialized
            if (children_ is not null)
                foreach (var child in children_)
                    child.OnLoad(solution, operation);
            // Leaves are unloaded after children, the reverse of the load order.
            if (nodeLeafs_ is not null)
                foreach (var nodeLeaf in nodeLeafs_)
                    nodeLeaf.OnLoad(solution, operation);

            LoadState = LoadState.Unloaded;

            OnUnloaded(solution);

            // Cleared last, so the Solution property still returns the cached value inside
            // OnUnloaded.
            solution_ = null;
        }
        else
        {
            // Any operation other than Load, LoadExisting or Unload throws.
            throw new NotImplementedException();
        }
    }

    protected virtual void OnLoading(SolutionDocument solution)
    {
        // An override that skips the base call leaves the node unlinked, so its counts never reach
        // the solution's status.
        AddErrorRecord(solution);
    }

    protected virtual void OnLoaded(SolutionDocument solution)
    {
    }

    protected virtual void OnUnloading(SolutionDocument solution)
    {
        // Unlinks the status record before children unload, matching the link made in OnLoading.
        RemoveErrorRecord(solution);
    }

    protected virtual void OnUnloaded(SolutionDocument solution)
    {
    }

    public virtual void OnNodeBroadcast(IReadOnlyCollection<BroadcastMessage> messages)
    {
        // Unloaded and Unloading nodes neither handle a batch nor forward it.
        if (!LoadState.IsLoadedOrLoading())
            return;

        // Descendants handle the batch first, so a node's own hooks run after its whole subtree.
        if (nodeLeafs_ is not null)
            foreach (var child in nodeLeafs_)
                child.OnNodeBroadcast(messages);
        if (children_ is not null)
            foreach (var child in children_)
                child.OnNodeBroadcast(messages);

        // A node still Loading forwards the batch to its subtree but skips its own hooks.
        if (LoadState != LoadState.Loaded)
            return;

        foreach (var (node, operation, args) in messages)
        {
            switch (operation)
            {
                case BroadcastOperation.Add:
                    OnNodeAdded(node, false);
                    break;

                case BroadcastOperation.Remove:
                    OnNodeRemoved(node);
                    break;

                case BroadcastOperation.Rename:
                    // The args must match the operation; a mismatched args type throws
                    // InvalidCastException.
                    var renameArgs = (BroadcastRenameArgs)args;
                    OnNodeRenamed(node, renameArgs.Name, renameArgs.PreviousName);
                    // A rename is also passed to OnNodeAdded with renameAdd set to true, after
                    // OnNodeRenamed.
                    OnNodeAdded(node, true);
                    break;

                case BroadcastOperation.Changed:
                    OnNodeChanged(node);
                    break;

                case BroadcastOperation.SelectionChanged:
                    var selectionChangedArgs = (BroadcastSelectionChangedArgs)args;
                    OnNodeSelected(selectionChangedArgs.Selection, selectionChangedArgs.PreviousSelection);
                    break;

                case BroadcastOperation.ValueChanged:
                    var valueChangedArgs = (BroadcastValueChangedArgs)args;
                    OnNodeValueChanged(node, valueChangedArgs.Property, valueChangedArgs.Value);
                    break;

                default:
                    // An operation without a case throws rather than being ignored.
                    throw new NotImplementedException();
            }
        }
    }

    protected virtual void OnNodeAdded(INode node, bool renameAdd)
    {
    }

    protected virtual void OnNodeRemoved(INode node)
    {
    }

    protected virtual void OnNodeRenamed(INode node, string? name, string? previousName)
    {
    }

    protected virtual void OnNodeChanged(INode node)
    {
    }

    protected virtual void OnNodeSelected(INode? selection, INode? previousSelection)
    {
    }

    protected virtual void OnNodeValueChanged(INode node, IProperty? property, PropertyValue value)
    {
    }

    #region IsSelected API
    public bool IsSelected
    {
        get => isSelected_;
        set
        {
            // Repeated sets do nothing, which is what ends the re-entry described in
            // OnChildIsSelectedChanged.
            if (value == isSelected_)
                return;
            isSelected_ = value;
            // Order: the node's own hook, then the parent's bookkeeping, which may deselect a
            // sibling and broadcast, then the property notification.
            OnIsSelectedChanged(value);
            parent_?.OnChildIsSelectedChanged(this, value);
            RaisePropertyChanged(nameof(IsSelected));
        }
    }

    protected virtual void OnIsSelectedChanged(bool isSelected)
    {
    }

    public virtual void OnChildIsSelectedChanged(INode child, bool isSelected)
    {
        // Only direct children may report; a node not in the child list throws.
        if (children_ is null || !children_.Contains(child))
            throw new InvalidOperationException();

        // Runs after the child's flag changed, so the reporting child is excluded from the lookup.
        var previousSelection = children_.FirstOrDefault(b => b != child && b.IsSelected);
        if (!isSelected)
        {
            // A deselection caused by selecting another child is broadcast by that selection.
            if (previousSelection is not null)
                return;
            // Deselecting the only selected child broadcasts SelectionChanged with selection null
            // and the child as previous.
            BroadcastSelectionChanged(null, child);
        }
        else
        {
            // Deselecting the previous child re-enters this method, but it returns early because
            // the new child is already selected.
            if (previousSelection is not null)
                previousSelection.IsSelected = false;
            // Example: children A (selected) and B; setting B.IsSelected true finds A, sets A
            // false (A's callback finds B selected and returns), then broadcasts
            // SelectionChanged(B, A).
            BroadcastSelectionChanged(child, previousSelection);
        }
    }

    private void BroadcastSelectionChanged(INode? selection, INode? previousSelection)
    {
        // The parent is the broadcasting node, not the selected child.
        Solution.OnNodeBroadcast(this, BroadcastOperation.SelectionChanged,
            new BroadcastSelectionChangedArgs(selection, previousSelection));
    }
    #endregion

    protected void AddChild(NodeLeaf child)
    {
        this.AssertStableLoadState();
        if (nodeLeafs_ is null)
            nodeLeafs_ = new List<NodeLeaf>(8);
        nodeLeafs_.Add(child);
        if (IsLoaded(out var solution))
            child.OnLoad(solution, LoadOperation.LoadExisting);
    }

    protected void RemoveChild(NodeLeaf child)
    {
        this.AssertStableLoadState();
        if (nodeLeafs_ is null)
            throw new InvalidOperationException();
        // Removing a leaf that is not in the list throws, as does removing from a node that never
        // had leaves.
        if (!nodeLeafs_.Remove(child))
            throw new InvalidOperationException();
        if (IsLoaded(out var solution))
            child.OnLoad(solution, LoadOperation.Unload);
    }

    private void AddErrorRecord(SolutionDocument solution)
    {
        // A second link does nothing; RemoveErrorRecord mirrors this with the same flag.
        if (linkedSolution_)
            return;
        // Only the highest nonzero level gets a record: with errors 1 and warnings 3, a single
        // Error record is added.
        linkedSolution_ = true;
        // These are mutually exclusive only because they can be, not because they should be.
        // Don't trust SolutionDocument.TreeViewStatusCounter, instead have the UI list all error records.
        if (errorCount_ != 0)
            solution.Status.AddRecord(this, StatusLevel.Error);
        else if (warningCount_ != 0)
            solution.Status.AddRecord(this, StatusLevel.Warning);
        else if (messageCount_ != 0)
            solution.Status.AddRecord(this, StatusLevel.Message);
    }

    private void RemoveErrorRecord(SolutionDocument solution)
    {
        if (!linkedSolution_)
            return;
        linkedSolution_ = false;
        // A record exists only while some count is nonzero, so only then is one removed.
        if (messageCount_ != 0 || warningCount_ != 0 || errorCount_ != 0)
            solution.Status.RemoveRecord(this);
    }

    #region Error status records API
    void INodeErrorAPI.AddError(StatusLevel level, int count) => AddError(level, count);

    protected void AddError(StatusLevel level = StatusLevel.Error, int count = 1)
    {
        if (level == StatusLevel.Message)
        {
            // A message record is added only when the node has no record yet, meaning no messages,
            // warnings or errors were counted.
            if (messageCount_ == 0 && linkedSolution_ && warningCount_ == 0 && errorCount_ == 0)
                solution_!.Status.AddRecord(this, level);
            messageCount_ += count;
        }
        else if (level == StatusLevel.Warning)
        {
            // When a message record already exists, AddRecord is called again for this node at
            // Warning level; with any error counted, the Error record stays.
            if (warningCount_ == 0 && linkedSolution_ && errorCount_ == 0)
                solution_!.Status.AddRecord(this, level);
            warningCount_ += count;
        }
        else if (level == StatusLevel.Error)
        {
            // Errors outrank the other levels, so the first error always updates the record.
            if (errorCount_ == 0 && linkedSolution_)
                solution_!.Status.AddRecord(this, level);
            errorCount_ += count;
        }
        else
        {
            // Levels other than the three counted ones throw.
            throw new NotSupportedException();
        }
    }

    void INodeErrorAPI.RemoveError(StatusLevel level, int count) => RemoveError(level, count);

    protected void RemoveError(StatusLevel level = StatusLevel.Error, int count = 1)
    {
        if (level == StatusLevel.Message)
        {
            // Removing more than was counted throws before any count changes.
            if (messageCount_ < count)
                throw new InvalidOperationException();
            messageCount_ -= count;
            if (messageCount_ == 0 && linkedSolution_ && warningCount_ == 0 && errorCount_ == 0)
                solution_!.Status.RemoveRecord(this);
        }
        else if (level == StatusLevel.Warning)
        {
            if (warningCount_ < count)
                throw new InvalidOperationException();
            warningCount_ -= count;
            // Example: warnings 1, messages 2, no errors; removing the warning re-adds the record
            // at Message level instead of removing it.
            if (warningCount_ == 0 && linkedSolution_ && errorCount_ == 0)
            {
                // Add underlying message level record if ready
                if (messageCount_ != 0)
                    solution_!.Status.AddRecord(this, StatusLevel.Message);
                else
                    solution_!.Status.RemoveRecord(this);
            }
        }
        else if (level == StatusLevel.Error)
        {
            if (errorCount_ < count)
                throw new InvalidOperationException();
            // Example: errors 2, warnings 0, messages 1; RemoveError(Error, 2) leaves errors at 0
            // and the record is re-added at Message level.
            errorCount_ -= count;
            if (errorCount_ == 0 && linkedSolution_)
            {
                // Add underlying message level record if ready
                if (warningCount_ != 0)
                    solution_!.Status.AddRecord(this, StatusLevel.Warning);
                else if (messageCount_ != 0)
                    solution_!.Status.AddRecord(this, StatusLevel.Message);
                else
                    solution_!.Status.RemoveRecord(this);
            }
        }
        else
        {
            throw new NotSupportedException();
        }
    }
    #endregion
}
