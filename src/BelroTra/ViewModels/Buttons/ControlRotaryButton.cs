/*
 * A rotary button bound to a range-typed property through a PropertyPointer, with a minimum,
 * maximum and step count stored as model attributes and an optional "mute on press" value. When
 * either bound is missing, autosetRange_ is on and each property update copies the property's
 * range through ResetRange; setting RangeMin or RangeMax turns it off. The range and the mute
 * value are checked against the property's range. Each of the two error messages adds or removes
 * one error count on the node as it switches between null and text. GetRange turns the user's
 * values into a RangeStep whose step is a whole multiple of the property's step.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;
using Scripting.Utilities;

namespace BelroTra.ViewModels.Buttons;

[DisplayName("Control Rotary Button")]
internal class ControlRotaryButton : RotaryButtonBase
{
    /// <summary>
    /// Step counts below this fail ValidateRangeSteps and make GetRange fall back to a step of 1.
    /// </summary>
    private const int MinimumRangeSteps = 6;
    private const int DefaultRangeSteps = 25;

    private static readonly XName MyXName = "ControlRotary";
    private static readonly XName RangeMinimumXName = "Minimum";
    private static readonly XName RangeMaximumXName = "Maximum";
    private static readonly XName RangeStepsXName = "Steps";
    private static readonly XName MuteOnPressValueXName = "Mute";

    private double rangeMin_;
    private double rangeMax_;
    private int rangeSteps_;
    private bool autosetRange_;

    private bool enableMuteOnPress_;
    private double muteOnPressValue_;

    private string rangeErrorMessage_;
    private string muteOnPressErrorMessage_;

    public static XName GetXName() => MyXName;

    public ControlRotaryButton(ButtonContainer parent, NodeModel parentModel,
        int pagePosition, string name) :
            this(parent, parentModel, new NodeModel(MyXName), pagePosition, name)
    {
    }

    public ControlRotaryButton(ButtonContainer parent, NodeModel parentModel,
        int pagePosition, XElement element) :
            this(parent, parentModel, new NodeModel(MyXName, element), pagePosition, "Unnamed Button")
    {
    }

    private ControlRotaryButton(ButtonContainer parent, NodeModel parentModel, NodeModel model,
        int pagePosition, string name) :
            base(parent, parentModel, model, pagePosition, ButtonType.ControlRotary, name)
    {
        PropertyPointer = new PropertyPointer(this, model, PrototypeType.Range,
            PropertyUpdated);
        AddChild(PropertyPointer);

        // NaN marks an unset bound; if either bound is NaN, autosetRange_ is set so that property
        // updates fill both bounds from the property's range.
        rangeMin_ = Model.DefineAttributeSetDefault(RangeMinimumXName, double.NaN);
        rangeMax_ = Model.DefineAttributeSetDefault(RangeMaximumXName, double.NaN);
        rangeSteps_ = Model.DefineAttributeSetDefault(RangeStepsXName, DefaultRangeSteps, ValidateRangeSteps);

        autosetRange_ = double.IsNaN(rangeMin_) || double.IsNaN(rangeMax_);

        // A stored Mute attribute both turns mute on press on and holds its value; a missing
        // attribute (NaN) means it is off.
        muteOnPressValue_ = Model.DefineAttributeSetDefault(MuteOnPressValueXName, double.NaN);
        enableMuteOnPress_ = !double.IsNaN(muteOnPressValue_);
        // With mute off, the section gets the Press, Repeat and Release handlers;
        // EnableMuteOnPress switches between this and a reset with no names.
        if (!enableMuteOnPress_)
        {
            EventHandlerSection.ResetEventHandlers(CoreButtonDocument.GetEventHandlerNames());
        }
    }

    public PropertyPointer PropertyPointer { get; }

    public IProperty GetProperty() => PropertyPointer.Property;
    public RangePrototype GetPropertyPrototype() => (RangePrototype)(GetProperty()?.Prototype);
    private double GetPropertyValue() => GetProperty()?.Value.AsRangeValue ?? double.NaN;

    protected override void OnLoaded(SolutionDocument solution)
    {
        base.OnLoaded(solution);
        // Runs the property callback after base loading, since PropertyUpdated ignores calls made
        // while LoadState is Loading.
        PropertyPointer.InvokeUpdatedCallback();
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
        base.OnUnloaded(solution);

        // Clearing both messages also removes any error counts they added on the node.
        ClearRangeErrorMessages();
    }

    private void PropertyUpdated(bool propertySelected, IProperty property)
    {
        // Reporting a selected property while unloading is treated as an invalid call.
        if (LoadState == LoadState.Unloading && property != null)
        {
            throw new InvalidOperationException();
        }

        if (LoadState == LoadState.Loading)
        {
            return;
        }

        // With no property, UpdateRangeErrorMessages finds no prototype and clears both messages.
        if (property == null)
        {
            UpdateRangeErrorMessages();

            return;
        }

        string propertyName = property.Name;
        var rangePrototype = (RangePrototype)property.Prototype;
        // In auto mode the property's range replaces the bounds; in manual mode the user's bounds
        // are kept and only checked again against the new property.
        if (autosetRange_)
        {
            ResetRange();
        }
        else
        {
            UpdateRangeErrorMessages();
        }
    }

    protected override void OnNodeValueChanged(INode node, IProperty property, PropertyValue value)
    {
        base.OnNodeValueChanged(node, property, value);
    }

    public double RangeMin
    {
        get => rangeMin_;
        set
        {
            if (value == rangeMin_)
            {
                return;
            }

            // A manual edit leaves auto mode. Both bounds are written so the stored pair stays
            // complete; if the other bound is still NaN it is not written, and the next
            // construction starts in auto mode again.
            rangeMin_ = value;
            autosetRange_ = false;
            Model.SetAttribute(RangeMinimumXName, value);

            if (!double.IsNaN(rangeMax_))
            {
                Model.SetAttribute(RangeMaximumXName, rangeMax_);
            }

            RaisePropertyChanged(nameof(RangeMin));
            UpdateRangeErrorMessages();
        }
    }

    public double RangeMax
    {
        get => rangeMax_;
        set
        {
            if (value == rangeMax_)
            {
                return;
            }

            rangeMax_ = value;
            autosetRange_ = false;
            Model.SetAttribute(RangeMaximumXName, value);

            if (!double.IsNaN(rangeMin_))
            {
                Model.SetAttribute(RangeMinimumXName, rangeMin_);
            }

            RaisePropertyChanged(nameof(RangeMax));
            UpdateRangeErrorMessages();
        }
    }

    public int RangeSteps
    {
        get => rangeSteps_;
        set
        {
            if (value == rangeSteps_)
            {
                return;
            }

            rangeSteps_ = value;
            Model.SetAttribute(RangeStepsXName, value);
            RaisePropertyChanged(nameof(RangeSteps));
            UpdateRangeErrorMessages();
        }
    }

    public static bool ValidateRangeSteps(int value) => (value >= MinimumRangeSteps);

    public string RangeErrorMessage
    {
        get => rangeErrorMessage_;
        private set
        {
            if (value == rangeErrorMessage_)
            {
                return;
            }

            string prevValue = rangeErrorMessage_;
            rangeErrorMessage_ = value;

            if (prevValue == null)
            {
                // The range and mute messages each hold at most one error count, so this button
                // adds at most two through them.
                AddError(StatusLevel.Error, 1);
            }

            if (rangeErrorMessage_ == null)
            {
                RemoveError(StatusLevel.Error, 1);
            }
            
            RaisePropertyChanged(nameof(RangeErrorMessage));
        }
    }

    public bool EnableMuteOnPress
    {
        get => enableMuteOnPress_;
        set
        {
            if (value == enableMuteOnPress_)
            {
                return;
            }

            enableMuteOnPress_ = value;
            RaisePropertyChanged(nameof(EnableMuteOnPress));

            if (value)
            {
                // The effective value is copied into the field so it can be persisted; with no
                // stored value and RangeMin 0, the attribute becomes Mute=0.
                muteOnPressValue_ = MuteOnPressValue;
                Model.SetAttribute(MuteOnPressValueXName, muteOnPressValue_);
                EventHandlerSection.ResetEventHandlers();
            }
            else
            {
                // The field keeps its value, so turning mute back on in the same session restores
                // it.
                Model.ClearAttribute(MuteOnPressValueXName);
                EventHandlerSection.ResetEventHandlers(CoreButtonDocument.GetEventHandlerNames());
            }

            UpdateRangeErrorMessages();
        }
    }

    public double MuteOnPressValue
    {
        // NaN falls back to RangeMin, so the getter always has a value to check and show.
        get => Double.IsNaN(muteOnPressValue_) ? RangeMin : muteOnPressValue_;
        set
        {
            if (value == muteOnPressValue_)
            {
                return;
            }

            muteOnPressValue_ = value;

            // Persisted only while mute on press is on; otherwise the value is kept in memory
            // until it is turned on.
            if (EnableMuteOnPress)
            {
                Model.SetAttribute(MuteOnPressValueXName, value);
            }

            RaisePropertyChanged(nameof(MuteOnPressValue));
            UpdateRangeErrorMessages();
        }
    }

    public string MuteOnPressErrorMessage
    {
        get => muteOnPressErrorMessage_;
        private set
        {
            if (value == muteOnPressErrorMessage_)
            {
                return;
            }

            string prevValue = muteOnPressErrorMessage_;
            muteOnPressErrorMessage_ = value;

            if (prevValue == null)
            {
                AddError(StatusLevel.Error, 1);
            }

            if (muteOnPressErrorMessage_ == null)
            {
                RemoveError(StatusLevel.Error, 1);
            }
            
            RaisePropertyChanged(nameof(MuteOnPressErrorMessage));
        }
    }

    private void UpdateRangeErrorMessages()
    {
        RangePrototype rangePrototype = GetPropertyPrototype();
        if (rangePrototype == null)
        {
            ClearRangeErrorMessages();
            return;
        }

        RangeStep range = rangePrototype.GetRange();

        string rangeMessage = null;
        // Only the first failing check is reported, in the order minimum, maximum, step count.
        if (!range.ValidateValue(RangeMin))
        {
            rangeMessage = "Invalid minimum value";
        }
        else if (!range.ValidateValue(RangeMax))
        {
            rangeMessage = "Invalid maximum value";
        }
        else if (!ValidateRangeSteps(RangeSteps))
        {
            rangeMessage = "Invalid number of steps";
        }

        RangeErrorMessage = rangeMessage;

        // The mute value is checked only while enabled; when disabled its message is cleared so it
        // cannot hold an error count.
        if (EnableMuteOnPress)
        {
            MuteOnPressErrorMessage = range.ValidateValue(MuteOnPressValue) ?
                null : "Invalid mute on press value";
        }
        else
        {
            MuteOnPressErrorMessage = null;
        }
    }

    private void ClearRangeErrorMessages()
    {
        RangeErrorMessage = null;
        MuteOnPressErrorMessage = null;
    }

    /// <summary>
    /// Gets the <see cref="RangeStep"/> based on user's values.
    /// </summary>
    public RangeStep GetRange()
    {
        double min = RangeMin;
        double max = RangeMax;

        if (RangeSteps < MinimumRangeSteps)
        {
            // Invalid range steps. Treat button as continuous rotary.
            return new RangeStep(min, max, 1);
        }

        RangePrototype rangePrototype = GetPropertyPrototype();
        if (rangePrototype == null || rangePrototype.Step == 0)
        {
            // Cannot determine rounding. Treat button as continuous rotary.
            return new RangeStep(min, max, 1);
        }

        RangeStep scaleRange = rangePrototype.GetRange();

        // Worked example: min 0, max 100, 25 steps, property step 0.5 gives 100/24 = 4.17, then
        // 8.33 property steps, rounded to 8, so 4.0. Math.Abs keeps the step positive when min is
        // above max.
        double step = Math.Abs((max - min) / (RangeSteps - 1));
        step /= scaleRange.Step;
        step = Math.Round(step, MidpointRounding.AwayFromZero);

        // When the interval is smaller than half a property step it rounds to 0; one property step
        // is used instead. For min 0, max 1, 25 steps and step 0.5 this gives 0.5.
        if (step == 0)
        {
            step = 1;
        }

        step *= scaleRange.Step;

        return new RangeStep(min, max, step);
    }

    /// <summary>
    /// Resets Range and RangeSteps to match the property's range.
    /// </summary>
    public void ResetRange()
    {
        RangePrototype rangePrototype = GetPropertyPrototype();
        if (rangePrototype == null)
        {
            return;
        }

        RangeStep range = rangePrototype.GetRange();
        // Returns with the bounds unchanged when the property's range has a step of 0.
        if (range.Step == 0)
        {
            return;
        }

        // The fields are set directly rather than through RangeMin and RangeMax, so auto mode
        // stays on. The attributes are cleared instead, so that auto mode is what gets saved.
        if (rangeMin_ != range.Minimum)
        {
            rangeMin_ = range.Minimum;
            RaisePropertyChanged(nameof(RangeMin));
        }

        if (rangeMax_ != range.Maximum)
        {
            rangeMax_ = range.Maximum;
            RaisePropertyChanged(nameof(RangeMax));
        }

        autosetRange_ = true;

        Model.ClearAttribute(RangeMinimumXName);
        Model.ClearAttribute(RangeMaximumXName);

        if (!ValidateRangeSteps(rangeSteps_))
        {
            RangeSteps = DefaultRangeSteps;
        }

        // Moves the mute value to the new minimum when it lies outside the new range; it is
        // persisted only if mute on press is on.
        if (!range.ValidateValue(MuteOnPressValue))
        {
            MuteOnPressValue = range.Minimum;
        }

        UpdateRangeErrorMessages();
    }

    #region Bring To Front

    protected override void OnBringToFront(INode node)
    {
        base.OnBringToFront(node);

        if (ReferenceEquals(node, this))
        {
            BringEventHandlerToFront();
        }
    }

    #endregion
    #region IsSelected

    protected override void OnIsSelectedChanged(bool isSelected)
    {
        base.OnIsSelectedChanged(isSelected);

        if (isSelected)
        {
            BringEventHandlerToFront();
        }
    }

    #endregion

    #region OnClick

    public override void OnClick()
    {
        base.OnClick();
    }

    #endregion

    private void BringEventHandlerToFront()
    {
        IProperty property = GetProperty();
        // Only acts when SolutionSupport.GetIsSelectedToRoot reports this button, and only for the
        // first handler of the property's listener.
        if (property == null || !SolutionSupport.GetIsSelectedToRoot(this))
        {
            return;
        }

        IPropertyProxy listener = PropertyListener.CreateForProperty(this, property);
        var handlers = listener.EventHandlerSection.EventHandlers;

        if (handlers.Count < 1)
        {
            return;
        }

        Solution.BringToFront(handlers[0]);
    }
}
