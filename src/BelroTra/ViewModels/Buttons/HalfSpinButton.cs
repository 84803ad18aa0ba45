/*
 * Binds a button to a range property and keeps a minimum, maximum and step count for it as
 * attributes on the button's model. When either bound is missing (NaN), the range is marked for
 * autosetting and is filled from the property prototype's own range whenever the property is
 * updated. Once a user sets a bound, autosetting stops and the stored bounds are only checked
 * against the prototype, raising an error status with a message for the first failing check.
 * GetRange turns the bounds and step count into a step size snapped to a multiple of the
 * prototype's step. While the button is selected up to the root, the first event handler of the
 * property's listener is brought to the front.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;
using Scripting.Utilities;

namespace BelroTra.ViewModels.Buttons {
[DisplayName("Spin Button")]
class HalfSpinButton : SingleStateButton {
  /// <summary>
  /// Step counts below 6 fail ValidateRangeSteps, and GetRange then falls back to a step of 1; 25
  /// is used when no count is stored or a reset finds an invalid one.
  /// </summary>
  const int MinimumRangeSteps = 6, DefaultRangeSteps = 25;
  static readonly XName MyXName = "HalfSpin";

  static readonly XName RangeMinimumXName = "Minimum";
  static readonly XName RangeMaximumXName = "Maximum";
  static readonly XName RangeStepsXName = "Steps";

  public static XName GetXName() => MyXName;
  public HalfSpinButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, string name) :
      this(parent, parentModel, new NodeModel(MyXName, null), pagePosition, name) { }
  public HalfSpinButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, XElement element)
      : this(parent, parentModel, new NodeModel(MyXName, element), pagePosition, "Unnamed Button") { }

  HalfSpinButton(ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition, string name) :
      base(parent, parentModel, model, pagePosition, ButtonType.HalfSpin, name, "Default") {
    PropertyPointer = new PropertyPointer(this, model, PrototypeType.Range, PropertyUpdated);
    AddChild(PropertyPointer);
    // NaN is the default for both bounds, so a model with no stored bound leaves autosetRange_
    // true and the bounds are taken from the prototype on the next property update.
    rangeMin_ = Model.DefineAttributeSetDefault(RangeMinimumXName, double.NaN);
    rangeMax_ = Model.DefineAttributeSetDefault(RangeMaximumXName, double.NaN);
    rangeSteps_ = Model.DefineAttributeSetDefault(RangeStepsXName, DefaultRangeSteps, ValidateRangeSteps);
    autosetRange_ = double.IsNaN(rangeMin_) || double.IsNaN(rangeMax_);
  }

  public PropertyPointer PropertyPointer { get; }
  bool autosetRange_;

  public IProperty GetProperty() => PropertyPointer.Property;

  public RangePrototype GetPropertyPrototype() {
    IProperty property = GetProperty();
    if (property is null)
      return null;
    return (RangePrototype) property.Prototype;
  }

  double GetPropertyValue() {
    IProperty property = GetProperty();
    if (property is null)
      return double.NaN;
    return property.Value.AsRangeValue;
  }

  protected override void OnLoaded(SolutionDocument solution) {
    base.OnLoaded(solution);
    PropertyPointer.InvokeUpdatedCallback();
  }

  protected override void OnUnloaded(SolutionDocument solution) {
    base.OnUnloaded(solution);
    ClearRangeErrorMessages();
  }

  /// <summary>
  /// A non-null property while unloading is treated as an error. Updates during loading are ignored
  /// because OnLoaded re-invokes this callback once the base load has finished.
  /// </summary>
  void PropertyUpdated(bool propertySelected, IProperty property) {
    if (LoadState == LoadState.Unloading && property != null)
      throw new InvalidOperationException();
    if (LoadState == LoadState.Loading)
      return;
    if (property != null)
      AssignPropertyNameAndRangeOnPropertyUpdate(propertySelected, property.Name, (RangePrototype) property.Prototype);
    else
      UpdateRangeErrorMessages();
  }

  void AssignPropertyNameAndRangeOnPropertyUpdate(
      bool propertySelected, string propertyName, RangePrototype prototype) {
    // While autosetting, a new property replaces the bounds with its prototype's range; otherwise
    // the user's bounds are kept and only revalidated against the new prototype.
    if (autosetRange_) {
      ResetRange();
      return;
    }
    UpdateRangeErrorMessages();
  }

  protected override void OnNodeValueChanged(INode node, IProperty property, PropertyValue value) {
    base.OnNodeValueChanged(node, property, value);
    if (node == property)
      GetProperty();
  }

  public double RangeMin {
    get => rangeMin_;
    set {
      if (value == rangeMin_)
        return;
      rangeMin_ = value;
      // Any explicit edit ends autosetting, so later property changes no longer overwrite the
      // bounds.
      autosetRange_ = false;
      Model.SetAttribute(RangeMinimumXName, value);
      // The other bound is written too when known, so both attributes are stored; ResetRange
      // clears both, and a reload with only one stored would fall back to autosetting.
      if (!double.IsNaN(rangeMax_))
        Model.SetAttribute(RangeMaximumXName, rangeMax_);
      RaisePropertyChanged();
      UpdateRangeErrorMessages();
    }
  }
  double rangeMin_;

  public double RangeMax {
    get => rangeMax_;
    set {
      if (value == rangeMax_)
        return;
      rangeMax_ = value;
      autosetRange_ = false;
      Model.SetAttribute(RangeMaximumXName, value);
      if (!double.IsNaN(rangeMin_))
        Model.SetAttribute(RangeMinimumXName, rangeMin_);
      RaisePropertyChanged();
      UpdateRangeErrorMessages();
    }
  }
  double rangeMax_;

  public int RangeSteps {
    get => rangeSteps_;
    set {
      if (value == rangeSteps_)
        return;
      rangeSteps_ = value;
      Model.SetAttribute(RangeStepsXName, value);
      RaisePropertyChanged();
      UpdateRangeErrorMessages();
    }
  }
  int rangeSteps_;

  public static bool ValidateRangeSteps(int value) => value >= MinimumRangeSteps;

  public string RangeErrorMessage {
    get => rangeErrorMessage_;
    // The error status is added only on the change from no message to a message and removed only
    // on the change back to null; switching between two messages only raises the change
    // notification.
    private set {
      if (value == rangeErrorMessage_)
        return;
      string oldValue = rangeErrorMessage_;
      rangeErrorMessage_ = value;
      if (oldValue is null)
        AddError(StatusLevel.Error);
      if (rangeErrorMessage_ is null)
        RemoveError(StatusLevel.Error);
      RaisePropertyChanged();
    }
  }
  string rangeErrorMessage_;

  /// <summary>
  /// Checks run in order minimum, maximum, step count, and only the first failure is reported.
  /// Without a prototype there is nothing to check against, so any message is cleared.
  /// </summary>
  void UpdateRangeErrorMessages() {
    RangePrototype prototype = GetPropertyPrototype();
    if (prototype is null) {
      ClearRangeErrorMessages();
      return;
    }
    RangeStep prototypeRange = prototype.GetRange();
    string rangeErrorMessage = null;
    if (!prototypeRange.ValidateValue(RangeMin))
      rangeErrorMessage = "Invalid minimum value";
    else if (!prototypeRange.ValidateValue(RangeMax))
      rangeErrorMessage = "Invalid maximum value";
    else if (!ValidateRangeSteps(RangeSteps))
      rangeErrorMessage = "Invalid number of steps";
    RangeErrorMessage = rangeErrorMessage;
  }

  void ClearRangeErrorMessages() => RangeErrorMessage = null;

  /// <summary>
  /// Example: bounds 0 to 100, 25 steps, prototype step 0.5 gives 100/24 = 4.1667, divided by 0.5
  /// is 8.33, rounded to 8, times 0.5 gives a step of 4. Math.Abs keeps the step positive for an
  /// inverted range.
  /// </summary>
  public RangeStep GetRange() {
    double start = RangeMin, end = RangeMax;
    if (RangeSteps < MinimumRangeSteps)
      return new RangeStep(start, end, 1);
    RangePrototype prototype = GetPropertyPrototype();
    if (prototype is null)
      return new RangeStep(start, end, 1);
    RangeStep prototypeRange = prototype.GetRange();
    double step = Math.Abs((end-start) / (RangeSteps-1));
    step /= prototypeRange.Step;
    step = Math.Round(step, MidpointRounding.AwayFromZero);
    // A span too small for the step count rounds to zero, for example 0 to 1 in 25 steps with
    // prototype step 1 gives 0.04, rounded to 0; the step is raised to one prototype step.
    if (step == 0)
      step = 1;
    step *= prototypeRange.Step;
    return new RangeStep(start, end, step);
  }

  /// <summary>
  /// The swap goes through the setters, so both attributes are rewritten and autosetting is turned
  /// off.
  /// </summary>
  public void InvertRange() {
    if (double.IsNaN(RangeMin) || double.IsNaN(RangeMax))
      return;
    double temp = RangeMax;
    RangeMax = RangeMin;
    RangeMin = temp;
    UpdateRangeErrorMessages();
  }

  public void ResetRange() {
    RangePrototype prototype = GetPropertyPrototype();
    if (prototype is null)
      return;
    RangeStep prototypeRange = prototype.GetRange();
    // A prototype step of zero leaves the range unchanged.
    if (prototypeRange.Step == 0)
      return;
    // Backing fields are written directly instead of through the setters, so autosetRange_ is not
    // cleared and no attributes are stored; the attributes are then cleared so a reload also
    // autosets.
    if (rangeMin_ != prototypeRange.Minimum) {
      rangeMin_ = prototypeRange.Minimum;
      RaisePropertyChanged(nameof(RangeMin));
    }
    if (rangeMax_ != prototypeRange.Maximum) {
      rangeMax_ = prototypeRange.Maximum;
      RaisePropertyChanged(nameof(RangeMax));
    }
    autosetRange_ = true;
    Model.ClearAttribute(HalfSpinButton.RangeMinimumXName);
    Model.ClearAttribute(HalfSpinButton.RangeMaximumXName);
    // An invalid step count is replaced by the default; a valid one is kept.
    if (!ValidateRangeSteps(rangeSteps_))
      RangeSteps = DefaultRangeSteps;
    UpdateRangeErrorMessages();
  }

  protected override void OnBringToFront(INode node) {
    base.OnBringToFront(node);
    BringPropertyEventHandlerToFront();
  }

  protected override void OnIsSelectedChanged(bool isSelected) {
    base.OnIsSelectedChanged(isSelected);
    BringPropertyEventHandlerToFront();
  }

  public override void OnClick() {
    base.OnClick();
  }

  void BringPropertyEventHandlerToFront() {
    IProperty property = GetProperty();
    if (property is null || !SolutionSupport.GetIsSelectedToRoot(this))
      return;
    var controller = PropertyListener.CreateForProperty(this, property);
    IReadOnlyList<EventHandlerDocument> eventHandlers = controller.EventHandlerSection.EventHandlers;
    if (eventHandlers.Count == 0)
      return;
    Solution.BringToFront(eventHandlers[0]);
  }
}
}
