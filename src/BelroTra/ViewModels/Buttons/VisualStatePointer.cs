/*
 * Records which visual state a button uses. Both the visual state's name and an auto-update flag
 * are kept on the button's model. The name is resolved against the current style's visual states
 * when SetStyle runs, and against nodes added later under that collection. A state set through
 * VisualState turns auto-update off and saves the name, while SetAutoUpdateVisualState changes the
 * state only while auto-update is on. A missing or unresolved name becomes an error on the button,
 * which is added on load and cleared on unload.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons;

internal sealed class VisualStatePointer : VisualStatePointerBase
{
	private static readonly XName VisualStateXName = nameof(VisualState);
	private static readonly XName AutoUpdateXName = "AutoUpdateVisualState";

	private readonly NodeModel buttonModel_;
	private bool autoUpdate_;

	public VisualStatePointer(CoreButtonDocument button, NodeModel buttonModel)
		: base(button, buttonModel)
	{
		buttonModel_ = buttonModel;
		visualStateName_ = buttonModel.DefineAttributeSetDefault(VisualStateXName, null, emptyIsNull: true);

		// Auto-update defaults to on when the attribute is absent.
		autoUpdate_ = buttonModel.DefineAttributeSetDefault(AutoUpdateXName, true);
		visualStates_ = [];
	}

	protected override void OnLoaded(SolutionDocument solution)
	{
		base.OnLoaded(solution);
		UpdateErrorMessage();
	}

	protected override void OnUnloaded(SolutionDocument solution)
	{
		base.OnUnloaded(solution);
		SetErrorMessage(null);
	}

	protected override void OnNodeAdded(INode node, bool renameAdd)
	{
		base.OnNodeAdded(node, renameAdd);

		// Only an unresolved pointer with a saved name looks for a matching node.
		if (visualState_ != null)
			return;

		if (VisualStateName is null)
			return;

		if (node.Parent == VisualStates && node.Name == VisualStateName)
			SetVisualState((VisualState)node, false, false, true);
	}

	protected override void OnNodeRemoved(INode node)
	{
		base.OnNodeRemoved(node);
		// The saved name is kept, so the pointer then reports that the state cannot be located.
		if (node == VisualState)
			SetVisualState(null, false, false, true);
	}

	protected override void OnNodeRenamed(INode node, string name, string? previousName)
	{
		base.OnNodeRenamed(node, name, previousName);

		if (node == VisualState)
			VisualStateName = name;
	}

	public override bool AllowUpdate => true;

	public override bool AutoUpdate
	{
		get => autoUpdate_;
		set
		{
			if (value == autoUpdate_)
				return;

			autoUpdate_ = value;
			// Storing true, the default, clears the attribute instead of writing it.
			buttonModel_.SetAttributeClearOnDefault(AutoUpdateXName, value);
			RaisePropertyChanged();
		}
	}

	private ButtonStyle? style_;

	public override void SetStyle(ButtonStyle? value)
	{
		if (value == style_)
			return;

		style_ = value;
		visualStates_ = value?.VisualStates ?? [];
		// The saved name is re-resolved in the new style without being changed; with no match the
		// state becomes null and an error is raised.
		SetVisualState(visualStates_.FirstOrDefault(visualState => VisualStateName == visualState.Name), false, false, true);
		RaisePropertyChanged(nameof(VisualStates));
	}

	private string? visualStateName_;

	public string? VisualStateName
	{
		get => visualStateName_;
		private set
		{
			if (value == visualStateName_)
				return;

			visualStateName_ = value;
			buttonModel_.SetAttribute(VisualStateXName, value);
			RaisePropertyChanged();
		}
	}

	private VisualState? visualState_;

	public override VisualState VisualState
	{
		// An unresolved pointer shows the library's fallback state.
		get => visualState_ ?? Solution.StyleLibrary.FallbackVisualState;
		[param: AllowNull]
		set => SetVisualState(value, disableAutoUpdate: true, updateVisualStateName: true);
	}

	public override VisualState? GetVisualState() => visualState_;

	public override void SetAutoUpdateVisualState(VisualState visualState)
	{
		if (AutoUpdate)
			SetVisualState(visualState, false, true);
	}

	private IReadOnlyList<VisualState> visualStates_;

	public override IReadOnlyList<VisualState> VisualStates => visualStates_;

	private void SetVisualState(
		VisualState? visualState, bool disableAutoUpdate = false, bool updateVisualStateName = false, bool updateErrorMessage = true)
	{
		// Setting the same state again changes nothing: auto-update, the saved name and the error
		// stay as they are.
		if (visualState == visualState_)
			return;

		visualState_ = visualState;

		if (disableAutoUpdate)
			AutoUpdate = false;

		if (updateVisualStateName)
			VisualStateName = visualState?.Name;

		if (updateErrorMessage)
			UpdateErrorMessage();

		Button.OnVisualStateUpdatedCallback(visualState);

		RaisePropertyChanged(nameof(VisualState));
	}

	private string? errorMessage_;

	public override string? ErrorMessage => errorMessage_;

	private void SetErrorMessage(string? errorMessage)
	{
		if (errorMessage == errorMessage_)
			return;

		string? previousErrorMessage = errorMessage_;
		errorMessage_ = errorMessage;

		// Moving between two messages, such as "Visual state not set" to "Unable to locate…",
		// leaves the button's error count unchanged.
		if (previousErrorMessage is null)
			((INodeErrorAPI)Button).AddError(StatusLevel.Error);

		if (errorMessage_ is null)
			((INodeErrorAPI)Button).RemoveError(StatusLevel.Error);

		RaisePropertyChanged();
	}

	private void UpdateErrorMessage()
	{
		if (VisualStateName is null)
		{
			SetErrorMessage("Visual state not set");
			return;
		}

		// The getter falls back to the fallback state, so the unresolved field is checked here.
		if (visualState_ is null)
		{
			SetErrorMessage($"Unable to locate visual state: {VisualStateName}");
			return;
		}

		SetErrorMessage(null);
	}
}
