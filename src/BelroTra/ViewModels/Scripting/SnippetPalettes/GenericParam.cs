/*
 * Holds one editable chip parameter as text, either a choice from a list of states or a number
 * within a RangeStep. The Value setter validates against the active kind, then notifies, runs the
 * optional callback and has the owning chip drop its cached snippet. The getters render the text
 * for Lua: states are quoted, numbers are trimmed, and an unset value becomes UNDEFINED.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WpfFramework.Mvvm;
using Scripting.Utilities;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal sealed class GenericParam : ObservableObject
{
    public GenericParam(GenericChip chip, string title, params string[] states)
        : this(chip, title, (IReadOnlyList<string>)states)
    { }

    public GenericParam(GenericChip chip, string title, IReadOnlyList<string> states)
    {
        Chip = chip;
        Title = title;

        StateParameter = true;
        StateList = states;
        // With an empty state list the value stays null and GetValue yields UNDEFINED.
        if (states.Count > 0)
        {
            value_ = states[0];
        }

        RangeParamHint = string.Empty;
    }

    public GenericParam(GenericChip chip, string title, RangeStep range)
    {
        Chip = chip;
        Title = title;

        RangeParameter = true;
        RangeParamRange = range;
        RangeParamHint = $"{range.Minimum} to {range.Maximum}";
        // Starts at 0 when the range allows it, otherwise at the minimum, e.g. the delay range
        // starting at 1 gives "1".
        value_ = range.ValidateValue(0) ? "0" : range.Minimum.ToString(CultureInfo.InvariantCulture);

        StateList = Array.Empty<string>();
    }

    public GenericChip Chip { get; }

    public SnippetCollection Collection => Chip.Collection;

    public SolutionDocument Solution => Collection.Solution;

    public string Title { get; }

    public string? Value
    {
        get => value_;
        set
        {
            if (value == value_)
            {
                return;
            }

            // Null skips validation and clears the value. A state value must be in StateList
            // exactly; a range value must parse and pass ValidateValue, otherwise the setter
            // throws and value_ is left unchanged.
            if (value != null)
            {
                if (StateParameter)
                {
                    if (!StateList.Contains(value))
                    {
                        throw new ArgumentException("value");
                    }
                }
                else
                {
                    // This parse uses the invariant culture, as GetValueAsDouble does.
                    if (!double.TryParse(value, CultureInfo.InvariantCulture, out var number))
                    {
                        throw new ArgumentException("Number required", nameof(value));
                    }
                    if (!RangeParamRange.ValidateValue(number))
                    {
                        throw new ArgumentOutOfRangeException(nameof(value));
                    }
                }
            }

            value_ = value;
            RaisePropertyChanged();
            // The callback sees the new value before the chip regenerates its snippet.
            ValueChangedCallback?.Invoke(this, value);
            Chip.RefreshLuaSnippet();
        }
    }

    public delegate void ValueChangedCallbackType(GenericParam param, string? value);

    public ValueChangedCallbackType? ValueChangedCallback { get; init; }

    public const string Undefined = @"UNDEFINED";

    public string GetRawValue()
    {
        if (value_ == null)
        {
            return Undefined;
        }

        return value_.Trim();
    }

    public string GetValue()
    {
        if (value_ == null)
        {
            return Undefined;
        }

        if (StateParameter)
        {
            // Example: state high renders as "high" with quotes, while a range value of " 5 "
            // renders as 5.
            return @"""" + value_.Trim() + @"""";
        }
        return value_.Trim();
    }

    public int GetValueAsInt() => (int)GetValueAsDouble();

    /// <summary>
    /// Null reads as 0; parsing uses the invariant culture like the setter, so text the setter
    /// accepted parses here.
    /// </summary>
    public double GetValueAsDouble()
    {
        if (value_ == null)
        {
            return 0;
        }

        return double.Parse(value_, CultureInfo.InvariantCulture);
    }


    public bool StateParameter { get; }
    public IReadOnlyList<string> StateList { get; }

    public bool RangeParameter { get; }
    public RangeStep RangeParamRange { get; }
    public string RangeParamHint { get; }

    private string? value_;
}
