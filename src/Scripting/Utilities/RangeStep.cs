/*
 * An immutable numeric range with a step, compared by value across all three numbers.
 */
namespace Scripting.Utilities;

internal readonly struct RangeStep: IEquatable<RangeStep>
{
  public RangeStep(double min, double max, double step = 1)
  {
    // Because a zero step is rejected, `IsUndefined` holds only for `default(RangeStep)`, whose
    // fields are all zero.
    if (step == 0)
      throw new ArgumentException(nameof(step));

    this.Minimum = min;
    this.Maximum = max;
    this.Step = step;
  }

  #region Public Properties

  public double Minimum { get; }
  public double Maximum { get; }
  public double Step { get; }
  public bool IsUndefined => this.Step == 0;

  #endregion

  #region Methods

  /// <remarks>
  ///   This check is leniant and allows reversed ranges like
  ///   "min=100, max=10"
  /// </remarks>
  public bool ValidateValue(double value)
  {
    // Bounds are inclusive in either order; with min=100 and max=10, the value 50 passes. When min
    // equals max, only that value passes.
    return this.Maximum > this.Minimum
      ? value >= this.Minimum && value <= this.Maximum
      : value >= this.Maximum && value <= this.Minimum;
  }

  #endregion

  #region Record Members

  public static bool operator ==(RangeStep left, RangeStep right) => left.Equals(right);
  public static bool operator !=(RangeStep left, RangeStep right) => !(left == right);

  public override bool Equals(object obj)
  {
    if (obj is RangeStep other)
      return this.Equals(other);
    return false;
  }

  /// <summary>
  /// Doubles are compared exactly, so a field holding NaN makes a range unequal even to itself.
  /// </summary>
  public bool Equals(RangeStep other) =>
    this.Minimum == other.Minimum &&
    this.Maximum == other.Maximum &&
    this.Step == other.Step;

  public override int GetHashCode() => HashCode.Combine(this.Minimum, this.Maximum, this.Step);

  #endregion
}
