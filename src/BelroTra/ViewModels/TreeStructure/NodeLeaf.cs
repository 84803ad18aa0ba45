/*
 * Provides a base for non-node helpers that follow a section's load lifecycle and receive the
 * solution's batched broadcasts. The owning section drives OnLoad to move the helper through
 * Unloaded, Loading, Loaded, Unloading and back. It calls OnNodeBroadcast to deliver messages.
 * Both paths dispatch to empty virtual hooks that subclasses override.
 */
using BelroTra.ViewModels.ControlNodes;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.TreeStructure;

internal abstract class NodeLeaf : ObservableObject
{
	private LoadState loadState_;

	private SolutionDocument? solution_;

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

	/// <summary>
	/// While loaded, the solution captured in OnLoad is returned; otherwise it is resolved through
	/// the parent.
	/// </summary>
	public SolutionDocument? Solution => solution_ ?? SolutionSupport.GetSolution(Parent);

	public INode Parent { get; }

	protected NodeLeaf(INode parent)
	{
		Parent = parent;
	}

	/// <summary>
	/// Load and LoadExisting both require Unloaded; Unload requires Loaded and the same solution
	/// it was loaded with, otherwise it throws. The state is set before each hook, so OnLoading and
	/// OnUnloading see the transitional state.
	/// </summary>
	public void OnLoad(SolutionDocument solution, LoadOperation operation)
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
			// Stored before OnLoading so that Solution already returns it inside the hook.
			solution_ = solution;
			OnLoading(solution);
			LoadState = LoadState.Loaded;
			OnLoaded(solution);
			break;
		case LoadOperation.Unload:
			if (LoadState != LoadState.Loaded || solution != solution_)
			{
				throw new InvalidOperationException();
			}
			LoadState = LoadState.Unloading;
			OnUnloading(solution);
			LoadState = LoadState.Unloaded;
			OnUnloaded(solution);
			// Cleared only after OnUnloaded, so every unload hook can still read it through
			// Solution.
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

	public void OnNodeBroadcast(IReadOnlyCollection<BroadcastMessage> messages)
	{
		// Messages are ignored unless fully Loaded, including while Loading or Unloading; an
		// unrecognised operation throws NotImplementedException.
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
			// A rename is delivered as a rename followed by an Add flagged renameAdd, so Add
			// handlers can tell it from a fresh insertion.
			case BroadcastOperation.Rename:
				OnNodeRenamed(node, (BroadcastRenameArgs)broadcastArgs);
				OnNodeAdded(node, renameAdd: true);
				break;
			case BroadcastOperation.Changed:
				OnNodeChanged(node);
				break;
			case BroadcastOperation.SelectionChanged:
				OnSelectionChanged((BroadcastSelectionChangedArgs)broadcastArgs);
				break;
			case BroadcastOperation.ValueChanged:
				OnNodeValueChanged(node, (BroadcastValueChangedArgs)broadcastArgs);
				break;
			}
		}
	}

	protected virtual void OnNodeAdded(INode node, bool renameAdd)
	{
	}

	protected virtual void OnNodeRemoved(INode node)
	{
	}

	/// <summary>
	/// The args overloads unpack into the plain overloads; overriding an args overload without
	/// calling base means the plain overload is not reached.
	/// </summary>
	protected virtual void OnNodeRenamed(INode node, BroadcastRenameArgs args)
	{
		OnNodeRenamed(node, args.Name, args.PreviousName);
	}

	protected virtual void OnNodeRenamed(INode node, string name, string previousName)
	{
	}

	protected virtual void OnNodeChanged(INode node)
	{
	}

	protected virtual void OnSelectionChanged(BroadcastSelectionChangedArgs args)
	{
		OnNodeSelected(args.Selection, args.PreviousSelection);
	}

	protected virtual void OnNodeSelected(INode? selection, INode? previousSelection)
	{
	}

	protected virtual void OnNodeValueChanged(INode node, BroadcastValueChangedArgs args)
	{
		OnNodeValueChanged(node, args.Property, args.Value);
	}

	protected virtual void OnNodeValueChanged(INode node, IProperty property, PropertyValue value)
	{
	}
}
