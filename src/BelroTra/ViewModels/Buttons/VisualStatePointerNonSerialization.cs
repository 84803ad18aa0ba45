/*
 * Points a button at a visual state without saving anything to the model. It always reports
 * auto-update, never reports an error and does not allow updates; setting AutoUpdate throws.
 * SetStyle only replaces the list of choices and leaves the current state as it is.
 * SetAutoUpdateVisualState sets the state directly, and an unset state shows the library's
 * fallback.
 */
using System;
using System.Collections.Generic;
using BelroTra.Models;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons;

internal sealed class VisualStatePointerNonSerialization : VisualStatePointerBase
{
	public VisualStatePointerNonSerialization(CoreButtonDocument button, NodeModel buttonModel)
		: base(button, buttonModel)
	{
		visualStates_ = [];
	}

	public override bool AllowUpdate => false;

	public override bool AutoUpdate
	{
		get => true;
		set => throw new InvalidOperationException();
	}

	private ButtonStyle? style_;

	public override void SetStyle(ButtonStyle? value)
	{
		if (value == style_)
			return;

		style_ = value;

		visualStates_ = value?.VisualStates ?? [];

		RaisePropertyChanged(nameof(VisualStates));
	}

	private VisualState? visualState_;

	public override VisualState? VisualState
	{
		get => visualState_ ?? Solution.StyleLibrary.FallbackVisualState;
		[param: System.Diagnostics.CodeAnalysis.AllowNull]
		set
		{
			if (value == visualState_)
				return;

			visualState_ = value;
			Button.OnVisualStateUpdatedCallback(value);
			RaisePropertyChanged(nameof(VisualState));
		}
	}

	public override VisualState? GetVisualState() => visualState_;

	public override void SetAutoUpdateVisualState(VisualState visualState)
	{
		VisualState = visualState;
	}

	private IReadOnlyList<VisualState> visualStates_;

	public override IReadOnlyList<VisualState> VisualStates => visualStates_;

	public override string? ErrorMessage => null;
}
