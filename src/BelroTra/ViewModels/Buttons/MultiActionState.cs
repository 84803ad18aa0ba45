/*
 * Represents one named state of a multi-action button, stored as a State element with a Name
 * attribute and owning an action pointer. The model's ConnectedToParent follows whether an action
 * is selected. A state that has a selected action but has been marked invalid by the button shows
 * an "Invalid state" warning and adds a warning status.
 */
using System;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons {
class MultiActionState : NodeBase, IButtonState {
  static readonly XName MyXName = "State";
  static readonly XName NameXName = "Name";
  
  public static XName GetXName() => MyXName;
  MultiActionButton Button => (MultiActionButton) Parent;

  public static MultiActionState Create(MultiActionButton parent, NodeModel parentModel, string state) {
    var model = new NodeModel(MyXName, null);
    return new MultiActionState(parent, parentModel, model, state);
  }

  public static MultiActionState Create(MultiActionButton parent, NodeModel parentModel, XElement element) {
    string state = ModelBase.GetAttributeValue(element, NameXName);
    // Returns null when the element has no Name attribute.
    return state is null ? null : new MultiActionState(parent, parentModel, new NodeModel(MyXName, element), state);
  }

  MultiActionState(MultiActionButton parent, NodeModel parentModel, NodeModel model, string state) :
      base(model, parent, state) {
    model.Node = this;
    model.ParentModel = parentModel;
    // Only a new element needs the name written; a loaded element already carries it.
    if (model.IsNewElement)
      model.DefineAttribute(NameXName, state, true);
    ActionPointer = new ActionPointer(this, Model, ActionUpdated){ NullValid = true};
    AddChild(ActionPointer);
    model.ConnectedToParent = ActionPointer.ActionSelected;
  }

  public bool IsActive {
    get => isActive_;
    set {
      if (value == isActive_)
        return;
      isActive_ = value;
      // Only activation notifies the button; deactivation just raises the change.
      if (value)
        Button.OnStateIsActiveSetCallback(this);
      RaisePropertyChanged();
    }
  }
  bool  isActive_;

  public string GetValue() => Name;

  public ActionPointer ActionPointer { get; }
  public IAction Action { get; private set; }
  void ActionUpdated(bool actionSelected, IAction action) {
    Model.ConnectedToParent = actionSelected;
    if (action != Action) {
      // Action is stored before calling the button, so the button sees the new action when it
      // brings it to the front.
      Action = action;
      RaisePropertyChanged(nameof(Action));
    }
    Button.OnActionChangedCallback(this, actionSelected);
    UpdateWarningMessage();
  }

  public bool IsValid {
    get => isValid_;
    private set {
      if (value == isValid_)
        return;
      isValid_ = value;
      RaisePropertyChanged();
      UpdateWarningMessage();
    }
  }
  bool isValid_ = true;
  public void ClearIsValid() => IsValid = false;
  public void SetIsValid() => IsValid = true;

  public string WarningMessage {
    get => warningMessage_;
    private set {
      if (value == warningMessage_)
        return;
      string oldValue = warningMessage_;
      warningMessage_ = value;
      // The warning status is added or removed only when the message changes between null and
      // non-null.
      if (value != null && oldValue is null)
        AddError(StatusLevel.Warning);
      else if (value is null && oldValue != null)
        RemoveError(StatusLevel.Warning);
      RaisePropertyChanged();
    }
  }
  const string InvalidState = "Invalid state";
  string warningMessage_;
  void UpdateWarningMessage() => WarningMessage = ActionPointer.ActionSelected && !isValid_ ? InvalidState : 
                                                                                             null;
}
}
