using Scripting.Utilities;

namespace Scripting.DeviceDrivers;

/// <summary>
/// The type of a property: a numeric range or a set of named states. Records, so that two
/// prototypes with the same definition compare equal.
/// </summary>
abstract record Prototype
	{
	protected Prototype(PrototypeType prototypeType)
		{
		PrototypeType = prototypeType;
		}

	public PrototypeType PrototypeType { get; }

	public bool IsRange => PrototypeType == PrototypeType.Range;

	/// <summary>
	/// The definition text, as written in a driver or a solution.
	/// </summary>
	public abstract string GetDefinition();

	/// <summary>
	/// Checks that the value has this prototype's type and, in strict mode, that it is one of its
	/// states or lies within its range.
	/// </summary>
	public abstract bool ValidateValue(IPropertyValue value, bool strictMode = false);

	public abstract bool ValidateValueAsString(string stringValue, bool strictMode = false);
	}

/// <summary>
/// Prototypes in common use.
/// </summary>
static class Prototypes
	{
	/// <summary>
	/// Any whole number, the type of a new controller property.
	/// </summary>
	public static readonly RangePrototype Integer = new(int.MinValue, int.MaxValue, 1);
	}
