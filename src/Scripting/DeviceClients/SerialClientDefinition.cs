/*
 * Describes a serial port setup by baud rate, parity, data bits and stop bits, read from and
 * written as a mode string such as "9600,n,8,1". TryParse splits the string on ',' or ';' and
 * checks each part against the tables and rules here. TryCreate and Verify are built on TryParse.
 * ToString writes the same four parts back through the lookup arrays and caches the result.
 * IsValid reruns the checks on a stored instance, and equality and hashing cover the four settings
 * and the record type but not the cached text.
 */
namespace Scripting.DeviceClients;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Scripting.Utilities;

internal record SerialClientDefinition : IClientDefinition
{
  private readonly int baudRate_;
  private readonly SerialParity parity_;
  private readonly int dataBits_;
  private readonly SerialStopBits stopBits_;
  /// <summary>
  /// Null until ToString runs. The init accessors below never clear it, which works only because
  /// both constructors leave it null.
  /// </summary>
  private string toStringCache_;

  public PhysicalPort Port => PhysicalPort.Serial;

  public int BaudRate
  {
    get => baudRate_;
    init => baudRate_ = value;
  }

  public SerialParity Parity
  {
    get => parity_;
    init => parity_ = value;
  }

  public int DataBits
  {
    get => dataBits_;
    init => dataBits_ = value;
  }

  public SerialStopBits StopBits
  {
    get => stopBits_;
    init => stopBits_ = value;
  }

  public bool IsValid => this.VerifySelf();

  public string GetProtocolString() => ToString();

  public override string ToString()
  {
    // The text is built once and then reused. A copy made with "with" starts without cached text,
    // and the cache takes no part in equality.
    if (toStringCache_ != null)
    {
      return toStringCache_;
    }

    StringBuilder builder = new(32);
    // Both lookup arrays are indexed by the enum's integer value, so their order must follow the
    // enum declarations. A value outside an array throws IndexOutOfRangeException.
    builder
      .Append(BaudRate)
      .Append(',')
      .Append(parityChars_[(int)Parity])
      .Append(',')
      .Append(DataBits)
      .Append(',')
      .Append(stopBitsStrings_[(int)StopBits]);
    return toStringCache_ = builder.ToString();
  }

  public static SerialClientDefinition Default { get; } = new();

  public SerialClientDefinition()
  {
    // Starts from 9600 baud, no parity, 8 data bits and one stop bit. The object initializer in
    // TryCreate then overwrites all four.
    BaudRate = 9600;
    Parity = SerialParity.None;
    DataBits = 8;
    StopBits = SerialStopBits.One;
  }

  /// <summary>
  /// Either separator may be used, even mixed within one string, as in "9600;n,8,1".
  /// </summary>
  private static readonly char[] modeStringSplitChars_ = {','
    , ';'
  };

  public static bool TryCreate(ReadOnlySpan<char> modeString, out SerialClientDefinition definition)
  {
    if (!TryParse(modeString, out var baudRate, out var parity, out var dataBits, out var stopBits))
    {
      definition = null;
      return false;
    }

    definition = new SerialClientDefinition { BaudRate = baudRate, Parity = parity, DataBits = dataBits, StopBits = stopBits };
    return true;
  }

  /// <summary>
  /// The only baud rates VerifyBaudRate accepts; the lookup is a linear Contains scan.
  /// </summary>
  public static readonly int[] BaudRateTable = { 110, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200 };

  /// <summary>
  /// Pairs each SerialParity value with its enum name, in the order Enum.GetValues returns them.
  /// </summary>
  public static readonly (SerialParity parity, string str)[] ParityTable = Enum.GetValues(typeof(SerialParity)).Cast<SerialParity>().Select(parity => (parity, parity.ToString())).ToArray();

  /// <summary>
  /// Lower-case letters written by ToString; TryParse reads the same letters in either case.
  /// </summary>
  private static readonly char[] parityChars_ = { 'n', 'o', 'e', 'm', 's' };

  /// <summary>
  /// Keep in step with VerifyDataBits, which tests for 7 and 8 directly rather than reading this
  /// table.
  /// </summary>
  public static readonly int[] DataBitsTable = { 7, 8 };

  /// <summary>
  /// These texts match the ones TryParse accepts for each stop-bits value.
  /// </summary>
  public static readonly (SerialStopBits stopBits, string str)[] StopBitsTable =
  {
    (SerialStopBits.One, "1"),
    (SerialStopBits.Two, "2"),
    (SerialStopBits.OnePointFive, "1.5")
  };

  /// <summary>
  /// The empty first entry sits at the default enum value, which VerifySelf rejects as unset.
  /// </summary>
  private static readonly string[] stopBitsStrings_ = { string.Empty, "1", "2", "1.5" };

