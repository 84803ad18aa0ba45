/*
 * Keeps a reference from a parent model node to an action of some control node, stored as a
 * global-reference string in the parent's "Action" attribute. The constructor only parses the
 * stored names, and the live IAction is resolved later, on load or when a matching node is added.
 * It is dropped when that node is removed or the pointer unloads. Setting Action writes the
 * attribute back, and every update recomputes the error on the parent and invokes the optional
 * callback.
 */
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Models;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;

namespace BelroTra.ViewModels.ControlNodes
{
	internal sealed class ActionPointer : NodeLeaf
	{
		/// <summary>
		/// The callback gets whether a reference is stored and the resolved action, which is null
		/// while the reference is unresolved.
		/// </summary>
		public delegate void ActionUpdatedCallbackHandler(bool actionSelected, IAction? action);

		private static readonly XName ActionXName = "Action";

		private readonly NodeModel parentModel_;
		private readonly ActionUpdatedCallbackHandler? callback_;
		/// <summary>
		/// True whenever the attribute holds a parsable reference, even if no matching action
		/// exists yet; the two names below are its parsed parts.
		/// </summary>
		private bool actionSelected_;
		private string? controlNodeName_;
		private string? actionName_;
		private IAction? action_;
		private string? errorMessage_;

		public static XName GetActionXName()
		{
			return ActionXName;
		}

		public ActionPointer(INode parent, NodeModel parentModel, ActionUpdatedCallbackHandler? callback = null) : base(parent)
		{
			parentModel_ = parentModel;
			callback_ = callback;
			// If the stored string fails DeconstructGlobalRef, the pointer starts unselected, just
			// as with no attribute.
			string? value = parentModel.DefineAttributeSetDefault(ActionXName, (string?)null);
			if (value != null && SolutionSupport.DeconstructGlobalRef(value, out string? controlNodeName, out string? actionName))
			{
				actionSelected_ = true;
				controlNodeName_ = controlNodeName;
				actionName_ = actionName;
			}
			// No change notification during construction; this gives GlobalName its first value.
			SetGlobalName(raisePropertyChanged: false);
		}

		protected override void OnLoaded(SolutionDocument solution)
		{
			base.OnLoaded(solution);
			// Runs before resolving so a selected but missing action is flagged; a later SetAction
			// recomputes it.
			UpdateErrorMessage();
			if (action_ != null || !ActionSelected)
			{
				return;
			}

			// The first control node with a matching name wins; a missing node or action leaves
			// the pointer unresolved with its error in place.
			IControlNode? controlNode = solution.GetControlNodes().FirstOrDefault((IControlNode n) => n.Name == controlNodeName_);
			if (controlNode == null)
			{
				return;
			}

			IAction? action = controlNode.GetActions().FirstOrDefault((IAction a) => a.Name == actionName_);
			if (action != null)
			{
				SetAction(action);
			}
		}

		protected override void OnUnloaded(SolutionDocument solution)
		{
			base.OnUnloaded(solution);
			// Drops only the live action; updateAttribute stays false, so the stored reference
			// survives and can be resolved on the next load.
			SetAction(null);
			// Cleared after SetAction, which may have set an error, so the parent's error count is
			// released.
			ErrorMessage = null;
		}

		protected override void OnNodeAdded(INode node, bool renameAdd)
		{
			base.OnNodeAdded(node, renameAdd);
			// Lets a reference saved before its target existed bind once that node joins the tree.
			if (action_ != null || !ActionSelected)
			{
				return;
			}

			IAction? action = TestCandidateNode(node, controlNodeName_, actionName_);
			if (action != null)
			{
				SetAction(action);
			}
		}

		/// <summary>
		/// An IAction whose name matches but whose control node differs returns null at once,
		/// without the device check.
		/// </summary>
		public static IAction? TestCandidateNode(INode node, string? controlNodeName, string? actionName)
		{
			if (node is IAction action && action.Name == actionName)
			{
				if (action.ControlNode.Name == controlNodeName)
				{
					return action;
				}
				return null;
			}
			if (node is DeviceDocument device && device.Name == controlNodeName)
			{
				foreach (DeviceActionAdapter deviceAction in device.GetActions())
				{
					if (deviceAction.Name == actionName)
					{
						return deviceAction;
					}
				}
			}
			return null;
		}

		protected override void OnNodeRemoved(INode node)
		{
			base.OnNodeRemoved(node);
			if (action_ != null && CompareNode(node, action_))
			{
				SetAction(null);
			}
		}

