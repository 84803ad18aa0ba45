/*
 * Holds one named state of a multi-level button with its active and valid flags; it has no model
 * of its own and never shows a warning.
 */
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons {
class MultiLevelState : NodeBase, IButtonState {
  MultiLevelButton Button => (MultiLevelButton) Parent;

  public MultiLevelState(MultiLevelButton parent, string state) : base(parent, state) { }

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
      if (value != null && oldValue is null)
        AddError(StatusLevel.Warning);
      else if (value is null && oldValue != null)
        RemoveError(StatusLevel.Warning);
      RaisePropertyChanged();
    }
  }
  string warningMessage_;
  /// <summary>
  /// The message is always null here, so IsValid changes never raise a warning status.
  /// </summary>
  void UpdateWarningMessage() => WarningMessage = null;
}
}
