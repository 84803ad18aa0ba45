/*
 * Drives a multi-level button whose states mirror the event handlers of its event handler section,
 * one state per handler name. ResetStates rebuilds the state list from a list of names and then
 * resets the handlers to the same names. Unlike the action variant, unlisted states are always
 * removed. On selection, click or state activation, the handler named after the active state is
 * brought to the front when the button is selected up to the root.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.ViewModels.Scripting;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Buttons {
[DisplayName("Basic (Multi-Level) Button")]
class MultiLevelButton : MultipleStateButton {
  static readonly XName MyXName = "MultiLevelButton";

  readonly NotifyingList<MultiLevelState> states_ = new NotifyingList<MultiLevelState>();

  public static XName GetXName() => MyXName;

  public MultiLevelButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, string name) :
      this(parent, parentModel, new NodeModel(MyXName, null), pagePosition, name) { }
  public MultiLevelButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, XElement element) :
      this(parent, parentModel, new NodeModel(MyXName, element), pagePosition, "Unnamed Button") { }

  MultiLevelButton(ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition, string name) :
      base(parent, parentModel, model, pagePosition, ButtonType.MultiLevel, name) {
    // States are created from the existing handler names, so they start in the section's order.
    foreach (EventHandlerDocument eventHandler in EventHandlerSection.EventHandlers) {
      var state = new MultiLevelState(this, eventHandler.Name);
      states_.Add(state);
      AddChild(state);
    }
    States = new ObservableList<MultiLevelState>(states_);
  }

  public IReadOnlyList<MultiLevelState> States { get; }

  protected override IReadOnlyList<IButtonState> GetStates() => states_;

  protected override void ResetStates() {
    for (int i = states_.Count - 1; i >= 0; --i) {
      MultiLevelState state = states_[i];
      states_.RemoveAt(i);
      RemoveChild(state);
    }
    // With no names, all states and all event handlers are removed.
    EventHandlerSection.ResetEventHandlers(Array.Empty<string>());
  }

  protected override void ResetStates(IReadOnlyList<string> stateNames) {
    for (int i = states_.Count - 1; i >= 0; --i) {
      MultiLevelState state = states_[i];
      if (stateNames.Contains(state.GetValue()))
        state.SetIsValid();
      else {
        states_.RemoveAt(i);
        RemoveChild(state);
      }
    }
    // Example: states [A, C], names [B, A]: C is removed, B is inserted at 0, A is already at 1,
    // giving [B, A], and the handlers are reset to B and A.
    for (int targetIndex = 0; targetIndex < stateNames.Count; ++targetIndex) {
      string stateName = stateNames[targetIndex];
      int currentIndex = states_.IndexOf(s => s.GetValue() == stateName);
      if (currentIndex == targetIndex)
        continue;
      if (currentIndex != -1)
        states_.Move(currentIndex, targetIndex);
      else {
        var state = new MultiLevelState(this, stateName);
        states_.Insert(targetIndex, state);
        AddChild(state);
      }
    }
    EventHandlerSection.ResetEventHandlers(stateNames);
  }

  /// <summary>
  /// Promotes the section's selected handler, or the button itself when none is selected.
  /// </summary>
  protected override INode OnPromoteToFront() => EventHandlerSection.SelectedChild ?? (INode) this;

  protected override void OnIsSelectedChanged(bool isSelected) {
    base.OnIsSelectedChanged(isSelected);
    BringEventHandlerToFront();
  }

  public override void OnClick() {
    base.OnClick();
    BringEventHandlerToFront();
  }

  internal override void OnStateIsActiveSetCallback(IButtonState state) {
    base.OnStateIsActiveSetCallback(state);
    BringEventHandlerToFront();
  }

  void BringEventHandlerToFront() {
    IButtonState state = GetActiveState(out _);
    if (state is null || !SolutionSupport.GetIsSelectedToRoot(this))
      return;
    EventHandlerDocument eventHandler = EventHandlerSection.EventHandlers
                                                           .FirstOrDefault(eventHandler => eventHandler.Name
                                                                               == state.GetValue());
    if (eventHandler != null)
      Solution.BringToFront(eventHandler);
  }
}
}
