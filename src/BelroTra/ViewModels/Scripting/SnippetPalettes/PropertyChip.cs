/*
 * Chip for reading or writing one control-node property from Lua, in a mode fixed by the
 * property's prototype: a state mode choosing among named states, or a range mode taking a number.
 * The selected Operation decides which values are needed, which range a number must fit and which
 * LuaGenerator call CreateLuaSnippet makes; changes to the operation, values, flags or property
 * name clear the cached snippet. The offered operations are built on first read of
 * AvailableOperations and then gain or lose Get as GetAvailable changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BelroTra.ViewModels.ControlNodes;
using Scripting.Compiler;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using WpfFramework.Mvvm.Collections;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal class PropertyChip : SnippetChip
{
    /// <summary>
    /// Choices offered for SetPropertyFlags, with the empty entry meaning no flag; the setter
    /// itself accepts any string.
    /// </summary>
    private static readonly string[] setPropertyAvailableFlags_ =
    {
        string.Empty,
        "repeat",
        "force",
        "force+run",
        "force-run",
    };

    private bool getAvailable_;
    /// <summary>
    /// Both stay null until AvailableOperations is first read; before that, GetAvailable changes
    /// only update the flag, which the later build reads.
    /// </summary>
    private NotifyingList<PropertyChipOperation>? availableOperations_;
    private ObservableList<PropertyChipOperation>? availableOperationsProxy_;
    private PropertyChipOperation operation_;
    private bool isValueRequired_;
    private string? value_;
    private bool isSecondValueRequired_;
    private string? secondValue_;
    private string? luaSnippet_;
    private string? setPropertyFlags_ = string.Empty;

    public PropertyChip(SnippetGroup group, IProperty property, bool getAvailable)
        : base(group)
    {
        Source = property;
        getAvailable_ = getAvailable;
        var prototype = property.Prototype;
        if (prototype is StatePrototype stateProp)
        {
            // Nothing has set operation_ yet, so these checks run against its default value.
            isValueRequired_ = operation_ == default ||
                               operation_ == PropertyChipOperation.Toggle;

            IsStateValue = true;
            var states = stateProp.States;
            StateList = states;
            if (states.Count > 0)
            {
                value_ = StateList[0];
            }

            isSecondValueRequired_ = operation_ == PropertyChipOperation.Toggle;

            // Example: states off, on give Value off and SecondValue on; a single state fills both
            // with it; no states leave both null.
            if (states.Count > 1)
            {
                secondValue_ = StateList[1];
            }
            else if (states.Count > 0)
            {
                secondValue_ = StateList[0];
            }
        }
        else if (prototype is RangePrototype rangeProp)
        {
            isValueRequired_ = operation_ == default ||
                               operation_ == PropertyChipOperation.Update;

            IsRangeValue = true;
            var range = rangeProp.GetRange();
            SetPropertyRange = range;
            // Update takes a delta, so its range spans minus to plus the full width of the
            // property range with the same step: a 10 to 50 range gives -40 to 40.
            var deltaRange = Math.Abs(range.Maximum - range.Minimum);
            UpdatePropertyRange = new RangeStep(-deltaRange, deltaRange, range.Step);
            // Unless Update is the default operation, the start is 0 when the set range allows it
            // and the minimum otherwise, e.g. 10 for a 10 to 50 range.
            if (operation_ != PropertyChipOperation.Update)
            {
                value_ = range.ValidateValue(0) ? "0" : range.Minimum.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                value_ = "0";
            }

            StateList = Array.Empty<string>();
        }
        else
        {
            throw new NotSupportedException();
        }
    }

    public override bool Available => true;

    public IProperty Source { get; }

    public override string Title => Source.Name;

    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        base.OnNodeRenamed(node, args);

        if (node != Source)
        {
            return;
        }

        // Title reads the property's name, which already holds the new name.
        RefreshLuaSnippet();
        RaisePropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Whether this chip can use the "get" option.
    /// </summary>
    public bool GetAvailable
    {
        get => getAvailable_;
        set
        {
            if (value == getAvailable_)
            {
                return;
            }

            getAvailable_ = value;
            RaisePropertyChanged();

            // Moving off Get before removing it keeps Operation on an operation that is still
            // offered; Set is always in the list, so that assignment succeeds.
            if (!value)
            {
                if (Operation == PropertyChipOperation.Get)
                {
                    Operation = PropertyChipOperation.Set;
                }
                availableOperations_?.Remove(PropertyChipOperation.Get);
            }
            else
            {
                if (availableOperations_ != null && 
                    !availableOperations_.Contains(PropertyChipOperation.Get))
                {
                    // Get is appended, which puts it back last, the same place the initial build
                    // gives it.
                    availableOperations_.Add(PropertyChipOperation.Get);
                }
            }
        }
    }

    /// <summary>
    /// Gets the supported <see cref="PropertyChipOperation"/>.
    /// </summary>
    public IReadOnlyList<PropertyChipOperation> AvailableOperations
    {
        get
        {
            if (availableOperationsProxy_ != null)
            {
                return availableOperationsProxy_;
            }
            
            // Build order gives Set, Update, SetPrevious, Get for a range property and Set,
            // SetPrevious, Toggle, Get for a state property, with Get only while GetAvailable is
            // true.
            availableOperations_ = new NotifyingList<PropertyChipOperation>()
            {
                PropertyChipOperation.Set
            };

            if (IsRangeValue)
            {
                availableOperations_.Add(PropertyChipOperation.Update);
            }

            availableOperations_.Add(PropertyChipOperation.SetPrevious);

            if (IsStateValue)
            {
                availableOperations_.Add(PropertyChipOperation.Toggle);
            }

            if (GetAvailable)
            {
                availableOperations_.Add(PropertyChipOperation.Get);
            }

            // The proxy is cached, so the list is built only once; later edits go to
            // availableOperations_.
            return availableOperationsProxy_ = new ObservableList<PropertyChipOperation>(availableOperations_);
        }
    }

    /// <summary>
    /// Gets or sets the <see cref="PropertyChipOperation"/>.
    /// </summary>
    public PropertyChipOperation Operation
    {
        get => operation_;
        set
        {
            // Reading AvailableOperations here builds the list if needed. An operation not on
            // offer is ignored, but PropertyChanged is still raised for it.
            if (AvailableOperations.Contains(value))
            {
                if (value == operation_)
                {
                    return;
                }

                // operation_ is stored before any value reset, because the Value setter picks its
                // range from Operation and must check against the new one.
                operation_ = value;
                // The default operation, Update and Toggle need a value; only Toggle needs a
                // second one.
                IsValueRequired = value == default || 
                    value == PropertyChipOperation.Update ||
                    value == PropertyChipOperation.Toggle;
                IsSecondValueRequired = value == PropertyChipOperation.Toggle;

                // validate the value to fit the range of the selected operation.
                if (IsRangeValue && 
                    double.TryParse(value_, CultureInfo.InvariantCulture, out var doubleValue))
                {
                    var range = Operation == PropertyChipOperation.Update ? 
                        UpdatePropertyRange : SetPropertyRange;
                    if (!range.ValidateValue(doubleValue))
                    {
                        if (operation_ != PropertyChipOperation.Update)
                        {
                            Value = range.ValidateValue(0) ? "0" : range.Minimum.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            Value = "0";
                        }
                    }
                }
                RefreshLuaSnippet();
            }
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets whether this chip will require a value be inserted.
    /// </summary>
    public bool IsValueRequired
    {
        get => isValueRequired_;
        private set
        {
            if (value == isValueRequired_)
            {
                return;
            }

            isValueRequired_ = value;
            RaisePropertyChanged();
        }
    }

    public bool IsStateValue { get; }

    public IReadOnlyList<string> StateList { get; }

    public bool IsRangeValue { get; }
    public RangeStep SetPropertyRange { get; }
    public RangeStep UpdatePropertyRange { get; }

    // the specified value for the chip.
    public string? Value
    {
        get => value_;
        set
        {
            if (value == value_)
            {
                return;
            }

            // In range mode null fails the parse and throws; a number must fit the range of the
            // current Operation.
            if (IsStateValue)
            {
                if (!StateList.Contains(value))
                {
                    throw new ArgumentException("value");
                }
            }
            else
            {
                if (!double.TryParse(value, CultureInfo.InvariantCulture, out var number))
                {
                    throw new ArgumentException("Number required", nameof(value));
                }

                var range = Operation == PropertyChipOperation.Update ? UpdatePropertyRange : SetPropertyRange;
                if (!range.ValidateValue(number))
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
            }

            value_ = value;
            RefreshLuaSnippet();
            RaisePropertyChanged();
        }
    }

    public string GetValue()
    {
        if (value_ == null)
        {
            return "UNDEFINED";
        }

        // Quotes state values for Lua, e.g. on becomes "on"; numbers are only trimmed, and a null
        // value gives UNDEFINED.
        if (IsStateValue)
        {
            return @"""" + value_.Trim() + @"""";
        }
        return value_.Trim();
    }

    /// <summary>
    /// Gets the <see cref="Value"/> as a number (the chip must support range values).
    /// </summary>
    /// <returns>The number value that was entered.</returns>
    public int GetValueAsInt() => (int)GetValueAsDouble();

    /// <summary>
    /// A null value reads as 0; the text is parsed with the invariant culture, matching the Value
    /// setter's check.
    /// </summary>
    public double GetValueAsDouble()
    {
        if (value_ == null)
        {
            return 0;
        }

        return double.Parse(value_, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets whether this chip will require a second value be inserted.
    /// </summary>
    public bool IsSecondValueRequired
    {
        get => isSecondValueRequired_;
        private set
        {
            if (value == isSecondValueRequired_)
            {
                return;
            }

            isSecondValueRequired_ = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Some operations require a second value to be inserted. Should something
    /// be inserted into this parameter that is incorrect a <see cref="ArgumentException"/>
    /// will be thrown.
    /// </summary>
    public string? SecondValue
    {
        get => secondValue_;
        set
        {
            if (value == secondValue_)
            {
                return;
            }

            // Only listed state names pass, so in range mode, where StateList is empty, any change
            // throws ArgumentException.
            if (!StateList.Contains(value))
            {
                throw new ArgumentException("value");
            }
            secondValue_ = value;
            RefreshLuaSnippet();
            RaisePropertyChanged();
        }
    }

    public string GetSecondValue()
    {
        if (secondValue_ == null)
        {
            return "UNDEFINED";
        }

        return @"""" + secondValue_.Trim() + @"""";
    }

    public static IReadOnlyList<string> SetPropertyAvailableFlags => setPropertyAvailableFlags_;

    /// <summary>
    /// Gets or sets the the string that gets inserted at the end of the 
    /// <code>set_property</code> call.
    /// </summary>
    public string? SetPropertyFlags
    {
        get => setPropertyFlags_;
        set
        {
            // No check against SetPropertyAvailableFlags is made here; the text reaches Lua only
            // through the Set operation.
            if (value == setPropertyFlags_)
            {
                return;
            }

            setPropertyFlags_ = value;
            RefreshLuaSnippet();
            RaisePropertyChanged();
        }
    }

    public string LuaSnippet
    {
        get
        {
            // Strips one trailing newline; CreateLuaSnippet must return a non-empty string since
            // its last character is read.
            static string NormaliseSnippet(string snippet)
            {
                if (snippet[^1] != '\n')
                {
                    return snippet;
                }

                return snippet[..^1];
            }

            return luaSnippet_ ??= NormaliseSnippet(CreateLuaSnippet());
        }
    }

    /// <summary>
    /// Unlike GenericChip, the inserted text is the same newline-stripped form shown in LuaSnippet.
    /// </summary>
    public override string GetLuaSnippet() => LuaSnippet;

    /// <summary>
    /// Clears only the cache; the next read of LuaSnippet regenerates it from the current state.
    /// </summary>
    private void RefreshLuaSnippet()
    {
        luaSnippet_ = null;
        RaisePropertyChanged(nameof(LuaSnippet));
    }

    protected string CreateLuaSnippet()
    {
        // Names are read on every build, so after a rename a cleared cache picks up the new names.
        var controlNodeName = Source.ControlNode.Name;
        var propertyName = Source.Name;

        switch (Operation)
        {
        case PropertyChipOperation.Set:
            // State values go to LuaGenerator as raw text rather than through GetValue, with an
            // unset value passed as an empty string; range values go as the parsed number.
            if (IsStateValue)
            {
                return LuaGenerator.GetSetPropertySnippet(controlNodeName, propertyName, Value ?? string.Empty, SetPropertyFlags);
            }
            else
            {
                return LuaGenerator.GetSetPropertySnippet(controlNodeName, propertyName, GetValueAsDouble(), SetPropertyFlags);
            }

        // Update and SetPrevious take no flags.
        case PropertyChipOperation.Update:
            return LuaGenerator.GetUpdatePropertySnippet(controlNodeName, propertyName, GetValueAsDouble());

        case PropertyChipOperation.SetPrevious:
            return LuaGenerator.GetSetPropertyPreviousSnippet(controlNodeName, propertyName);

        // Toggle is only added to AvailableOperations for state properties; a range property
        // reaching here throws InvalidOperationException.
        case PropertyChipOperation.Toggle:
            if (IsStateValue)
            {
                return LuaGenerator.GetTogglePropertySnippet(controlNodeName, propertyName, Value ?? string.Empty, SecondValue ?? string.Empty);
            }
            else
            {
                throw new InvalidOperationException();
            }

        case PropertyChipOperation.Get:
            // Get builds an assignment to a Lua local named t, with the property read appended by
            // LuaGenerator after local t =.
            var sb = new StringBuilder();
            sb.Append("local t = ");
            LuaGenerator.AppendGetPropertySnippet(sb, controlNodeName, propertyName);
            return sb.ToString();
        }

        // Any operation not handled above throws InvalidOperationException.
        throw new InvalidOperationException();
    }
}
