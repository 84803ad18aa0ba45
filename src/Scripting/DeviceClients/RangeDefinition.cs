/*
 * Holds a position, a format text and a RangeStep, with value equality over all three members. It
 * converts implicitly to its RangeStep, and its ToString prints the members in record style.
 */
namespace Scripting.DeviceClients;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Scripting.Utilities;

internal readonly struct RangeDefinition : IEquatable<RangeDefinition>
{
  public  int Position { get; init; }
  public  string Format { get; init; }
  public  RangeStep Definition { get; init; }

  /// <summary>
  /// Returns only Definition; Position and Format are dropped in the conversion.
  /// </summary>
  public static implicit operator RangeStep(RangeDefinition def) => def.Definition;

  public override string ToString()
  {
    StringBuilder builder = new StringBuilder();
    builder.Append("RangeDefinition");
    builder.Append(" { ");
    // PrintMembers always returns true, so a space always comes before the closing brace, giving
    // for example "RangeDefinition { Position = 2, Format = x, Definition = ... }".
    if (PrintMembers(builder))
    {
      builder.Append(' ');
    }

    builder.Append('}');
    return builder.ToString();
  }

  private bool PrintMembers(StringBuilder builder)
  {
    builder.Append("Position = ");
    builder.Append(Position);
    builder.Append(", Format = ");
    builder.Append(Format);
    builder.Append(", Definition = ");
    builder.Append(Definition);
    return true;
  }

  public static bool operator !=(RangeDefinition left, RangeDefinition right) => !(left == right);
  public static bool operator ==(RangeDefinition left, RangeDefinition right) => left.Equals(right);

  public override int GetHashCode()
  {
    return (((EqualityComparer<int>.Default.GetHashCode(Position) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Format)) * -1521134295) + EqualityComparer<RangeStep>.Default.GetHashCode(Definition));
  }

  public override bool Equals(object obj) => obj is RangeDefinition other && Equals(other);

  /// <summary>
  /// Format is compared ordinally, and two null Formats count as equal. This is the case for
  /// default-constructed structs, whose Position is 0 and whose Definition is its default.
  /// </summary>
  public bool Equals(RangeDefinition other) => EqualityComparer<int>.Default.Equals(Position, other.Position) && EqualityComparer<string>.Default.Equals(Format, other.Format) && EqualityComparer<RangeStep>.Default.Equals(Definition, other.Definition);
}