  public static bool Verify(ReadOnlySpan<char> modeString) => TryParse(modeString, out _, out _, out _, out _);
  public static bool VerifyBaudRate(int baudRate) => BaudRateTable.Contains(baudRate);
  public static bool VerifyDataBits(int dataBits) => dataBits is 7 or 8;

  public static bool TryParse(ReadOnlySpan<char> modeString, out int baudRate, out SerialParity parity, out int dataBits, out SerialStopBits stopBits)
  {
    // Outputs are reset first. If parsing fails after a part has already parsed, that part stays
    // in its out value; TryCreate discards all of them on false.
    baudRate = 0;
    parity = default;
    dataBits = 0;
    stopBits = default;

    // Trace for "9600,n,8,1": the first separator is at index 4, so "9600" is checked against
    // BaudRateTable and "n,8,1" remains. The next cut yields "n", then "8", and the remainder "1"
    // must be a stop-bits text.
    var index = modeString.IndexOfAny(modeStringSplitChars_);
    if (index == -1) return false;
    ReadOnlySpan<char> str = modeString.Slice(0, index);
    modeString = modeString.Slice(index + 1, modeString.Length - (index + 1));
    if (!int.TryParse(str, out baudRate) || !VerifyBaudRate(baudRate)) return false;

    index = modeString.IndexOfAny(modeStringSplitChars_);
    if (index == -1) return false;
    // Only the first character of the trimmed parity part is checked, ignoring case, so "N",
    // "none" and "Even" are all accepted. An empty part, as in "9600,,8,1", fails.
    str = modeString.Slice(0, index).Trim();
    modeString = modeString.Slice(index + 1, modeString.Length - (index + 1));
    if (str.IsEmpty) return false;
    var key = char.ToUpperInvariant(str[0]);
    if (key == 'N') parity = SerialParity.None;
    else if (key == 'O') parity = SerialParity.Odd;
    else if (key == 'E') parity = SerialParity.Even;
    else if (key == 'M') parity = SerialParity.Mark;
    else if (key == 'S') parity = SerialParity.Space;
    else return false;

    index = modeString.IndexOfAny(modeStringSplitChars_);
    if (index == -1) return false;
    str = modeString.Slice(0, index);
    modeString = modeString.Slice(index + 1, modeString.Length - (index + 1));
    if (!int.TryParse(str, out dataBits) || !VerifyDataBits(dataBits)) return false;

    // The remainder is everything after the third separator. An extra part, as in "9600,n,8,1,x",
    // leaves "1,x", which matches no stop-bits text and fails.
    str = modeString.Trim();
    if (str.SequenceEqual("1")) stopBits = SerialStopBits.One;
    else if (str.SequenceEqual("2")) stopBits = SerialStopBits.Two;
    else if (str.SequenceEqual("1.5")) stopBits = SerialStopBits.OnePointFive;
    else return false;

    return true;
  }

  /// <summary>
  /// Baud rate and data bits reuse the parse rules, and stop bits only need to differ from the
  /// default value. Parity is not checked here.
  /// </summary>
  private bool VerifySelf() => VerifyBaudRate(BaudRate) && VerifyDataBits(DataBits) && StopBits != default;

  protected virtual bool PrintMembers(StringBuilder builder)
  {
    System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
    builder.Append("Port = ");
    builder.Append(Port);
    builder.Append(", BaudRate = ");
    builder.Append(BaudRate);
    builder.Append(", Parity = ");
    builder.Append(Parity);
    builder.Append(", DataBits = ");
    builder.Append(DataBits);
    builder.Append(", StopBits = ");
    builder.Append(StopBits);
    builder.Append(", IsValid = ");
    builder.Append(IsValid);
    return true;
  }

  public override int GetHashCode()
  {
    // Hashes the record type and the four settings, leaving out the cache, to agree with Equals
    // below.
    return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(baudRate_)) * -1521134295 + EqualityComparer<SerialParity>.Default.GetHashCode(parity_)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(dataBits_)) * -1521134295 + EqualityComparer<SerialStopBits>.Default.GetHashCode(stopBits_));
  }

  public virtual bool Equals(SerialClientDefinition other)
  {
    return ((object)this == other) || ((other != null) && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(baudRate_, other.baudRate_) && EqualityComparer<SerialParity>.Default.Equals(parity_, other.parity_) && EqualityComparer<int>.Default.Equals(dataBits_, other.dataBits_) && EqualityComparer<SerialStopBits>.Default.Equals(stopBits_, other.stopBits_));
  }

  protected SerialClientDefinition(SerialClientDefinition original)
  {
    baudRate_ = original.baudRate_;
    parity_ = original.parity_;
    dataBits_ = original.dataBits_;
    stopBits_ = original.stopBits_;
    // Cleared because the init accessors here do not reset the cache. Without this, a copy that
    // changes a setting through "with" would return the original's text.
    toStringCache_ = null;
  }
}
