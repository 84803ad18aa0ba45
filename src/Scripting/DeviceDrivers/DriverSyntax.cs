/*
 * Tokens of the device-driver text syntax: markers for commands, property set and get, states,
 * actions, responses and ranges. It also holds number and data format codes, comment, section,
 * model-filter and assignment tokens, and keyword names for driver behaviours.
 */
namespace Scripting.DeviceDrivers;

internal static class DriverSyntax
{
    #region Syntax
    
    /// <summary>Command Marker '.'</summary>
    public const char CommandMarker = '.';

    public const char SetPropertyMarker = '#';
    public const char GetPropertyMarker = '?';
    /// <summary>
    /// The state marker begins with the set-property character, so text starting with '#' may be
    /// either one.
    /// </summary>
    public const string StateMarker = "##";

    public const char ActionMarker = '!';
    public const char ResponseMarker = '<';

    /// <summary>
    /// Range syntax tokens: brace delimiters and the words to and step.
    /// </summary>
    public const char RangeBeginMarker = '{';
    public const char RangeEndMarker = '}';
    public const string RangeTo = "to";
    public const string RangeStep = "step";

    public const char RangeTypeMarker = ':';
    /// <summary>
    /// Single-character number formats: decimal, lower-case hex and upper-case hex.
    /// </summary>
    public const char DecimalFormat = 'd';
    public const char HexFormat = 'x';
    public const char UpperHexFormat = 'X';

    /// <summary>
    /// Standard .NET format string that gives two upper-case hex digits, for example 255 becomes
    /// FF.
    /// </summary>
    public const string ByteHexFormat = "X2";

    public const char UnsignedDataFormat = 'u';
    public const char SignedDataFormat = 's';

    /// <summary>
    /// Data formats pair a sign letter with a byte count, for example u1 is an unsigned byte and s2
    /// a signed word.
    /// </summary>
    public const string ByteDataFormat = "u1";
    public const string SignedByteDataFormat = "s1";
    public const string WordDataFormat = "u2";
    public const string SignedWordDataFormat = "s2";

    public const string CommentMarker = "//";

    public const string SectionMarker = "**";

    public const string ModelFilterMarker = "==";

    public const string AssignmentOperator = ":=";
    public const string AssignmentOperatorWithPadding = " := ";
    #endregion

    #region behaviours
    public const string ModelsCommand = "Models";
    
    public const string ManufacturerCommand = "Manufacturer";
    
    public const string VariantCommand = "Variant";
    
    public const string CategoryCommand = "Category";

    public const string ConnectionCommand = "Connection";
    public const string ProtocolCommand = "ConnectionProtocol";

    // Connection
    public const string SerialConnection = "Serial";
    public const string EthernetConnection = "Ethernet";
    
    // ConnectionProtocol
    public const string IrConnection = "IR";
    
    #endregion
}
