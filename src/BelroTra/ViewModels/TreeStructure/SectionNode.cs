/*
 * Provides a base for tree sections that own an ordered list of typed child nodes and an optional
 * list of NodeLeaf helpers. It keeps them in step with a backing model, the solution's load
 * lifecycle and a single selected child. Children are built while unloaded through CreateChildren
 * or LoadChildren, or edited later through Insert, Move, Remove and Swap. Those edits update model
 * order, the lazily built NullSelectionList and child load state together. OnLoad cascades loading
 * and unloading to leaves and children in mirrored order, and OnNodeBroadcast passes messages down
 * before handling them itself.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using WpfFramework.Mvvm;
using WpfFramework.Mvvm.Collections;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.TreeStructure;

internal abstract class SectionNode<TChildType> : ObservableObject, ISectionNode, INode, ISupportName, ISupportNameEx, ISupportNullSelectionList<TChildType>, ISupportChildNameChanged where TChildType : class, INode
{
	protected delegate TChildType ChildCreatorFunc<T>(T seed);

	protected delegate TChildType ChildCreatorFuncEx<T>(int index, T seed);

	protected delegate TChildType ChildLoaderFunc(XElement element);

	protected delegate TChildType ChildLoaderFuncEx(int index, XElement element);

	private SolutionDocument? solution_;

	/// <summary>
	/// All edits go to children_; callers reach it only through childrenProxy_ via Children.
	/// </summary>
	private readonly NotifyingList<TChildType> children_ = new NotifyingList<TChildType>();

	private readonly ObservableList<TChildType> childrenProxy_;

	/// <summary>
	/// Set through the field during initial creation, so no notification is raised, but through
	/// ChildCount on later inserts and removals.
	/// </summary>
	private int childCount_;

	private LoadState loadState_;

	protected NodeModel Model => NullableModel ?? throw new InvalidOperationException();

	protected NodeModel? NullableModel { get; }

	public string Name { get; }

	public string ExtendedName => Name;

	private bool isSelected_;

	private TChildType? selectedChild_;

	private NotifyingList<NameValueClass<TChildType?>>? selectionList_;

	private ObservableList<NameValueClass<TChildType?>>? selectionListProxy_;

	public string? Description { get; }

	public object? Icon { get; }

	public bool UserCanDelete => false;

	public SolutionDocument? Solution => solution_ ?? SolutionSupport.GetSolution(this);

	public INode Parent { get; }

	IReadOnlyCollection<INode> ISectionNode.Children => childrenProxy_;

	public IReadOnlyList<TChildType> Children => childrenProxy_;

	public int ChildCount
	{
		get
		{
			return childCount_;
		}
		private set
		{
			UpdateProperty(ref childCount_, value, "ChildCount");
		}
	}

	/// <summary>
	/// Helpers registered through AddChild(NodeLeaf), created on first use with capacity 8.
	/// </summary>
	private List<NodeLeaf>? nodeLeafs_;

	/// <summary>
	/// Loading and Unloading count as not loaded, so callers only load or unload a child when this
	/// section has fully settled.
	/// </summary>
	private bool IsLoaded([NotNullWhen(true)] out SolutionDocument? solution)
	{
		solution = solution_;
		return loadState_ == LoadState.Loaded;
	}

	protected SectionNode(INode parent, string name)
	{
		Name = name;
		Parent = parent;
		childrenProxy_ = new ObservableList<TChildType>(children_);
	}

	protected SectionNode(NodeModel model, INode parent, string name)
		: this(parent, name)
	{
		NullableModel = model;
	}

	public override string ToString()
	{
		return "Section " + Name;
	}

	public bool TryGetParent([NotNullWhen(true)] out INode? parent)
	{
		parent = Parent;
		return true;
	}

	protected void AddChildren(IEnumerable<TChildType> seeds)
	{
		CreateChildren(seeds, (int index, TChildType seed) => seed);
	}

	protected void CreateChildren<T>(IEnumerable<T> seeds, ChildCreatorFunc<T> childCreatorFunc)
	{
		CreateChildren(seeds, (int index, T seed) => childCreatorFunc(seed));
	}

	/// <summary>
	/// Valid only while unloaded; children are appended in seed order and OnChildInserted receives
	/// the running count, e.g. seeds A, B give (0, A, 1) then (1, B, 2). No model reorder or load
	/// happens here.
	/// </summary>
	protected void CreateChildren<T>(IEnumerable<T> seeds, ChildCreatorFuncEx<T> childCreatorFunc)
	{
		SolutionSupport.AssertUnloadedAndSubTreeModifiable(this);
		int index = 0;
		foreach (T seed in seeds)
		{
			TChildType child = childCreatorFunc(index, seed);
			children_.Add(child);
			OnChildInserted(index, child, index + 1);
			index++;
		}
		// Writes the field directly, raising no ChildCount change notification.
		childCount_ = index;
	}

	protected void LoadChildren(ChildLoaderFunc childLoaderFunc)
	{
		LoadChildren((int index, XElement element) => childLoaderFunc(element));
	}

	protected void LoadChildren(ChildLoaderFuncEx childLoaderFunc)
	{
		SolutionSupport.AssertUnloadedAndSubTreeModifiable(this);
		// Each child element of the model is passed to the loader; a null result skips that
		// element without consuming an index, so indices stay dense.
		IEnumerable<XElement> childElements = Model.GetChildElements(null);
		int index = 0;
		foreach (XElement childElement in childElements)
		{
			TChildType child = childLoaderFunc(index, childElement);
			if (child != null)
			{
				children_.Add(child);
				OnChildInserted(index, child, index + 1);
				index++;
			}
		}
		childCount_ = index;
	}

	public LoadState LoadState
	{
		get
		{
			return loadState_;
		}
		private set
		{
			UpdateProperty(ref loadState_, value, "LoadState");
		}
	}

	public virtual void OnLoad(SolutionDocument solution, LoadOperation operation)
	{
		switch (operation)
		{
		case LoadOperation.Load:
		case LoadOperation.LoadExisting:
			if (LoadState != LoadState.Unloaded)
			{
				throw new InvalidOperationException();
			}
			LoadState = LoadState.Loading;
			solution_ = solution;
			OnLoading(solution);
			// Load order is OnLoading, leaves, children, then Loaded and OnLoaded; the unload
			// branch walks children before leaves, the reverse.
			if (nodeLeafs_ != null)
			{
				foreach (NodeLeaf nodeLeaf in nodeLeafs_)
				{
					nodeLeaf.OnLoad(solution, operation);
				}
			}
			if (children_ != null)
			{
				foreach (TChildType child in children_)
				{
					child.OnLoad(solution, operation);
				}
			}
			LoadState = LoadState.Loaded;
			OnLoaded(solution);
			// Only LoadExisting announces this section as added; a Load subtree raises no Add
			// broadcast here.
			if (operation == LoadOperation.LoadExisting)
			{
				solution.OnNodeBroadcast(this, BroadcastOperation.Add, BroadcastArgs.Empty);
			}
			break;
		case LoadOperation.Unload:
			if (LoadState != LoadState.Loaded || solution != solution_)
			{
				throw new InvalidOperationException();
			}
			// The Remove broadcast is sent while still Loaded and before any descendant unloads,
			// so listeners see the subtree intact.
			solution.OnNodeBroadcast(this, BroadcastOperation.Remove, BroadcastArgs.Empty);
			LoadState = LoadState.Unloading;
			OnUnloading(solution);
			if (children_ != null)
			{
				foreach (TChildType child in children_)
				{
					child.OnLoad(solution, operation);
				}
			}
			if (nodeLeafs_ != null)
			{
				foreach (NodeLeaf nodeLeaf in nodeLeafs_)
				{
					nodeLeaf.OnLoad(solution, operation);
				}
			}
			LoadState = LoadState.Unloaded;
			OnUnloaded(solution);
			solution_ = null;
			break;
		default:
			throw new NotImplementedException();
		}
	}

	protected virtual void OnLoading(SolutionDocument solution)
	{
	}

	protected virtual void OnLoaded(SolutionDocument solution)
	{
	}

	protected virtual void OnUnloading(SolutionDocument solution)
	{
	}

	protected virtual void OnUnloaded(SolutionDocument solution)
	{
	}

	public virtual void OnNodeBroadcast(IReadOnlyCollection<BroadcastMessage> messages)
	{
		// Descendants receive messages while this section is Loading or Loaded, leaves before
		// children, but this section's own hooks run only once it is fully Loaded.
		LoadState loadState = LoadState;
		if (loadState != LoadState.Loaded && loadState != LoadState.Loading)
		{
			return;
		}
		if (nodeLeafs_ != null)
		{
			foreach (NodeLeaf nodeLeaf in nodeLeafs_)
			{
				nodeLeaf.OnNodeBroadcast(messages);
			}
		}
		foreach (TChildType child in children_)
		{
			child.OnNodeBroadcast(messages);
		}
		if (LoadState != LoadState.Loaded)
		{
			return;
		}
		foreach (var (node, broadcastOperation, broadcastArgs) in messages)
		{
			switch (broadcastOperation)
			{
			default:
				throw new NotImplementedException();
			case BroadcastOperation.Add:
				OnNodeAdded(node, renameAdd: false);
				break;
			case BroadcastOperation.Remove:
				OnNodeRemoved(node);
				break;
			case BroadcastOperation.Rename:
			{
				// Unlike NodeLeaf, the args are unpacked inline; a rename is again followed by an
				// Add with renameAdd true.
				BroadcastRenameArgs broadcastRenameArgs = (BroadcastRenameArgs)broadcastArgs;
				OnNodeRenamed(node, broadcastRenameArgs.Name, broadcastRenameArgs.PreviousName);
				OnNodeAdded(node, renameAdd: true);
				break;
			}
			case BroadcastOperation.Changed:
				OnNodeChanged(node);
				break;
			case BroadcastOperation.SelectionChanged:
			{
				BroadcastSelectionChangedArgs broadcastSelectionChangedArgs = (BroadcastSelectionChangedArgs)broadcastArgs;
				OnNodeSelected(broadcastSelectionChangedArgs.Selection, broadcastSelectionChangedArgs.PreviousSelection);
				break;
			}
			case BroadcastOperation.ValueChanged:
			{
				BroadcastValueChangedArgs broadcastValueChangedArgs = (BroadcastValueChangedArgs)broadcastArgs;
				OnNodeValueChanged(node, broadcastValueChangedArgs.Property, broadcastValueChangedArgs.Value);
				break;
			}
			}
		}
	}

	protected virtual void OnNodeAdded(INode node, bool renameAdd)
	{
	}

	protected virtual void OnNodeRemoved(INode node)
	{
	}

	protected virtual void OnNodeRenamed(INode node, string name, string previousName)
	{
	}

	protected virtual void OnNodeChanged(INode node)
	{
	}

	protected virtual void OnNodeSelected(INode? selection, INode? previousSelection)
	{
	}

	protected virtual void OnNodeValueChanged(INode node, IProperty property, PropertyValue value)
	{
	}

	public bool IsSelected
	{
		get
		{
			return isSelected_;
		}
		set
		{
			// Only real changes act; the parent is told before PropertyChanged is raised, and it
			// may change selection in turn.
			if (value != isSelected_)
			{
				isSelected_ = value;
				Parent.OnChildIsSelectedChanged(this, value);
				RaisePropertyChanged("IsSelected");
			}
		}
	}

	INode ISectionNode.SelectedChild
	{
		get
		{
			return SelectedChild!;
		}
		set
		{
			SelectedChild = (TChildType)value;
		}
	}

	private bool SelectedChildInitialized { get; set; }

	private TChildType? SelectedChildInternal => selectedChild_;

	public TChildType? SelectedChild
	{
		get
		{
			// The first read picks a default through OnGetSelectedChild, marks it selected and
			// broadcasts, but raises no SelectedChild change. selectedChild_ is assigned before
			// IsSelected, so the child's callback into OnChildIsSelectedChanged finds it already
			// current and returns.
			if (!SelectedChildInitialized)
			{
				SelectedChildInitialized = true;
				TChildType? defaultChild = OnGetSelectedChild(null);
				if (defaultChild != null)
				{
					selectedChild_ = defaultChild;
					defaultChild.IsSelected = true;
					BroadcastSelectionChanged(selectedChild_, null);
				}
			}
			return selectedChild_;
		}
		set
		{
			SelectedChildInitialized = true;
			TChildType? previousChild = selectedChild_;
			if (value == previousChild)
			{
				return;
			}
			// Assigning the field first makes both children's IsSelected callbacks see the new
			// state and return early instead of re-selecting.
			selectedChild_ = value;
			if (previousChild != null)
			{
				previousChild.IsSelected = false;
			}
			if (value != null)
			{
				value.IsSelected = true;
			}
			BroadcastSelectionChanged(selectedChild_, previousChild);
			RaisePropertyChanged("SelectedChild");
		}
	}

	public void OnChildIsSelectedChanged(INode child, bool isSelected)
	{
		// Called from a child's IsSelected setter. Deselecting the current child moves selection
		// to OnGetSelectedChild's choice, and with the default choice a lone child is simply
		// reselected.
		if (isSelected && !children_.Contains<INode>(child))
		{
			throw new InvalidOperationException();
		}
		SelectedChildInitialized = true;
		TChildType? previousChild = selectedChild_;
		if (child == previousChild)
		{
			if (isSelected)
			{
				return;
			}
			TChildType? nextChild = OnGetSelectedChild(previousChild);
			if (nextChild == previousChild)
			{
				// Reselecting re-enters this method with isSelected true for the current child,
				// which returns immediately.
				previousChild.IsSelected = true;
				return;
			}
			selectedChild_ = nextChild;
			if (nextChild != null)
			{
				nextChild.IsSelected = true;
			}
			BroadcastSelectionChanged(selectedChild_, previousChild);
			RaisePropertyChanged("SelectedChild");
		}
		else
		{
			if (!isSelected)
			{
				return;
			}
			// The newly selected child replaces the current one; deselecting the previous child
			// re-enters with a non-current child and false, which returns.
			selectedChild_ = (TChildType)child;
			if (previousChild != null)
			{
				previousChild.IsSelected = false;
			}
			BroadcastSelectionChanged(selectedChild_, previousChild);
			RaisePropertyChanged("SelectedChild");
		}
	}

	/// <summary>
	/// The default is the first child when none was selected, otherwise the next one with
	/// wrap-around: with three children, after index 2 it returns index 0. A child not found gives
	/// index 0, and an empty list gives null.
	/// </summary>
	protected virtual TChildType? OnGetSelectedChild(TChildType? previousSelectedChild)
	{
		if (children_.Count == 0)
		{
			return null;
		}
		if (previousSelectedChild == null)
		{
			return children_[0];
		}
		int index = Children.IndexOf(previousSelectedChild);
		if (++index == Children.Count)
		{
			index = 0;
		}
		return Children[index];
	}

	private void BroadcastSelectionChanged(TChildType? selection, TChildType? previousSelection)
	{
		// Requires Solution to resolve; a null solution throws NullReferenceException here.
		Solution!.OnNodeBroadcast(this, BroadcastOperation.SelectionChanged, new BroadcastSelectionChangedArgs(selection, previousSelection));
	}

	public IReadOnlyList<NameValueClass<TChildType?>> NullSelectionList
	{
		get
		{
			// Built once; later edits keep it in step rather than rebuilding it.
			if (selectionListProxy_ != null)
			{
				return selectionListProxy_;
			}
			selectionList_ = new NotifyingList<NameValueClass<TChildType?>>();
			selectionListProxy_ = new ObservableList<NameValueClass<TChildType?>>(selectionList_);
			selectionList_.Add(new NameValueClass<TChildType?>("<none>", default(TChildType)));
			foreach (TChildType child in children_)
			{
				selectionList_.Add(new NameValueClass<TChildType?>(child.Name, child));
			}
			return selectionListProxy_;
		}
	}

	public void OnChildNameChanged(INode child, string name)
	{
		if (selectionList_ != null)
		{
			// First throws InvalidOperationException if the child has no entry; only that entry's
			// name changes.
			selectionList_.First((NameValueClass<TChildType?> item) => item.Value == child).Name = name;
		}
	}

	protected void AddChild(NodeLeaf child)
	{
		// A leaf joins a loaded section immediately through LoadExisting and is unloaded on
		// removal; removing an unknown leaf throws.
		SolutionSupport.AssertStableLoadState(this);
		if (nodeLeafs_ == null)
		{
			nodeLeafs_ = new List<NodeLeaf>(8);
		}
		nodeLeafs_.Add(child);
		if (IsLoaded(out SolutionDocument? solution))
		{
			child.OnLoad(solution, LoadOperation.LoadExisting);
		}
	}

	protected void RemoveChild(NodeLeaf child)
	{
		SolutionSupport.AssertStableLoadState(this);
		if (nodeLeafs_ == null)
		{
			throw new InvalidOperationException();
		}
		if (!nodeLeafs_.Remove(child))
		{
			throw new InvalidOperationException();
		}
		if (IsLoaded(out SolutionDocument? solution))
		{
			child.OnLoad(solution, LoadOperation.Unload);
		}
	}

	public void AddChild(TChildType child)
	{
		InsertChild(children_.Count, child);
	}

	public void InsertChild(int index, TChildType child)
	{
		SolutionSupport.AssertSubTreeModifiable(this);
		if (child.Parent != this)
		{
			throw new ArgumentException("Not a child", "child");
		}
		children_.Insert(index, child);
		ChildCount = children_.Count;
		OnChildInserted(index, child, ChildCount);
		// The model is reordered only when inserting before the end: inserting at 0 into [A, B]
		// gives count 3, and index + 1 = 1 ≠ 3, so it reorders; an append leaves the model order
		// as it is.
		if (NullableModel != null && index + 1 != children_.Count)
		{
			NullableModel.ReorderChildren(children_);
		}
		selectionList_?.Insert(index + 1, new NameValueClass<TChildType?>(child.Name, child));
		if (IsLoaded(out SolutionDocument? solution))
		{
			child.OnLoad(solution, LoadOperation.LoadExisting);
		}
		// A child inserted after selection was initialized with nothing selected becomes the
		// selection.
		if (SelectedChildInitialized && SelectedChildInternal == null)
		{
			SelectedChild = child;
		}
	}

	protected virtual void OnChildInserted(int index, TChildType child, int count)
	{
	}

	public void MoveChild(int oldIndex, int newIndex)
	{
		children_.Move(oldIndex, newIndex);
		OnChildMoved(oldIndex, newIndex);
		NullableModel?.ReorderChildren(children_);
		selectionList_?.Move(oldIndex + 1, newIndex + 1);
	}

	protected virtual void OnChildMoved(int oldIndex, int newIndex)
	{
	}

	public void RemoveChild(TChildType child)
	{
		int num = children_.IndexOf(child);
		if (num != -1)
		{
			RemoveChildAt(num);
		}
	}

	public void RemoveChildAt(int index)
	{
		SolutionSupport.AssertSubTreeModifiable(this);
		TChildType val = children_[index];
		// The model entry is removed first, then the list entry and selection entry; the child is
		// unloaded only after it has left the list.
		NullableModel?.RemoveChild(val);
		children_.RemoveAt(index);
		ChildCount = children_.Count;
		OnChildRemoved(index, val, ChildCount);
		selectionList_?.RemoveAt(index + 1);
		if (IsLoaded(out SolutionDocument? solution))
		{
			val.OnLoad(solution, LoadOperation.Unload);
		}
		// A removed selected child passes selection to its predecessor, or to the new first child
		// when index was 0. For example, removing index 2 of [A, B, C] selects B, and removing A
		// from [A, B] selects B.
		if (val == SelectedChildInternal)
		{
			if (index > 0)
			{
				SelectedChild = children_[index - 1];
			}
			else if (children_.Count > 0)
			{
				SelectedChild = children_[0];
			}
			else
			{
				SelectedChild = null;
			}
		}
	}

	protected virtual void OnChildRemoved(int index, TChildType child, int count)
	{
	}

	public void SwapChild(TChildType oldChild, TChildType child)
	{
		int num = children_.IndexOf(oldChild);
		if (num != -1)
		{
			SwapChildAt(num, child);
		}
	}

	public void SwapChildAt(int index, TChildType child)
	{
		SolutionSupport.AssertSubTreeModifiable(this);
		if (child.Parent != this)
		{
			throw new ArgumentException("Not a child", "child");
		}
		// The new child is inserted before the old one, so the old child shifts to index + 1 and
		// its selection entry to index + 2, where both are then removed.
		TChildType val = children_[index];
		children_.Insert(index, child);
		OnChildInserted(index, child, children_.Count);
		selectionList_?.Insert(index + 1, new NameValueClass<TChildType?>(child.Name, child));
		NullableModel?.RemoveChild(val);
		children_.RemoveAt(index + 1);
		OnChildRemoved(index + 1, val, children_.Count);
		selectionList_?.RemoveAt(1 + index + 1);
		NullableModel?.ReorderChildren(children_);
		// The new child loads before OnNodeSwapped and the old one unloads after, so both are
		// loaded when the solution is told of the swap.
		if (IsLoaded(out SolutionDocument? solution))
		{
			child.OnLoad(solution, LoadOperation.LoadExisting);
			solution.OnNodeSwapped(val, child);
			val.OnLoad(solution, LoadOperation.Unload);
		}
		// Selection passes to the replacement rather than to a neighbour.
		if (val == SelectedChildInternal)
		{
			SelectedChild = child;
		}
	}
}
