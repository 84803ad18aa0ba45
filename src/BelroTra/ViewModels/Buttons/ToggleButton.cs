/*
 * A toggle button keeps one list of states that mixes included states with valid states. Included
 * states are saved in order as a '|'-separated attribute on the model. Valid states are the names
 * supplied through ResetStates. Each click advances the active state cyclically, and excluded
 * states are skipped while the included-states error is clear. Each ToggleState raises a warning
 * on the button while it is included but not valid. Selecting the button or activating a state
 * brings the matching event handler, or else the property, to the front.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Buttons;

[DisplayName("Toggle Button")]
internal class ToggleButton : MultipleStateButton
{
	private static readonly XName MyXName = nameof(ToggleButton);
	private static readonly XName IncludedStatesXName = "States";
	private const char StateSplitSequence = '|';
	private const string ZeroIncludedStates = "No states included";

	private string? includedStatesError_;

	/// <summary>
	/// Order matters: it is the click order and the saved order of included states.
	/// </summary>
	private readonly NotifyingList<ToggleState> states_ = [];

	public static XName GetXName() => MyXName;

	public ToggleButton(
		ButtonContainer parent, NodeModel parentModel, int pagePosition, string name)
		: this(parent, parentModel, new(MyXName), pagePosition, name)
	{
	}

	public ToggleButton(
		ButtonContainer parent, NodeModel parentModel, int pagePosition, XElement element)
		: this(parent, parentModel, new(MyXName, element), pagePosition, name: "Unnamed Button")
	{
	}

	private ToggleButton(
		ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition, string name)
		: base(parent, parentModel, model, pagePosition, ButtonType.Toggle, name)
	{
		// A saved value such as "A | B||C" splits into A, B and C once entries are trimmed and
		// empty ones dropped. Each becomes an included but not yet valid state, so each starts
		// with a warning.
		var includedStatesAttribute = model.DefineAttributeSetDefault(IncludedStatesXName, null, emptyIsNull: true);
		if (includedStatesAttribute is not null)
		{
			var includedStates = includedStatesAttribute.Split(
				StateSplitSequence, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

			foreach (string includedState in includedStates)
			{
				states_.Add(new(this, includedState, isValid: false, isIncluded: true));
			}
		}

		// The error is set directly here, so no property change is raised during construction.
		if (states_.Count == 0)
			SetIncludedStatesError(ZeroIncludedStates);

		States = new ObservableList<ToggleState>(states_);
	}

	public IReadOnlyList<ToggleState> States { get; }

	protected override IReadOnlyList<IButtonState> GetStates() => states_;

	protected override void ResetStates()
	{
		// Iterating backwards lets RemoveAt run without skipping the next item.
		for (int index = states_.Count - 1; index >= 0; index--)
		{
			var state = states_[index];
			if (!state.IsIncluded)
			{
				states_.RemoveAt(index);
				state.OnUnloadedFromButton();
			}
			else
			{
				state.ClearIsValid();
			}
		}
	}

	/// <summary>
	/// Example: with A (included) and X (excluded) held and names [A, B] given, A becomes valid, X
	/// is removed and unloaded, and B is appended as valid but excluded.
	/// </summary>
	protected override void ResetStates(IReadOnlyList<string> stateNames)
	{
		for (int index = states_.Count - 1; index >= 0; index--)
		{
			var state = states_[index];
			if (stateNames.Contains(state.GetValue()))
			{
				state.SetIsValid();
			}
			else if (state.IsIncluded)
			{
				state.ClearIsValid();
			}
			else
			{
				states_.RemoveAt(index);
				state.OnUnloadedFromButton();
			}
		}

		for (int index = 0; index < stateNames.Count; index++)
		{
			string stateName = stateNames[index];
			if (!states_.Any(s => s.GetValue() == stateName))
				states_.Add(new(this, stateName, isValid: true, isIncluded: false));
		}
	}

	private void ToggleState()
	{
		if (states_.Count == 0)
			return;

		// Advancing wraps around; with three states and index 2 active, the next index is 0.
		GetActiveState(out int activeIndex);

		if (++activeIndex == states_.Count)
			activeIndex = 0;

		// A clear error means at least one state is included, because the error is set whenever
		// none are, so this loop ends. While the error is set, the next state is activated even if
		// excluded.
		if (includedStatesError_ is null)
		{
			while (!states_[activeIndex].IsIncluded)
			{
				if (++activeIndex == states_.Count)
					activeIndex = 0;
			}
		}

		states_[activeIndex].IsActive = true;
	}

	/// <summary>
	/// Runs from the IsIncluded setter after its field has changed, so the saved attribute already
	/// reflects the new value.
	/// </summary>
	internal void OnStateIsIncludedChangedCallback(ToggleState toggleState, bool value)
	{
		SetIncludedStatesAttribute();

		// A state that is neither included nor valid has no reason to stay in the list.
		if (!value && !toggleState.IsValid)
		{
			states_.Remove(toggleState);
			toggleState.OnUnloadedFromButton();
		}

		if (value)
		{
			IncludedStatesError = null;
		}
		else if (!states_.Any(s => s.IsIncluded))
		{
			IncludedStatesError = ZeroIncludedStates;
		}
	}

	internal void MoveFirst(ToggleState toggleState)
	{
		int index = states_.IndexOf(toggleState);
		if (index == 0)
			return;

		states_.Move(index, 0);
		// Excluded states are not saved, so moving one leaves the saved string unchanged.
		if (toggleState.IsIncluded)
			SetIncludedStatesAttribute();
	}

	internal void MoveUp(ToggleState toggleState)
	{
		int index = states_.IndexOf(toggleState);
		if (index == 0)
			return;

		states_.Move(index, index - 1);
		if (toggleState.IsIncluded)
			SetIncludedStatesAttribute();
	}

	private void SetIncludedStatesAttribute()
	{
		// Only included states are written; for A, excluded B and C this gives "A|C".
		string value = string.Join(StateSplitSequence, states_.Where(s => s.IsIncluded).Select(s => s.GetValue()));
		Model.SetAttribute(IncludedStatesXName, value);
	}

	public string? IncludedStatesError
	{
		get => includedStatesError_;
		private set
		{
			if (value == includedStatesError_)
				return;

			SetIncludedStatesError(value);
			RaisePropertyChanged();
		}
	}

	/// <summary>
	/// The button's error is added only when a message appears and removed only when it clears, so
	/// one message change never counts twice.
	/// </summary>
	private void SetIncludedStatesError(string? message)
	{
		string? previousErrorMessage = includedStatesError_;
		includedStatesError_ = message;
		if (message != null && previousErrorMessage is null)
		{
			AddError(StatusLevel.Error);
		}
		else if (message is null && previousErrorMessage != null)
		{
			RemoveError(StatusLevel.Error);
		}
	}

	protected override void OnBringToFront(INode node)
	{
		base.OnBringToFront(node);
		BringPropertyEventHandlerToFront();
	}

	protected override void OnIsSelectedChanged(bool isSelected)
	{
		base.OnIsSelectedChanged(isSelected);
		BringPropertyEventHandlerToFront();
	}

	public override void OnClick()
	{
		base.OnClick();
		ToggleState();
	}

	internal override void OnStateIsActiveSetCallback(IButtonState state)
	{
		base.OnStateIsActiveSetCallback(state);
		BringPropertyEventHandlerToFront();
	}

	/// <summary>
	/// Acts only when a property exists and this button is selected up to the root.
	/// </summary>
	private void BringPropertyEventHandlerToFront()
	{
		var property = GetProperty();
		if (property is null)
			return;

		if (!this.GetIsSelectedToRoot())
			return;

		var propertyProxy = PropertyListener.CreateForProperty(this, property);
		// A valid active state selects the event handler of the same name, and nothing happens if
		// none matches; otherwise the property itself is brought forward.
		if (GetActiveState(out _) is { IsValid: true } button)
		{
			string state = button.GetValue();
			var eventHandler = propertyProxy.EventHandlerSection.EventHandlers.FirstOrDefault(
				eventHandler => state == eventHandler.Name);

			if (eventHandler != null)
				Solution!.BringToFront(eventHandler, updateDocumentHstory: false);
		}
		else
		{
			Solution!.BringToFront(propertyProxy, updateDocumentHstory: false);
		}
	}
}

/// <summary>
/// One named state of a ToggleButton. It reports its included, valid and active changes back to the
/// owning button.
/// </summary>
internal class ToggleState : ObservableObject, IButtonState, ISupportName
{
	private const string InvalidIncludedState = "Invalid included state";

	private readonly ToggleButton button_;

	private bool isValid_;

	public ToggleState(ToggleButton button, string state, bool isValid, bool isIncluded)
	{
		button_ = button;
		State = state;
		isValid_ = isValid;
		isIncluded_ = isIncluded;

		// A state loaded as included but not yet known to be valid starts with a warning on the
		// button.
		if (!isValid & isIncluded)
			SetWarningMessage(InvalidIncludedState);
	}

	/// <summary>
	/// Clearing the warning removes this state's share of the button's warning count before the
	/// state leaves the list.
	/// </summary>
	public void OnUnloadedFromButton()
	{
		SetWarningMessage(null);
	}

	public string State { get; }

	public string Name => State;

	public string GetValue() => State;

	public bool IsValid
	{
		get => isValid_;
		private set
		{
			if (value == isValid_)
				return;

			isValid_ = value;
			ValidateIncluded();
			RaisePropertyChanged();
		}
	}

	public void ClearIsValid() => IsValid = false;

	public void SetIsValid() => IsValid = true;

	public string? WarningMessage
	{
		get => warningMessage_;
		private set
		{
			if (value == warningMessage_)
				return;

			SetWarningMessage(value);
			RaisePropertyChanged();
		}
	}

	private void SetWarningMessage(string? message)
	{
		string? previousWarningMessage = warningMessage_;
		warningMessage_ = message;
		if (message != null && previousWarningMessage is null)
		{
			((INodeErrorAPI)button_).AddError(StatusLevel.Warning);
		}
		else if (message is null && previousWarningMessage != null)
		{
			((INodeErrorAPI)button_).RemoveError(StatusLevel.Warning);
		}
	}

	private string? warningMessage_;

	private bool isIncluded_;

	public bool IsIncluded
	{
		get => isIncluded_;
		set
		{
			if (value == isIncluded_)
				return;

			isIncluded_ = value;
			// The button is told first, and it may remove and unload this state; ValidateIncluded
			// then sets the warning again only if the state is still included and invalid.
			button_.OnStateIsIncludedChangedCallback(this, value);
			ValidateIncluded();
			RaisePropertyChanged();
		}
	}

	private void ValidateIncluded()
	{
		WarningMessage = !isValid_ && isIncluded_ ? InvalidIncludedState : null;
	}

	private bool isActive_;

	public bool IsActive
	{
		get => isActive_;
		set
		{
			if (value == isActive_)
				return;

			isActive_ = value;

			// Only becoming active is reported to the button.
			if (value)
				button_.OnStateIsActiveSetCallback(this);

			RaisePropertyChanged();
		}
	}

	public void MoveFirst()
	{
		button_.MoveFirst(this);
	}

	public void MoveUp()
	{
		button_.MoveUp(this);
	}
}
