/*
 * Describes an infrared port setup by a single carrier frequency in hertz, accepted only between
 * 16000 and 48000 inclusive. Instances come from the parameterless constructor (38000), from
 * either TryCreate overload, or from object initializers. TryParse and VerifyCarrierFrequency hold
 * the range check that the other methods reuse. The protocol text is the frequency digits alone,
 * built on first use and cached. Equality looks only at the record type and the frequency.
 */
namespace Scripting.DeviceClients;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Scripting.Utilities;

internal record InfraRedClientDefinition : IClientDefinition
{
  public const int DefaultCarrierFrequency = 38000;
  public const int MinimumCarrierFrequency = 16000;
  public const int MaximumCarrierFrequency = 48000;
  /// <summary>
  /// Backing field that Equals, GetHashCode and the copy constructor read directly.
  /// </summary>
  private readonly int carrierFrequency_;
  /// <summary>
  /// Null means the text has not been built yet.
  /// </summary>
  private string toStringCache_;

  public PhysicalPort Port => PhysicalPort.InfraRed;

  public int CarrierFrequency
  {
    get => carrierFrequency_;
    // The init accessor does no range check, so a value outside 16000..48000 is stored as given
    // and shows up only as IsValid being false.
    init
    {
      carrierFrequency_ = value;
      toStringCache_ = null;
    }
  }

  public bool IsValid => this.VerifySelf();


  public string GetProtocolString() => ToString();

  public override string ToString()
  {
    // The text is built once and then reused. The cache field takes no part in equality and
    // hashing.
    if (toStringCache_ != null)
    {
      return toStringCache_;
    }

    StringBuilder builder = new(32);
    // Example: a frequency of 38000 gives the text "38000", which is the same form TryParse reads
    // back.
    builder.Append(CarrierFrequency);
    return toStringCache_ = builder.ToString();
  }

  /// <summary>
  /// Shared instance; its cache is filled on the first ToString call.
  /// </summary>
  public static InfraRedClientDefinition Default { get; } = new();

  public InfraRedClientDefinition()
  {
    CarrierFrequency = DefaultCarrierFrequency;
  }

  public static bool TryCreate(ReadOnlySpan<char> modeString, out InfraRedClientDefinition definition)
  {
    if (!TryParse(modeString, out var carrierFrequency))
    {
      definition = null;
      return false;
    }

    // The parameterless constructor first sets 38000, and the initializer then overwrites it with
    // the parsed value.
    definition = new InfraRedClientDefinition { CarrierFrequency = carrierFrequency };
    return true;
  }

  public static bool TryCreate(int carrierFrequency, out InfraRedClientDefinition definition)
  {
    if (!VerifyCarrierFrequency(carrierFrequency))
    {
      definition = null;
      return false;
    }

    definition = new InfraRedClientDefinition { CarrierFrequency = carrierFrequency };
    return true;
  }

  public static bool Verify(ReadOnlySpan<char> modeString) => TryParse(modeString, out _);

  public static bool VerifyCarrierFrequency(int carrierFrequency) => carrierFrequency >= MinimumCarrierFrequency && carrierFrequency <= MaximumCarrierFrequency;

  /// <summary>
  /// Example: "38000" yields true. "50000" parses but fails the range check, returning false with
  /// 50000 left in carrierFrequency. "abc" fails at parsing.
  /// </summary>
  public static bool TryParse(ReadOnlySpan<char> modeString, out int carrierFrequency) => int.TryParse(modeString, out carrierFrequency) && VerifyCarrierFrequency(carrierFrequency);

  private bool VerifySelf() => VerifyCarrierFrequency(CarrierFrequency);

  protected virtual bool PrintMembers(StringBuilder builder)
  {
    // Throws InsufficientExecutionStackException when the stack is nearly exhausted, rather than
    // overflowing while appending members.
    System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
    builder.Append("Port = ");
    builder.Append(Port);
    builder.Append(", CarrierFrequency = ");
    builder.Append(CarrierFrequency);
    builder.Append(", IsValid = ");
    builder.Append(IsValid);
    return true;
  }

  public override int GetHashCode()
  {
    // The record type is mixed in so that derived record types with the same frequency hash apart.
    // The cache is left out, so built and unbuilt instances hash alike, as Equals requires.
    return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(carrierFrequency_);
  }

  public virtual bool Equals(InfraRedClientDefinition other)
  {
    return ((object)this == other) || ((other != null) && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(carrierFrequency_, other.carrierFrequency_));
  }

  /// <summary>
  /// A copy made with "with" keeps the cached text. Setting a new frequency on the copy clears
  /// that text, so it is rebuilt from the new frequency.
  /// </summary>
  protected InfraRedClientDefinition(InfraRedClientDefinition original)
  {
    carrierFrequency_ = original.carrierFrequency_;
    toStringCache_ = original.toStringCache_;
  }
}
