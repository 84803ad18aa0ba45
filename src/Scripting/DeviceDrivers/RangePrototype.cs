using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Scripting.Utilities;

namespace Scripting.DeviceDrivers;

/// <summary>
/// Represents a range property type.
/// </summary>
sealed record RangePrototype : Prototype 
	{ 
	/// <summary>
	/// Comparison shapes are defined by RangeStep; GetHashCode folds it in and uses the default
	/// comparer for it.
	/// </summary>
	readonly RangeStep range_;
	readonly string definition_;
	readonly double defaultValue_;

	public double Minimum => range_.Minimum;
	public double Maximum => range_.Maximum;
	public double Step => range_.Step;
	public double DefaultValue => defaultValue_;
	
	/// <summary>
	/// Gets the range.
	/// </summary>
	/// <returns>The <see cref="RangeStep"/> that represents the specification of the range for this prototype type.</returns>
	public RangeStep GetRange() => range_;

	/// <inheritdoc/>
	public override string GetDefinition() => definition_;

	/// <summary>
	/// Initializes a new instance of the <see cref="RangePrototype"/> class with the specified parameters.
	/// </summary>
	/// <param name="min">The minimum value.</param>
	/// <param name="max">The maximum value.</param>
	/// <param name="step">The step value.</param>
	public RangePrototype(double min, double max, double step)
		: this(new RangeStep(min, max, step))
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="RangePrototype"/> class with the specified parameters.
	/// </summary>
	/// <param name="range">The initial range.</param>
	public RangePrototype(RangeStep range)
		: base(PrototypeType.Range)
	{
		range_ = range;
		definition_ = $"{range.Minimum} to {range.Maximum} step {range.Step}";

		// The default is zero when the range contains zero; otherwise it is the minimum, so the
		// default always lies within the range. Example: 5 to 10 gives 5, -3 to 3 gives 0, -10 to
		// -2 gives -10.
		if (range.Minimum > 0 || range.Maximum < 0)
			defaultValue_ = range.Minimum;
	}

	/// <summary>
	/// The step accepts no sign, so a negative step is never parsed. Spaces around "to" and "step"
	/// are optional, and a number may start with a dot, as in "-1 to .5 step .1".
	/// </summary>
	static readonly Regex definitionRegex_ = new(@"^ *(?'from'[-+]?([0-9]*\.)?[0-9]+) *to *(?'to'[-+]?([0-9]*\.)?[0-9]+) *step *(?'step'([0-9]*\.)?[0-9]+)$",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Parses the specified definition and returns a new instance of the <see cref="RangePrototype"/> class with its parameters.
	/// </summary>
	/// <param name="definition">The definition string.</param>
	/// <returns>The range prototype, if parsed successfully; otherwise <see langword="null"/>.</returns>
	public static RangePrototype? CreateFromDefinition(string definition)
		{
		Match match = definitionRegex_.Match(definition);
		if (!match.Success)
			return null;

		GroupCollection groups = match.Groups;
		// The invariant culture is needed because the pattern only ever allows a dot as the
		// decimal separator.
		var min = double.Parse(groups["from"].Value, CultureInfo.InvariantCulture);
		var max = double.Parse(groups["to"].Value, CultureInfo.InvariantCulture);
		var step = double.Parse(groups["step"].Value, CultureInfo.InvariantCulture);
		if (step == 0)
			return null;
		// The text is kept exactly as given, so GetDefinition returns the user's spelling rather
		// than a rebuilt form.
		return new RangePrototype(min, max, step, definition);
		}

	/// <summary>
	/// Kept private so a stored definition always comes from a successful regex match.
	/// </summary>
	RangePrototype(double min, double max, double step, string definition)
		: base(PrototypeType.Range)
	{
		range_ = new RangeStep(min, max, step);
		definition_ = definition;

		if (range_.Minimum > 0 || range_.Maximum < 0)
			defaultValue_ = range_.Minimum;
	}

	public override bool ValidateValue(IPropertyValue value, bool strictMode = false)
		=> value.IsRangeValue && (!strictMode || range_.ValidateValue(value.AsRangeValue));

	public override bool ValidateValueAsString(string stringValue, bool strictMode = false)
		{
		// Lenient mode only checks that the text is a number. It uses the current culture, unlike
		// the parser for definitions.
		if (!strictMode)
			return double.TryParse(stringValue, out var _);

		return double.TryParse(stringValue, out var value) && range_.ValidateValue(value);
		}

	public override string ToString()
		{
		StringBuilder builder = new();
		builder.Append(nameof(RangePrototype));
		builder.Append(" { ");
		if (PrintMembers(builder))
			builder.Append(' ');
		builder.Append('}');
		return builder.ToString();
		}

	protected override bool PrintMembers(StringBuilder builder)
		{
		if (base.PrintMembers(builder))
			builder.Append(", ");
		builder.Append("Minimum = ");
		builder.Append(Minimum.ToString());
		builder.Append(", Maximum = ");
		builder.Append(Maximum.ToString());
		builder.Append(", Step = ");
		builder.Append(Step.ToString());
		builder.Append(", DefaultValue = ");
		builder.Append(DefaultValue.ToString());
		return true;
		}

	/// <summary>
	/// The definition text takes part in the hash, so two ranges with equal bounds but different
	/// spelling hash differently.
	/// </summary>
	public override int GetHashCode()
		=> ((((base.GetHashCode() * -1521134295)
			+ EqualityComparer<RangeStep>.Default.GetHashCode(range_)) * -1521134295)
			+ EqualityComparer<string>.Default.GetHashCode(definition_)) * -1521134295
			+ EqualityComparer<double>.Default.GetHashCode(defaultValue_);
	}
