/*
 * Builds the snippet view-model tree for scripting. A SnippetCollection holds one palette per
 * controller followed by one per device, groups belong to a palette, and chips inside groups each
 * produce a Lua snippet. Load and unload calls pass from the collection to its palettes and from
 * each group to its chips. Add, remove, rename and change broadcasts from the solution tree reach
 * the palette of the affected controller or device, or every controller palette for button styles
 * and visual states. Groups change their chips only through a proxy list, which keeps chip
 * loading, palette notification and group visibility in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WpfFramework.Mvvm;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.Scripting.SnippetPalettes;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm.Collections;
using Scripting.Controllers;

namespace BelroTra.ViewModels.Scripting
{
	/// <summary>
	/// Base of every node in the snippet tree. OnLoad and OnNodeBroadcast are the public entry
	/// points; they record state and dispatch each operation to a virtual hook. Subclasses override
	/// the hooks, not the entry points.
	/// </summary>
	internal abstract class SnippetBase : ObservableObject
	{
		protected SnippetBase(SnippetCollection collection)
		{
			Collection = collection;
		}

		/// <summary>
		/// Set before the hook runs, so OnLoaded and OnUnloaded already see the new value. The
		/// group proxy reads it to decide whether a chip added later must be loaded at once.
		/// </summary>
		protected bool IsLoaded { get; private set; }

		public SnippetCollection Collection { get; }

		public SolutionDocument Solution
		{
			// A node reaches its solution only through the collection it was built with.
			get { return (Collection.Solution); }
		}

		public void OnLoad(SolutionDocument solution, LoadOperation operation)
		{
			switch(operation)
			{
			case LoadOperation.Unload:
				{
					IsLoaded = false;
					OnUnloaded(solution);
					break;
				}
			default:
				{
					// Any operation other than Unload counts as a load, but values below zero or
					// above Unload are rejected first. For example, Load passes the check, sets
					// IsLoaded true and calls OnLoaded.
					if((operation < 0) || (operation > LoadOperation.Unload))
						throw new ArgumentOutOfRangeException(nameof(operation));
					IsLoaded = true;
					OnLoaded(solution);
					break;
				}
			}
		}

		protected virtual void OnLoaded(SolutionDocument solution)
		{
		}

		protected virtual void OnUnloaded(SolutionDocument solution)
		{
		}

		public void OnNodeBroadcast(INode node, BroadcastOperation operation, BroadcastArgs args)
		{
			switch(operation)
			{
			case BroadcastOperation.Add:
				OnNodeAdded(node);
				
				break;
			case BroadcastOperation.Remove:
				OnNodeRemoved(node);

				break;
			case BroadcastOperation.Rename:
				// The cast goes through object, so it compiles whatever the static relation
				// between the two types is. At run time, args must be a BroadcastRenameArgs for
				// Rename, or an InvalidCastException is thrown.
				OnNodeRenamed(node, (BroadcastRenameArgs)(object)args);

				break;
			case BroadcastOperation.Changed:
				OnNodeChanged(node);

				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(operation));
			}
		}

		protected virtual void OnNodeAdded(INode node)
		{
		}

		protected virtual void OnNodeRemoved(INode node)
		{
		}

		protected virtual void OnNodeRenamed(INode node, BroadcastRenameArgs args)
		{
		}

		protected virtual void OnNodeChanged(INode node)
		{
		}
	}

	/// <summary>
	/// Adds an expandable state and a title with change notification. Only subclasses can change
	/// the title.
	/// </summary>
	internal abstract class SnippetBaseEx : SnippetBase
	{
		private bool isExpanded_;
		private string title_;

		protected SnippetBaseEx(SnippetCollection collection, string title) : base(collection)
		{
			title_ = title;
		}

		public bool IsExpanded
		{
			get { return (isExpanded_); }
			set { this.UpdateProperty(ref isExpanded_, value); }
		}

		public string Title
		{
			get { return (title_); }
			protected set { this.UpdateProperty(ref title_, value); }
		}
	}

	/// <summary>
	/// Leaf of the tree. It takes its collection from its group, so a chip always shares its
	/// group's collection. Subclasses supply Available, Title and the Lua text returned by
	/// GetLuaSnippet.
	/// </summary>
	internal abstract class SnippetChip : SnippetBase
	{
		protected SnippetChip(SnippetGroup group) : base(group.Collection)
		{
			Group = group;
		}

		public SnippetGroup Group { get; }

		public abstract bool Available { get; }

		public abstract string Title { get; }

		public abstract string GetLuaSnippet();
	}

	/// <summary>
	/// Root of the snippet tree. As a leaf in the solution tree, it receives selection, add,
	/// remove, rename and change notifications and turns them into palette updates.
	/// </summary>
	internal sealed class SnippetCollection : NodeLeaf
	{
		/// <summary>
		/// Ordered list: the first numberOfControllers_ entries are ControllerPalette and the rest
		/// are DevicePalette. GetControllerPalettes and GetDevicePalettes rely on this order
		/// through Cast, which throws if the order is broken.
		/// </summary>
		private readonly NotifyingList<SnippetPalette> palettes_ = new NotifyingList<SnippetPalette>();
		private ControllerPalette localControllerPalette_;
		private int numberOfControllers_;

		public SnippetCollection(SolutionDocument solution) : base(solution)
		{
			// Outside code sees the palettes only through this read-only observable view.
			Palettes = new ObservableList<SnippetPalette>(palettes_);
		}

		/// <summary>
		/// Last value derived from a selected controller's family, false until a controller is
		/// selected. It is passed to each new palette, so palettes built later start with the
		/// current value.
		/// </summary>
		private bool GetAvailable { get; set; }

		public IReadOnlyList<SnippetPalette> Palettes { get; }

		/// <summary>
		/// At most one palette has LocalController set. The setter clears the flag on the old
		/// palette before setting it on the new one, and assigning the current palette does
		/// nothing.
		/// </summary>
		private ControllerPalette LocalControllerPalette
		{
			get { return (localControllerPalette_); }
			set
			{
				if(ReferenceEquals(value, localControllerPalette_))
					return;
				if(localControllerPalette_ != null)
					localControllerPalette_.LocalController = false;
				localControllerPalette_ = value;
				if(localControllerPalette_ != null)
					localControllerPalette_.LocalController = true;
			}
		}

		/// <summary>
		/// A non-null controller sets GetAvailable to false for the KCS family and true otherwise,
		/// then pushes it to each controller palette's PropertiesGroup and each device palette.
		/// Null leaves GetAvailable unchanged and only clears the local palette.
		/// </summary>
		private void SetLocalController(ControllerDocument controller)
		{
			if(controller != null)
			{
				bool getAvailable = (controller.ControllerDesc.Family != ControllerFamily.KCS);
				GetAvailable = getAvailable;
				foreach(ControllerPalette palette in GetControllerPalettes())
				{
					palette.PropertiesGroup.GetAvailable = getAvailable;
				}
				foreach(DevicePalette palette in GetDevicePalettes())
				{
					palette.GetAvailable = getAvailable;
				}
			}

			// Matched by reference. If no palette holds this exact controller, the local palette
			// becomes null.
			LocalControllerPalette = (controller == null ? null : GetControllerPalettes().FirstOrDefault(delegate(ControllerPalette palette) { return (ReferenceEquals(controller, palette.Controller)); }));
		}

		private IEnumerable<ControllerPalette> GetControllerPalettes()
		{
			// Example: with palettes [C1, C2, D1] and numberOfControllers_ 2, Take yields C1 and
			// C2, and Skip in GetDevicePalettes yields D1.
			return (palettes_.Take(numberOfControllers_).Cast<ControllerPalette>());
		}

		private IEnumerable<DevicePalette> GetDevicePalettes()
		{
			return (palettes_.Skip(numberOfControllers_).Cast<DevicePalette>());
		}

		/// <summary>
		/// Selecting a controller makes its palette local. Selecting anything else clears the local
		/// palette only when the previous selection was the local controller. So moving from a
		/// non-controller to another non-controller keeps the local palette.
		/// </summary>
		protected override void OnNodeSelected(INode selection, INode previousSelection)
		{
			base.OnNodeSelected(selection, previousSelection);

			ControllerDocument controller = (selection as ControllerDocument);
			if(controller != null)
			{
				SetLocalController(controller);
				return;
			}

			ControllerDocument previousController = (previousSelection as ControllerDocument);
			if(previousController != null)
			{
				if(ReferenceEquals(previousController, LocalControllerPalette?.Controller))
					SetLocalController(null);
			}
		}

		protected override void OnLoaded(SolutionDocument solution)
		{
			base.OnLoaded(solution);

			foreach(ControllerDocument controller in solution.Controllers)
			{
				var palette = new ControllerPalette(this, controller, GetAvailable);
				// The split point moves with each controller palette, so SetLocalController sees
				// only controller palettes before it and device palettes after it.
				palettes_.Insert(numberOfControllers_++, palette);
				// Called after the insert, so the lookup in SetLocalController finds the new
				// palette.
				if(controller.IsSelected)
					SetLocalController(controller);
			}

			// Device palettes are built after the controller loop, so they take the GetAvailable
			// value set by a selected controller.
			foreach(DeviceDocument device in solution.GetDevices())
			{
				var palette = new DevicePalette(this, device, GetAvailable);
				palettes_.Add(palette);
			}

			// Palettes are loaded only once every palette exists.
			foreach(SnippetPalette palette in palettes_)
				palette.OnLoad(solution, LoadOperation.Load);
		}

		protected override void OnUnloaded(SolutionDocument solution)
		{
			base.OnUnloaded(solution);

			// The local flag is cleared while the palette is still in the list, before anything is
			// unloaded.
			SetLocalController(null);
			foreach(SnippetPalette palette in palettes_)
				palette.OnLoad(solution, LoadOperation.Unload);
			numberOfControllers_ = 0;
			// Empties the list one item at a time from the end. For example, Count 3 removes index
			// 2, then 1, then 0.
			for(int n = palettes_.Count; n != 0; palettes_.RemoveAt(--n))
				;
		}

		/// <summary>
		/// Adds flagged renameAdd stop after base handling. Otherwise the node is routed by type: a
		/// controller gets a new palette, a device gets a new palette, a ButtonStyle or VisualState
		/// goes to every controller palette, and any other node goes to the palette of its
		/// controller ancestor. A node with no such ancestor is ignored.
		/// </summary>
		protected override void OnNodeAdded(INode node, bool renameAdd)
		{
			void OnControllerAdded(ControllerDocument controller)
			{
				var palette = new ControllerPalette(this, controller, GetAvailable);
				// Inserting at the split point and then incrementing keeps the new palette after
				// the controller palettes and before the first device palette. Example: [C1, D1]
				// with count 1 becomes [C1, C2, D1] with count 2.
				palettes_.Insert(numberOfControllers_++, palette);
				palette.OnLoad(Solution, LoadOperation.Load);
			}

			void OnDeviceAdded(DeviceDocument device)
			{
				var palette = new DevicePalette(this, device, GetAvailable);
				palettes_.Add(palette);
				palette.OnLoad(Solution, LoadOperation.Load);
			}

			void OnControllerDescendantAdded(ControllerDocument controller, INode node)
			{
				ControllerPalette palette = GetControllerPalettes().FirstOrDefault(delegate(ControllerPalette palette) { return (ReferenceEquals(palette.Controller, controller)); });
				palette?.OnNodeBroadcast(node, BroadcastOperation.Add, BroadcastArgs.Empty);
			}

			void OnStyleComponentAdded(INode node)
			{
				foreach(ControllerPalette palette in GetControllerPalettes())
				{
					palette.OnNodeBroadcast(node, BroadcastOperation.Add, BroadcastArgs.Empty);
				}
			}

			base.OnNodeAdded(node, renameAdd);

			if(renameAdd)
				return;

			ControllerDocument controllerDocument = (node as ControllerDocument);
			if(controllerDocument != null)
			{
				OnControllerAdded(controllerDocument);
				return;
			}

			DeviceDocument deviceDocument = (node as DeviceDocument);
			if(deviceDocument != null)
			{
				OnDeviceAdded(deviceDocument);
				return;
			}

			if((node is ButtonStyle) || (node is VisualState))
			{
				OnStyleComponentAdded(node);
				return;
			}

			ControllerDocument parentController;
			if(SolutionSupport.TryFindAncestor(node, out parentController))
				OnControllerDescendantAdded(parentController, node);
		}

		/// <summary>
		/// Uses the same routing as OnNodeAdded, with Remove broadcasts. Controller and device
		/// palettes are unloaded and dropped from the list.
		/// </summary>
		protected override void OnNodeRemoved(INode node)
		{
			void OnControllerRemoved(ControllerDocument controller)
			{
				ControllerPalette palette = GetControllerPalettes().FirstOrDefault(delegate(ControllerPalette palette) { return (ReferenceEquals(palette.Controller, controller)); });
				// A controller without a palette leaves the list and count unchanged.
				if(palette == null)
					return;
				// The local palette is cleared before unloading, so no removed palette keeps the
				// LocalController flag.
				if(ReferenceEquals(palette, LocalControllerPalette))
					SetLocalController(null);
				palette.OnLoad(Solution, LoadOperation.Unload);
				// The removed palette lies in the controller section, so decrementing keeps the
				// split between the two kinds. Example: [C1, C2, D1] with count 2, removing C1,
				// gives [C2, D1] with count 1.
				--numberOfControllers_;
				palettes_.Remove(palette);
			}

			void OnDeviceRemoved(DeviceDocument device)
			{
				DevicePalette palette = GetDevicePalettes().FirstOrDefault(delegate(DevicePalette palette) { return (ReferenceEquals(palette.Device, device)); });
				if(palette == null)
					return;
				palette.OnLoad(Solution, LoadOperation.Unload);
				palettes_.Remove(palette);
			}

			void OnControllerDescendantRemoved(ControllerDocument controller, INode node)
			{
				ControllerPalette palette = GetControllerPalettes().FirstOrDefault(delegate(ControllerPalette palette) { return (ReferenceEquals(palette.Controller, controller)); });
				palette?.OnNodeBroadcast(node, BroadcastOperation.Remove, BroadcastArgs.Empty);
			}

			void OnStyleComponentRemoved(INode node)
			{
				foreach(ControllerPalette palette in GetControllerPalettes())
				{
					palette.OnNodeBroadcast(node, BroadcastOperation.Remove, BroadcastArgs.Empty);
				}
			}

			base.OnNodeRemoved(node);

			ControllerDocument controllerDocument = (node as ControllerDocument);
			if(controllerDocument != null)
			{
				OnControllerRemoved(controllerDocument);
				return;
			}

			DeviceDocument deviceDocument = (node as DeviceDocument);
			if(deviceDocument != null)
			{
				OnDeviceRemoved(deviceDocument);
				return;
			}

			if((node is ButtonStyle) || (node is VisualState))
			{
				OnStyleComponentRemoved(node);
				return;
			}

			ControllerDocument parentController;
			if(SolutionSupport.TryFindAncestor(node, out parentController))
				OnControllerDescendantRemoved(parentController, node);
		}

		/// <summary>
		/// A renamed controller is passed to its own palette as the node. Devices, style components
		/// and controller descendants are routed as in OnNodeAdded. Renames have no renameAdd
		/// check.
		/// </summary>
		protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
		{
			void OnControllerOrDescendantOfRenamed(ControllerDocument controller, INode node, BroadcastRenameArgs args)
			{
				ControllerPalette palette = GetControllerPalettes().FirstOrDefault(delegate(ControllerPalette palette) { return (ReferenceEquals(palette.Controller, controller)); });
				palette?.OnNodeBroadcast(node, BroadcastOperation.Rename, args);
			}

			void OnDeviceRenamed(DeviceDocument device, BroadcastArgs args)
			{
				DevicePalette palette = GetDevicePalettes().FirstOrDefault(delegate(DevicePalette palette) { return (ReferenceEquals(palette.Device, device)); });
				palette?.OnNodeBroadcast(device, BroadcastOperation.Rename, args);
			}

			void OnStyleComponentRenamed(INode node, BroadcastRenameArgs args)
			{
				foreach(ControllerPalette palette in GetControllerPalettes())
				{
					palette.OnNodeBroadcast(node, BroadcastOperation.Rename, args);
				}
			}

			base.OnNodeRenamed(node, args);

			ControllerDocument controllerDocument = (node as ControllerDocument);
			if(controllerDocument != null)
			{
				OnControllerOrDescendantOfRenamed(controllerDocument, controllerDocument, args);
				return;
			}

			DeviceDocument deviceDocument = (node as DeviceDocument);
			if(deviceDocument != null)
			{
				OnDeviceRenamed(deviceDocument, args);
				return;
			}

			if((node is ButtonStyle) || (node is VisualState))
			{
				OnStyleComponentRenamed(node, args);
				return;
			}

			ControllerDocument parentController;
			if(SolutionSupport.TryFindAncestor(node, out parentController))
				OnControllerOrDescendantOfRenamed(parentController, node, args);
		}

		/// <summary>
		/// Same routing as OnNodeRenamed, with Changed and empty args.
		/// </summary>
		protected override void OnNodeChanged(INode node)
		{
			void OnControllerOrDescendantOfChanged(ControllerDocument controller, INode node)
			{
				ControllerPalette palette = GetControllerPalettes().FirstOrDefault(delegate(ControllerPalette palette) { return (ReferenceEquals(palette.Controller, controller)); });
				palette?.OnNodeBroadcast(node, BroadcastOperation.Changed, BroadcastArgs.Empty);
			}

			void OnDeviceChanged(DeviceDocument device)
			{
				DevicePalette palette = GetDevicePalettes().FirstOrDefault(delegate(DevicePalette palette) { return (ReferenceEquals(palette.Device, device)); });
				palette?.OnNodeBroadcast(device, BroadcastOperation.Changed, BroadcastArgs.Empty);
			}

			void OnStyleComponentChanged(INode node)
			{
				foreach(ControllerPalette palette in GetControllerPalettes())
				{
					palette?.OnNodeBroadcast(node, BroadcastOperation.Changed, BroadcastArgs.Empty);
				}
			}

			base.OnNodeChanged(node);

			ControllerDocument controllerDocument = (node as ControllerDocument);
			if(controllerDocument != null)
			{
				OnControllerOrDescendantOfChanged(controllerDocument, controllerDocument);
				return;
			}

			DeviceDocument deviceDocument = (node as DeviceDocument);
			if(deviceDocument != null)
			{
				OnDeviceChanged(deviceDocument);
				return;
			}

			if((node is ButtonStyle) || (node is VisualState))
			{
				OnStyleComponentChanged(node);
				return;
			}
			
			ControllerDocument parentController;
			if(SolutionSupport.TryFindAncestor(node, out parentController))
				OnControllerOrDescendantOfChanged(parentController, node);
		}
	}

	/// <summary>
	/// Holds chips and forwards load, unload and every broadcast to each chip after its own base
	/// handling. IsVisible is true only when the group has chips and subclasses have not set it to
	/// false.
	/// </summary>
	internal abstract class SnippetGroup : SnippetBaseEx
	{
		private bool isVisible_;
		private readonly NotifyingList<SnippetChip> chips_;
		private readonly Proxy chipsProxy_;
		/// <summary>
		/// Requested visibility, true by default. isVisible_ stays false until RefreshIsVisible
		/// first runs, which happens when the first chip is added through the proxy.
		/// </summary>
		private bool isVisibleProxy_ = true;

		protected SnippetGroup(SnippetPalette palette, string title) : base(palette.Collection, title)
		{
			Palette = palette;
			chips_ = new NotifyingList<SnippetChip>();
			chipsProxy_ = new(this);
			Chips = new ObservableList<SnippetChip>(chips_);
		}

		public SnippetPalette Palette { get; }

		public bool IsVisible
		{
			get { return (isVisible_); }
			protected set
			{
				// Compared against the requested value, not the computed one. On an empty group,
				// setting true changes nothing, and IsVisible stays false until chips arrive.
				if(value == isVisibleProxy_)
					return;
				isVisibleProxy_ = value;
				RefreshIsVisible();
			}
		}

		private void RefreshIsVisible()
		{
			// Example: two chips with a true request give true. Zero chips give false whatever was
			// requested.
			bool visible = ((chips_.Count != 0) && isVisibleProxy_);
			this.UpdateProperty(ref isVisible_, visible);
		}

		public IReadOnlyList<SnippetChip> Chips { get; }

		/// <summary>
		/// Subclasses change chips through this proxy, since it keeps loading, palette
		/// notifications and visibility in step. Chips is a read-only view of the same list.
		/// </summary>
		protected ISnippetChipList ChipsProxy
		{
			get { return (chipsProxy_); }
		}

		protected override void OnLoaded(SolutionDocument solution)
		{
			base.OnLoaded(solution);
			foreach(SnippetChip chip in chips_)
				chip.OnLoad(solution, LoadOperation.Load);
		}

		protected override void OnUnloaded(SolutionDocument solution)
		{
			base.OnUnloaded(solution);
			foreach(SnippetChip chip in chips_)
				chip.OnLoad(solution, LoadOperation.Unload);
		}

		protected override void OnNodeAdded(INode node)
		{
			base.OnNodeAdded(node);
			foreach(SnippetChip chip in chips_)
				chip.OnNodeBroadcast(node, BroadcastOperation.Add, BroadcastArgs.Empty);
		}

		protected override void OnNodeRemoved(INode node)
		{
			base.OnNodeRemoved(node);
			foreach(SnippetChip chip in chips_)
				chip.OnNodeBroadcast(node, BroadcastOperation.Remove, BroadcastArgs.Empty);
		}

		protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
		{
			base.OnNodeRenamed(node, args);
			foreach(SnippetChip chip in chips_)
				chip.OnNodeBroadcast(node, BroadcastOperation.Rename, args);
		}

		protected override void OnNodeChanged(INode node)
		{
			base.OnNodeChanged(node);
			foreach(SnippetChip chip in chips_)
				chip.OnNodeBroadcast(node, BroadcastOperation.Changed, BroadcastArgs.Empty);
		}

		/// <summary>
		/// ISnippetChipList over the group's chips_. Each change loads or unloads the affected
		/// chips while the group is loaded and reports the change to the palette.
		/// </summary>
		private class Proxy : ISnippetChipList
		{
			private readonly SnippetPalette palette_;
			private readonly SnippetGroup group_;
			private readonly IList<SnippetChip> chipList_;

			public Proxy(SnippetGroup group)
			{
				// The group constructor assigns Palette before it creates the proxy, so this reads
				// the group's palette rather than null.
				palette_ = group.Palette;
				group_ = group;
				chipList_ = group.chips_;
			}

			public bool IsReadOnly
			{
				get { return (false); }
			}

			public int Count
			{
				get { return (chipList_.Count); }
			}

			public SnippetChip this[int index]
			{
				get { return (chipList_[index]); }
				set
				{
					// The new chip is loaded before the old one is unloaded. The palette then
					// receives the swap, new chip first.
					SnippetChip areChip = chipList_[index];
					chipList_[index] = value;
					if(group_.IsLoaded)
					{
						SolutionDocument solution = group_.Solution;
						value.OnLoad(solution, LoadOperation.Load);
						areChip.OnLoad(solution, LoadOperation.Unload);
					}
					palette_.OnSwappedChip(value, areChip);
				}
			}

			public bool Contains(SnippetChip chip)
			{
				return (chipList_.Contains(chip));
			}

			public int IndexOf(SnippetChip chip)
			{
				return (chipList_.IndexOf(chip));
			}

			public void Add(SnippetChip chip)
			{
				// Visibility can only change when the list goes from empty to non-empty, so the
				// refresh runs only in that case.
				bool addToEmpty = (chipList_.Count == 0);

				chipList_.Add(chip);
				if(group_.IsLoaded)
					chip.OnLoad(group_.Solution, LoadOperation.Load);
				palette_.OnAddedChip(chip);
				if(addToEmpty)
					group_.RefreshIsVisible();
			}

			public void AddRange(params SnippetChip[] chips)
			{
				// Solution and IsLoaded are read once for the whole batch, and visibility is
				// refreshed once after all chips. With an empty array on an empty list, the
				// refresh still runs and IsVisible stays false.
				SolutionDocument solution = group_.Solution;
				bool isLoaded = group_.IsLoaded;
				bool addToEmpty = (chipList_.Count == 0);

				foreach(SnippetChip chip in chips)
				{
					chipList_.Add(chip);
					if(isLoaded)
						chip.OnLoad(solution, LoadOperation.Load);
					palette_.OnAddedChip(chip);
				}

				if(addToEmpty)
					group_.RefreshIsVisible();
			}

			public void Insert(int index, SnippetChip chip)
			{
				bool addToEmpty = (chipList_.Count == 0);

				chipList_.Insert(index, chip);
				if(group_.IsLoaded)
					chip.OnLoad(group_.Solution, LoadOperation.Load);
				palette_.OnAddedChip(chip);
				if(addToEmpty)
					group_.RefreshIsVisible();
			}

			public bool Remove(SnippetChip chip)
			{
				// The palette is told before the chip is unloaded and before it leaves the list,
				// so the palette can still see it in the group.
				palette_.OnRemovingChip(chip);
				if(group_.IsLoaded)
					chip.OnLoad(group_.Solution, LoadOperation.Unload);
				bool removed = chipList_.Remove(chip);
				if(removed && (chipList_.Count == 0))
					group_.RefreshIsVisible();
				return (removed);
			}

			public void RemoveAt(int index)
			{
				// Reading the chip first means an out-of-range index throws before any
				// notification or unload.
				SnippetChip chip = chipList_[index];
				palette_.OnRemovingChip(chip);
				if(group_.IsLoaded)
					chip.OnLoad(group_.Solution, LoadOperation.Unload);
				chipList_.RemoveAt(index);
				if(chipList_.Count == 0)
					group_.RefreshIsVisible();
			}

			public void Clear()
			{
				// An empty list returns early, so the palette gets no OnClearedChips.
				if(chipList_.Count == 0)
					return;
				if(group_.IsLoaded)
				{
					SolutionDocument solution = group_.Solution;
					foreach(SnippetChip chip in chipList_)
						chip.OnLoad(solution, LoadOperation.Unload);
				}
				chipList_.Clear();
				// The palette gets one OnClearedChips for the group after the list is emptied, not
				// one OnRemovingChip per chip.
				palette_.OnClearedChips(group_);
				group_.RefreshIsVisible();
			}

			public void CopyTo(SnippetChip[] array, int arrayIndex)
			{
				chipList_.CopyTo(array, arrayIndex);
			}

			/// <summary>
			/// Reading members such as this pass straight to the underlying list and send no
			/// notifications.
			/// </summary>
			public IEnumerator<SnippetChip> GetEnumerator()
			{
				return (chipList_.GetEnumerator());
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return (chipList_.GetEnumerator());
			}
		}
	}
}
