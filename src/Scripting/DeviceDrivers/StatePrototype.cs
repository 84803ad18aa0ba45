using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Scripting.Utilities;

namespace Scripting.DeviceDrivers;

/// <summary>
/// Represents a state property type.
/// </summary>
sealed record StatePrototype : Prototype
	{
	readonly string statesAsString_;
	
	public IReadOnlyList<string> States { get; }
	/// <summary>
	/// Built at construction. This is sound only while States is never changed, which does not
	/// hold when a caller passes copyList false and then changes its list.
	/// </summary>
	public string StatesAsString => statesAsString_;
	/// <summary>
	/// Every factory rejects an empty list, so index 0 always exists.
	/// </summary>
	public string DefaultState => States[0];

	/// <inheritdoc/>
	public override string GetDefinition() => StatesAsString;

	/// <summary>
	/// Initializes a new instance of the <see cref="StatePrototype"/> class with the specified parameters.
	/// </summary>
	/// <param name="states">The array of possible states.</param>
	/// <returns>The state prototype.</returns>
	public static StatePrototype Create(params string[] states)
		{
		// An empty state list would leave DefaultState without an element.
		if (states.Length == 0)
			throw new InvalidOperationException();

		return new StatePrototype(states);
		}

	/// <summary>
	/// Initializes a new instance of the <see cref="StatePrototype"/> class with the specified parameters.
	/// </summary>
	/// <param name="states">The list of possible states.</param>
	/// <param name="copyList"><see langword="true"/> to copy the specified list; <see langword="false"/> to reference the specified list instance.</param>
	/// <returns>The state prototype.</returns>
	public static StatePrototype Create(IReadOnlyList<string> states, bool copyList = true)
		{
		if (states.Count == 0)
			throw new InvalidOperationException();

		// With copyList false, the prototype shares the caller's list instance.
		return new StatePrototype(copyList ? states.ToList() : states);
		}

	/// <summary>
	/// Initializes a new instance of the <see cref="StatePrototype"/> class with the specified parameters.
	/// </summary>
	/// <param name="states">The sequence of possible states.</param>
	/// <returns>The state prototype.</returns>
	public static StatePrototype Create(IEnumerable<string> states)
		{
		// Any() followed by ToList() enumerates the sequence twice.
		if (!states.Any())
			throw new InvalidOperationException();

		return new StatePrototype(states.ToList());
		}

	/// <summary>
	/// Initializes a new instance of the <see cref="StatePrototype"/> class with parameters retrieved from the specified definition.
	/// </summary>
	/// <param name="definition">The definition string.</param>
	/// <returns>The state prototype, if parsed successfully; otherwise <see langword="null"/>.</returns>
	public static StatePrototype? CreateFromDefinition(ReadOnlySpan<char> definition)
		{
		// An empty definition has no states and is rejected.
		while (definition.Length == 0)
			return null;  // Invalid format.

		List<string> states = [];

		while (true)
			{
			var nextComma = definition.IndexOf(',');

			// A leading comma, or two commas next to each other, means an empty state.
			if (nextComma == 0)
				return null;  // Invalid format.

			// The last segment ends the loop. A trailing comma leaves an empty final segment that
			// ValidateState rejects.
			if (nextComma == -1)
				{
				// Spaces around each name are trimmed, so "on , off" yields "on" and "off".
				ReadOnlySpan<char> state = definition.Trim();

				if (!ValidateState(state))
					return null;  // Invalid format.

				states.Add(new string(state));
				return new StatePrototype(states.AsReadOnly());
				}

			ReadOnlySpan<char> xstate = definition.Slice(0, nextComma).Trim();

			if (!ValidateState(xstate))
				return null;  // Invalid format.

			states.Add(new string(xstate));

			// The rest of the text after the comma.
			definition = definition.Slice(nextComma + 1, definition.Length - (nextComma + 1));
			}
		}

	/// <summary>
	/// Parses the specified definition and validates it.
	/// </summary>
	/// <param name="definition">The definition string.</param>
	/// <returns><see langword="true"/> if validated successfully; otherwise <see langword="false"/>.</returns>
	public static bool ValidateDefinition(ReadOnlySpan<char> definition)
		{
		// This mirrors CreateFromDefinition without allocating any strings. Both methods must
		// accept the same inputs.
		while (definition.Length == 0)
			return false;

		while (true)
			{
			var nextComma = definition.IndexOf(',');

			if (nextComma == -1)
				return ValidateState(definition.Trim());
			if (nextComma == 0)
				return false;
			if (!ValidateState(definition.Slice(0, nextComma).Trim()))
				return false;

			var remaining = nextComma + 1;
			definition = definition.Slice(remaining, definition.Length - remaining);
			}
		}

	StatePrototype(IReadOnlyList<string> states)
		: base(PrototypeType.State)
		{
		States = states;
		statesAsString_ = string.Join(", ", states);
		}

	public bool ContainsState(string state)
		=> States.Contains(state);

	public override bool ValidateValue(IPropertyValue value, bool strictMode = false)
		=> value.IsState && (!strictMode || ContainsState(value.AsState));

	public override bool ValidateValueAsString(string stringValue, bool strictMode = false)
		{
		// Lenient mode checks only the state format, not whether the state is in the list.
		if (!strictMode)
			return ValidateState(stringValue);

		return ContainsState(stringValue);
		}

	/// <summary>
	/// A state is non-empty, has no whitespace at either end, and holds no comma or double quote.
	/// These rules keep it safe to round-trip through a comma-separated definition.
	/// </summary>
	static bool ValidateState(ReadOnlySpan<char> state)
		=> state.Length != 0
			&& !char.IsWhiteSpace(state[0])
			&& !char.IsWhiteSpace(state[^1])
			&& !state.Contains(',')
			&& !state.Contains('\"');

	public override string ToString()
		{
		StringBuilder builder = new();
		builder.Append(nameof(StatePrototype));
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
		builder.Append("States = ");
		builder.Append(States);
		builder.Append(", StatesAsString = ");
		builder.Append(StatesAsString);
		builder.Append(", DefaultState = ");
		builder.Append(DefaultState);
		return true;
		}

	/// <summary>
	/// statesAsString_ is set at construction, so the hash does not change when StatesAsString is
	/// accessed.
	/// </summary>
	public override int GetHashCode()
		=> (((base.GetHashCode() * -1521134295)
			+ EqualityComparer<string?>.Default.GetHashCode(statesAsString_)) * -1521134295)
			+ EqualityComparer<IReadOnlyList<string>>.Default.GetHashCode(States);
	}
