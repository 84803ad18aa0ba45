/*
 * Drives a multi-level button whose states are stored as State child elements, each pointing at an
 * action. ResetStates brings the state list in line with a list of names: listed states are valid
 * and ordered as listed, missing ones are created, and unlisted ones are removed unless they have
 * a selected action, in which case they are kept and marked invalid. When the active state's
 * action is a controller action on this page's controller, its execute document is brought to the
 * front on selection, click or activation.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Buttons {
[DisplayName("Action (Multi-Level) Button")]
class MultiActionButton : MultipleStateButton {
  static readonly XName MyXName = "MultiActionButton";

  readonly NotifyingList<MultiActionState> states_ = new NotifyingList<MultiActionState>();

  public static XName GetXName() => MyXName;
  public MultiActionButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, string name) :
      this(parent, parentModel, new NodeModel(MyXName, null), pagePosition, name) { }
  public MultiActionButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, XElement element) : 
      this(parent, parentModel, new NodeModel(MyXName, element), pagePosition, "Unnamed Button") { }

  MultiActionButton(ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition, string name) : 
      base(parent, parentModel, model, pagePosition, ButtonType.MultiAction, name) {
    // Elements without a Name attribute yield null from Create and are skipped.
    foreach (XElement subElement in model.GetChildElements(MultiActionState.GetXName())) {
      var state = MultiActionState.Create(this, model, subElement);
      if (state is null)
        continue;
      states_.Add(state);
      AddChild(state);
    }
    States = new ObservableList<MultiActionState>(states_);
  }

  public IReadOnlyList<MultiActionState> States { get; }

  protected override IReadOnlyList<IButtonState> GetStates() => states_;

  protected override void ResetStates() {
    // Walking backwards keeps the unvisited indices valid while items are removed.
    for (int i = states_.Count - 1; i >= 0; --i) {
      MultiActionState state = states_[i];
      if (!state.ActionPointer.ActionSelected) {
        states_.RemoveAt(i);
        RemoveChild(state);
      } else
        state.ClearIsValid();
    }
  }

  protected override void ResetStates(IReadOnlyList<string> stateNames) {
    for (int i = states_.Count - 1; i >= 0; --i) {
      MultiActionState state = states_[i];
      if (stateNames.Contains(state.GetValue()))
        state.SetIsValid();
      else if (state.ActionPointer.ActionSelected)
        state.ClearIsValid();
      else {
        states_.RemoveAt(i);
        RemoveChild(state);
      }
    }
    // Each listed name is moved or inserted at its position, so kept invalid states are pushed
    // past the listed ones. Example: states [B, X] with X having an action, names [A, B]: X is
    // marked invalid, A is created at 0, B is already at 1, giving [A, B, X].
    for (int targetIndex = 0; targetIndex < stateNames.Count; ++targetIndex) {
      string stateName = stateNames[targetIndex];
      int currentIndex = states_.IndexOf(s => s.GetValue() == stateName);
      if (currentIndex == targetIndex)
        continue;
      if (currentIndex != -1)
        states_.Move(currentIndex, targetIndex);
      else {
        var state = MultiActionState.Create(this, Model, stateName);
        states_.Insert(targetIndex, state);
        AddChild(state);
      }
    }
  }

  internal void OnActionChangedCallback(MultiActionState state, bool actionSelected) {
    // Selecting an action activates the state, whose IsActive setter calls back into
    // BringActionToFront through OnStateIsActiveSetCallback; an already active state is brought to
    // the front directly.
    if (actionSelected) {
      if (!state.IsActive)
        state.IsActive = true;
      else
        BringActionToFront();
    } else {
      // An invalid state was kept only because its action was selected, so clearing that action
      // removes it.
      if (!state.IsValid) {
        int i = states_.IndexOf(state);
        states_.RemoveAt(i);
        RemoveChild(state);
      }
    }
  }

  protected override void OnBringToFront(INode node) {
    base.OnBringToFront(node);
    BringActionToFront();
  }

  protected override void OnIsSelectedChanged(bool isSelected) {
    base.OnIsSelectedChanged(isSelected);
    BringActionToFront();
  }

  public override void OnClick() {
    base.OnClick();
    BringActionToFront();
  }

  internal override void OnStateIsActiveSetCallback(IButtonState state) {
    base.OnStateIsActiveSetCallback(state);
    BringActionToFront();
  }

  void BringActionToFront() {
    var state = (MultiActionState) GetActiveState(out _);
    if (state is null || state.Action is not ControllerAction action)
      return;
    if (action.ControlNode is not INode node || node != Page.Controller || !SolutionSupport.GetIsSelectedToRoot(this))
      return;
    Solution.BringToFront(action.GetExecute());
  }
}
}