		/// <summary>
		/// Plain actions match only themselves by reference; a DeviceActionAdapter counts as
		/// removed when its owning device node is removed.
		/// </summary>
		public static bool CompareNode(INode node, IAction action)
		{
			if (!(action is DeviceActionAdapter))
			{
				return node == action;
			}
			DeviceDocument? device = node as DeviceDocument;
			if (device != null)
			{
				return node == action.ControlNode;
			}
			return false;
		}

		protected override void OnNodeRenamed(INode node, string name, string previousName)
		{
			base.OnNodeRenamed(node, name, previousName);
			// Renaming the action or its control node rewrites the stored reference from the live
			// names, then the global name.
			if (action_ != null && (node == action_ || node == action_.ControlNode))
			{
				UpdateAttribute();
				SetGlobalName();
			}
		}

		public bool NullValid { get; init; } = false;

		public bool ActionSelected
		{
			get => actionSelected_;
			private set => this.UpdateProperty(ref actionSelected_, value, "ActionSelected");
		}

		public IAction? Action
		{
			get => action_;
			set => SetAction(value, updateAttribute: true);
		}

		public string? GlobalName { get; private set; }

		public string GetGlobalName()
		{
			return GlobalName;
		}

		[MemberNotNull(nameof(GlobalName))]
		private void SetGlobalName(bool raisePropertyChanged = true)
		{
			// Unselected pointers get the placeholder pair instead of null names.
			string globalName = (ActionSelected ? SolutionSupport.GetGlobalName(controlNodeName_, actionName_) : SolutionSupport.GetGlobalName("undefined", "undefined"));
			if (!(globalName == GlobalName))
			{
				GlobalName = globalName;
				if (raisePropertyChanged)
				{
					RaisePropertyChanged("GlobalName");
				}
			}
		}

		/// <summary>
		/// Only the Action setter passes updateAttribute, so only it touches the stored attribute,
		/// names and global name.
		/// </summary>
		private void SetAction(IAction? action, bool updateAttribute = false)
		{
			if (action == action_)
			{
				// A repeat is ignored, except clearing with updateAttribute while a reference is
				// stored but unresolved: with action_ null and ActionSelected true, Action = null
				// still clears the attribute.
				if (action != null || !updateAttribute || !ActionSelected)
				{
					return;
				}
			}

			bool actionChanged = action != action_;
			// Assigned before UpdateAttribute, which reads action_, and before the error and
			// callback, which must see the new state.
			action_ = action;
			if (updateAttribute)
			{
				UpdateAttribute();
			}
			UpdateErrorMessage();
			// Invoked even when only the stored reference changed and actionChanged is false.
			callback_?.Invoke(ActionSelected, action_);
			if (actionChanged)
			{
				RaisePropertyChanged("Action");
			}
			if (updateAttribute)
			{
				SetGlobalName();
			}
		}

		private void UpdateAttribute()
		{
			if (action_ != null)
			{
				// Copies the live names so later renames and GlobalName use them.
				parentModel_.SetAttribute(ActionXName, SolutionSupport.GetGlobalRef(action_));
				ActionSelected = true;
				controlNodeName_ = action_.ControlNode.Name;
				actionName_ = action_.Name;
			}
			else
			{
				parentModel_.ClearAttribute(ActionXName);
				ActionSelected = false;
				controlNodeName_ = (actionName_ = null);
			}
		}

		public void InvokeCallback()
		{
			callback_?.Invoke(ActionSelected, action_);
		}

		public string? ErrorMessage
		{
			get => errorMessage_;
			private set
			{
				if (value == errorMessage_)
					return;
				var current = errorMessage_;
				errorMessage_ = value;
				// The parent's error count changes only on transitions: null to message adds one,
				// message to null removes one. The parent must implement INodeErrorAPI or the cast
				// throws.
				if (current == null)
					((INodeErrorAPI)Parent!).AddError(StatusLevel.Error);

				if (errorMessage_ == null)
					((INodeErrorAPI)Parent!).RemoveError(StatusLevel.Error);

				RaisePropertyChanged();
			}
		}

		private void UpdateErrorMessage()
		{
			ErrorMessage = CalculateErrorMessage();
		}

		/// <summary>
		/// With NullValid, only a stored but unresolvable reference is an error; without it, an
		/// empty selection is one too.
		/// </summary>
		private string? CalculateErrorMessage()
		{
			if (NullValid)
			{
				if (ActionSelected)
				{
					if (Action == null)
						return $"Unable to locate action";
					return null;
				}
				return null;
			}
			if (!ActionSelected)
				return $"Action not set";
			if (Action == null)
				return $"Unable to locate action";
			return null;
		}
	}
}
