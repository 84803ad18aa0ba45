/*
 * Turns a device control string into a ClientCode that pairs the raw bytes to send or expect with
 * a normalized text form of the line. Each Create factory runs the string through
 * ProcessControlStr, which delegates to ProcessControlStrEx, then picks a constructor that fills
 * only the fields that kind of code needs. A factory returns null when parsing fails or when the
 * number of range placeholders doesn't fit its kind. ProcessControlStrEx walks the string once,
 * collecting bytes, formatted text and range placeholders into static list buffers. Those buffers
 * are cleared at the start of each call and copied out before it returns, and the method records
 * at most one checksum placeholder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.ObjectPool;
using DC = Scripting.DeviceClients;
using U = Scripting.Utilities;

namespace Scripting.DeviceClients;

internal sealed class ClientCode
{
    public ClientCodeType Type { get; }

    public bool SupportsStandardResponse
    {
        get
        {
            switch (Type)
            {
                case ClientCodeType.Action:
                case ClientCodeType.Response:
                case ClientCodeType.SetStateProperty:
                case ClientCodeType.SetRangeProperty:
                    return true;
                default:
                    return false;
            }
        }
    }

    public bool SupportsGetStatePropertyResponse
    {
        get
        {
            switch (Type)
            {
                case ClientCodeType.GetProperty:
                case ClientCodeType.GetStatePropertyResponse:
                    return true;
                default:
                    return false;
            }
        }
    }

    public bool SupportsGetRangePropertyResponse => Type == ClientCodeType.GetProperty;

    /// <summary>
    /// False for Response, GetRangePropertyResponse and GetStatePropertyResponse codes, whose
    /// string (if any) goes into state_ instead. Check it before reading Identifier, Action or
    /// Property, which throw when identifier_ is null.
    /// </summary>
    public bool IdentifierValid => identifier_ != null;

    public string Identifier => identifier_ ?? throw new InvalidOperationException();

    public string Action => Identifier;

    public string Property => Identifier;

    /// <summary>
    /// Set only through CreateSetStateProperty and CreateGetStatePropertyResponse; for every other
    /// kind this throws.
    /// </summary>
    public string State => state_ ?? throw new InvalidOperationException();

    /// <summary>
    /// Set only for SetRangeProperty and GetRangePropertyResponse, and then it holds exactly one
    /// entry, because the range overload of ProcessControlStr demands Length == 1. FirstRange reads
    /// that entry.
    /// </summary>
    public RangeDefinition[] Ranges => ranges_ ?? throw new InvalidOperationException();

    public RangeDefinition FirstRange => Ranges[0];

    /// <summary>
    /// Null when the control string had no {SUM}, {XOR} or {OR} placeholder, in which case this
    /// throws; TryGetChecksum reads it without throwing.
    /// </summary>
    public ChecksumDefinition Checksum => checksum_ ?? throw new InvalidOperationException();

    public bool TryGetChecksum([NotNullWhen(returnValue: true)] out ChecksumDefinition? checksum)
    {
        checksum = checksum_;
        return checksum_ is not null;
    }

    public byte[] ByteCode { get; }

    public string FormattedLine { get; }

    /// <summary>
    /// The infrared flag changes only how hex bytes are grouped in FormattedLine, not the bytes,
    /// and it turns off the quoted-ASCII rewrite. For example, action Power with "01 02" gives
    /// "!Power := 01 02", or "!Power := 0102" in infrared mode.
    /// </summary>
    public static ClientCode? CreateAction(string action, ReadOnlySpan<char> ctrlStr, bool infraRedMode)
    {
        if (ProcessControlStr(ctrlStr, infraRedMode, out var byteCode, out var formattedLine, out var csumDef))
        {
            return new(ClientCodeType.Action, action, csumDef, byteCode, $"!{action} := {formattedLine}");
        }

        return null;
    }

    /// <summary>
    /// Parsed with infrared grouping off and rejected if the string contains a range placeholder.
    /// </summary>
    public static ClientCode? CreateResponse(ReadOnlySpan<char> ctrlStr)
    {
        if (ProcessControlStr(ctrlStr, false, out var byteCode, out var formattedLine, out var csumDef))
        {
            return new(ClientCodeType.Response, csumDef, byteCode, $"< {formattedLine}");
        }

        return null;
    }

    public static ClientCode? CreateSetStateProperty(string property, string state, ReadOnlySpan<char> ctrlStr, bool infraRedMode)
    {
        if (ProcessControlStr(ctrlStr, infraRedMode, out var byteCode, out var formattedLine, out var csumDef))
        {
            return new(ClientCodeType.SetStateProperty, property, state, csumDef, byteCode, $"#{property}##{state} := {formattedLine}");
        }

        return null;
    }

    /// <summary>
    /// Uses the range overload, so the control string must contain exactly one range placeholder;
    /// zero or several make this return null.
    /// </summary>
    public static ClientCode? CreateSetRangeProperty(string property, ReadOnlySpan<char> ctrStr)
    {
        if (ProcessControlStr(ctrStr, false, out var byteCode, out var formattedLine, out var ranges, out var csumDef))
        {
            return new(ClientCodeType.SetRangeProperty, property, ranges, csumDef, byteCode, $"#{property} := {formattedLine}");
        }

        return null;
    }

    public static ClientCode? CreateGetProperty(string property, ReadOnlySpan<char> ctrlStr)
    {
        if (ProcessControlStr(ctrlStr, false, out var byteCode, out var formattedLine, out var csumDef))
        {
            return new(ClientCodeType.GetProperty, property, csumDef, byteCode, $"?{property} := {formattedLine}");
        }

        return null;
    }

    /// <summary>
    /// The two-string constructor stores the state in state_ for this type, so Identifier is
    /// unavailable on the result.
    /// </summary>
    public static ClientCode? CreateGetStatePropertyResponse(string state, ReadOnlySpan<char> ctrlStr)
    {
        if (ProcessControlStr(ctrlStr, false, out var byteCode, out var formattedLine, out var csumDef))
        {
            return new(ClientCodeType.GetStatePropertyResponse, state, csumDef, byteCode, $"<##{state} := {formattedLine}");
        }

        return null;
    }

    public static ClientCode? CreateGetRangePropertyResponse(ReadOnlySpan<char> ctrlStr)
    {
        if (ProcessControlStr(ctrlStr, false, out var byteCode, out var formattedLine, out var ranges, out var csumDef))
        {
            return new(ClientCodeType.GetRangePropertyResponse, ranges, csumDef, byteCode, $"< {formattedLine}");
        }

        return null;
    }

    private ClientCode(ClientCodeType type, ChecksumDefinition? checksum, byte[] byteCode, string formattedLine)
    {
        Type = type;
        checksum_ = checksum;
        ByteCode = byteCode;
        FormattedLine = formattedLine;
    }

    /// <summary>
    /// Routes the string by type: for GetStatePropertyResponse it becomes the state, for any other
    /// type the identifier.
    /// </summary>
    private ClientCode(ClientCodeType type, string identifierOrState, ChecksumDefinition? checksum, byte[] byteCode, string formattedLine)
    {
        Type = type;
        switch (type)
        {
            case ClientCodeType.GetStatePropertyResponse:
                state_ = identifierOrState;
                break;
            default:
                identifier_ = identifierOrState;
                break;
        }
        checksum_ = checksum;
        ByteCode = byteCode;
        FormattedLine = formattedLine;
    }

    private ClientCode(ClientCodeType type, string identifier, string state, ChecksumDefinition? checksum, byte[] byteCode, string formattedLine)
    {
        Type = type;
        identifier_ = identifier;
        state_ = state;
        checksum_ = checksum;
        ByteCode = byteCode;
        FormattedLine = formattedLine;
    }

    private ClientCode(ClientCodeType type, RangeDefinition[] ranges, ChecksumDefinition? checksum, byte[] byteCode, string formattedLine)
    {
        Type = type;
        ranges_ = ranges;
        checksum_ = checksum;
        ByteCode = byteCode;
        FormattedLine = formattedLine;
    }

    private ClientCode(ClientCodeType type, string identifier, RangeDefinition[] ranges, ChecksumDefinition? checksum, byte[] byteCode, string formattedLine)
    {
        Type = type;
        identifier_ = identifier;
        ranges_ = ranges;
        checksum_ = checksum;
        ByteCode = byteCode;
        FormattedLine = formattedLine;
    }

    /// <summary>
    /// Accepts only control strings without range placeholders; the empty array ProcessControlStrEx
    /// returns on success counts as none.
    /// </summary>
    private static bool ProcessControlStr(ReadOnlySpan<char> ctrlStr, bool infraRedMode, [NotNullWhen(returnValue: true)] out byte[]? byteCode, [NotNullWhen(returnValue: true)] out string? formattedCtrlStr, out ChecksumDefinition? csumDef)
    {
        RangeDefinition[]? rangeDefs;
        return ProcessControlStrEx(ctrlStr, infraRedMode, out byteCode, out formattedCtrlStr, out rangeDefs, out csumDef) && (rangeDefs is null || rangeDefs.Length == 0);
    }

    private static bool ProcessControlStr(ReadOnlySpan<char> ctrlStr, bool infraRedMode, [NotNullWhen(returnValue: true)] out byte[]? byteCode, [NotNullWhen(returnValue: true)] out string? formattedCtrlStr, [NotNullWhen(returnValue: true)] out RangeDefinition[]? rangeDefs, out ChecksumDefinition? csumDef)
    {
        return ProcessControlStrEx(ctrlStr, infraRedMode, out byteCode, out formattedCtrlStr, out rangeDefs, out csumDef) && rangeDefs is not null && rangeDefs.Length == 1;
    }

    /// <summary>
    /// Each outer iteration reads a run of hex pairs and whitespace and may rewrite that run as a
    /// quoted ASCII literal. It then handles the character that ended the run: a quote opens a
    /// literal string, a brace opens a range or checksum placeholder, and anything else fails.
    /// Every segment appends a trailing space to the formatted buffer, which is why the final text
    /// drops its last character.
    /// </summary>
    private static bool ProcessControlStrEx(ReadOnlySpan<char> ctrlStr, bool infraRedMode, [NotNullWhen(returnValue: true)] out byte[]? byteCode, [NotNullWhen(returnValue: true)] out string? formattedCtrlStr, [NotNullWhen(returnValue: true)] out RangeDefinition[]? rangeDefs, out ChecksumDefinition? csumDef)
    {
        byteCode = null;
        // The buffers are static and shared by all calls, so they must be emptied before anything
        // is added.
        byteCodeBuf_.Clear();
        formattedCtrlStr = null;
        formattedCtrlStrBuf_.Clear();
        rangeDefs = null;
        rangeDefsBuf_.Clear();
        csumDef = null;

        // A run needs at least three bytes, nine formatted chars with two digits and a space each,
        // before the quoted form fits in the same span with its two quotes and trailing space.
        const int bytesToAllocate = 9;

        while (true)
        {
            // Reset per segment so that input ending right after a segment is recognised by the
            // end test below.
            var lastChar = '\0';

            // formatIrSeparator stays true only while every byte of the run is printable ASCII, CR
            // or LF, and only outside infrared mode. irSeparator decides whether a space follows
            // the current byte; in infrared mode it starts false and toggles, so 01 02 03 is
            // written as 0102 03.
            var formatIrSeparator = !infraRedMode;
            var irSeparator       = !infraRedMode;

            // Start of this segment's formatted text, so the ASCII rewrite touches only this run.
            var cursor = formattedCtrlStrBuf_.Count;

            while (!ctrlStr.IsEmpty)
            {
                lastChar = ctrlStr[0];
                ctrlStr  = ctrlStr[1..];

                if (char.IsWhiteSpace(lastChar))
                {
                    continue;
                }

                // A non-hex, non-space char ends the run and stays in lastChar for the dispatch
                // below.
                if (!IsHexDigit(lastChar))
                {
                    break;
                }

                // hex code
                if (ctrlStr.IsEmpty)
                {
                    // Hex digits must come in pairs: a lone trailing digit fails here, and a digit
                    // followed by a non-hex char fails below.
                    return false;
                }

                var lowChar = ctrlStr[0];
                ctrlStr = ctrlStr[1..];

                if (!IsHexDigit(lowChar))
                {
                    return false;
                }

                // For example, '4' and '1' give 4*16+1 = 65; the digits are kept as typed in the
                // formatted text.
                var byteCodeEntry = ParseHexCode(lastChar, lowChar);
                byteCodeBuf_.Add(byteCodeEntry);
                formattedCtrlStrBuf_.Add(lastChar);
                formattedCtrlStrBuf_.Add(lowChar);
                if (irSeparator)
                {
                    formattedCtrlStrBuf_.Add(' ');
                }

                if (infraRedMode)
                {
                    irSeparator = !irSeparator;
                }

                // Add bytes to ASCII convert buffer
                if (formatIrSeparator && byteCodeEntry is >= 32 and < 127 or 10 or 13)
                {
                    // Printable ASCII (32..126), LF or CR keeps the run eligible for the quoted
                    // rewrite; any other byte disables it for the rest of this run.
                    continue;
                }

                formatIrSeparator = false;
            }

            // An odd byte count in infrared mode leaves the last byte without a space; adding one
            // keeps every segment ending in a space.
            if (infraRedMode && irSeparator)
            {
                formattedCtrlStrBuf_.Add(' ');
            }

            // ASCII convert
            if (formatIrSeparator && formattedCtrlStrBuf_.Count - cursor >= bytesToAllocate)
            {
                // Rewrites the run in place. Each source byte occupies three chars and
                // AppendEscapedChar writes at most two, so the write index d never overtakes the
                // read index s. For example, "41 42 43 " (nine chars) becomes the quoted text ABC
                // plus a space (six chars), and RemoveRange drops the three leftovers.
                var span = CollectionsMarshal.AsSpan(formattedCtrlStrBuf_);
                span = span[cursor..];

                var s = 0;
                var d = 0;

                // The first pair is read before the loop so the opening quote can take its slot;
                // each s++ after a pair skips the separating space.
                var firstByte  = span[s++];
                var secondByte = span[s++];

                span[d++] = '"';
                AppendEscapedChar(span, ref d, HexCodeToChar(firstByte, secondByte));
                s++;

                while (s < span.Length)
                {
                    firstByte  = span[s++];
                    secondByte = span[s++];
                    AppendEscapedChar(span, ref d, HexCodeToChar(firstByte, secondByte));
                    s++;
                }

                span[d++] = '"';
                span[d++] = ' ';

                formattedCtrlStrBuf_.RemoveRange(cursor + d, s - d);
            }

            // Stops when the input ran out during a hex run; if the last char consumed was a quote
            // or brace, parsing goes on and fails inside that branch.
            if (ctrlStr.IsEmpty && (lastChar == '\0' || char.IsWhiteSpace(lastChar) || IsHexDigit(lastChar)))
            {
                break;
            }

            // Each char of a quoted literal becomes one byte, a doubled quote stands for one quote
            // byte, and only the \r, \n and \\ escapes are accepted; the formatted text keeps the
            // literal as written. For example, "AB""C" gives bytes 41 42 22 43.
            if (lastChar == '"')
            {
                formattedCtrlStrBuf_.Add('"');

                while (true)
                {
                    if (ctrlStr.IsEmpty)
                    {
                        return false;
                    }

                    lastChar = ctrlStr[0];
                    ctrlStr  = ctrlStr[1..];

                    if (lastChar == '"')
                    {
                        // A quote not followed by a second quote closes the literal; an
                        // unterminated literal fails at the empty check above.
                        if (ctrlStr.IsEmpty || ctrlStr[0] != '"')
                        {
                            break;
                        }

                        ctrlStr = ctrlStr[1..];

                        byteCodeBuf_.Add((byte)'"');
                        formattedCtrlStrBuf_.Add('"');
                        formattedCtrlStrBuf_.Add('"');
                        continue;
                    }

                    if (lastChar == '\\')
                    {
                        if (ctrlStr.IsEmpty)
                        {
                            return false;
                        }

                        lastChar = ctrlStr[0];
                        ctrlStr  = ctrlStr[1..];

                        switch (lastChar)
                        {
                            case 'r':
                                byteCodeBuf_.Add((byte)'\r');
                                break;
                            case 'n':
                                byteCodeBuf_.Add((byte)'\n');
                                break;
                            case '\\':
                                byteCodeBuf_.Add((byte)'\\');
                                break;
                            default:
                                return false;
                        }

                        formattedCtrlStrBuf_.Add('\\');
                        formattedCtrlStrBuf_.Add(lastChar);
                        continue;
                    }

                    // Control chars and anything above '~' must be written as hex or as an escape.
                    if (lastChar is < ' ' or > (char)126)
                    {
                        return false;
                    }

                    byteCodeBuf_.Add((byte)lastChar);
                    formattedCtrlStrBuf_.Add(lastChar);
                }

                formattedCtrlStrBuf_.Add('"');
                formattedCtrlStrBuf_.Add(' ');
                continue;
            }

            if (lastChar != '{')
            {
                return false;
            }

            // range
            {
                // Range with format and SUM
                var index = ctrlStr.IndexOf('}');

                // Also fails on an empty placeholder {} (index 0) or on a missing closing brace
                // (-1).
                if (index <= 0)
                {
                    return false;
                }

                // The placeholder body, such as 0to100step5:d or SUM+1; the input continues after
                // the brace.
                var rangeAndFormatAndChecksum = ctrlStr[..index];
                ctrlStr = ctrlStr[(index + 1)..];

                // A body starting with a letter is a checksum; anything else, including a leading
                // digit or sign, is parsed as a range.
                if (!char.IsLetter(rangeAndFormatAndChecksum[0]))
                {
                    // range + format
                    index = rangeAndFormatAndChecksum.IndexOf("to", StringComparison.Ordinal);

                    if (index == -1)
                    {
                        return false;
                    }

                    // Numbers parse with the invariant culture, so 0.5 reads the same on any
                    // machine; for example, 0to255:X2 gives begin 0, end 255, step 1 and format
                    // X2.
                    if (!double.TryParse(rangeAndFormatAndChecksum[..index], NumberStyles.Float, CultureInfo.InvariantCulture, out var rangeBegan))
                    {
                        return false;
                    }

                    rangeAndFormatAndChecksum = rangeAndFormatAndChecksum[(index + "to".Length)..];

                    var withStepIdx = rangeAndFormatAndChecksum.IndexOf("step", StringComparison.Ordinal);
                    // Without "step", the end value runs up to the colon and step defaults to 1.
                    index = withStepIdx == -1 ? rangeAndFormatAndChecksum.IndexOf(':') : withStepIdx;

                    if (index == -1)
                    {
                        return false;
                    }

                    if (!double.TryParse(rangeAndFormatAndChecksum[..index], NumberStyles.Float, CultureInfo.InvariantCulture, out var rangeEnded))
                    {
                        return false;
                    }

                    double step;
                    if (withStepIdx == -1)
                    {
                        rangeAndFormatAndChecksum = rangeAndFormatAndChecksum[(index + 1)..];
                        step = 1.0;
                    }
                    else
                    {
                        rangeAndFormatAndChecksum = rangeAndFormatAndChecksum[(withStepIdx + "step".Length)..];
                        index = rangeAndFormatAndChecksum.IndexOf(':');

                        if (index == -1)
                        {
                            return false;
                        }

                        if (!double.TryParse(rangeAndFormatAndChecksum[..index], NumberStyles.Float, CultureInfo.InvariantCulture, out step))
                        {
                            return false;
                        }

                        rangeAndFormatAndChecksum = rangeAndFormatAndChecksum[(index + 1)..];
                    }

                    // Only d, X2 and u1 are accepted, compared case-sensitively.
                    var format = rangeAndFormatAndChecksum.Trim();
                    if (!format.Equals("d", StringComparison.Ordinal)
                        && !format.Equals("X2", StringComparison.Ordinal)
                        && !format.Equals("u1", StringComparison.Ordinal))
                    {
                        return false;
                    }

                    // Position is the number of bytes before the placeholder, which is the index
                    // where the range value belongs in ByteCode; the placeholder itself adds no
                    // bytes.
                    rangeDefsBuf_.Add(new()
                        {
                            Position   = byteCodeBuf_.Count,
                            Format     = new(format),
                            Definition = new(rangeBegan, rangeEnded, step),
                        }
                    );

                    // The placeholder is rendered again in a compact form, with spaces dropped and
                    // step omitted when it is 1: { 0 to 10 step 1 : d } becomes {0to10:d}.
                    var sb = stringBuilderPool_.Get();
                    sb.Clear();
                    sb.Append('{').Append(rangeBegan).Append("to").Append(rangeEnded);
                    if (step != 1.0)
                    {
                        sb.Append("step").Append(step);
                    }

                    sb.Append(':').Append(format).Append('}');

                    for (var i = 0; i < sb.Length; ++i)
                    {
                        lastChar = sb[i];
                        formattedCtrlStrBuf_.Add(lastChar);
                    }

                    stringBuilderPool_.Return(sb);

                    formattedCtrlStrBuf_.Add(' ');
                    continue;
                }

                {
                    // checksum SUM
                    var separatorPos   = rangeAndFormatAndChecksum.IndexOf('+');
                    // A '+' takes precedence, and '-' is looked for only when there is no '+'. The
                    // part before the sign names the algorithm.
                    var hasPositive    = separatorPos != -1;
                    var hasNegative    = !hasPositive && (separatorPos = rangeAndFormatAndChecksum.IndexOf('-')) != -1;
                    var checksumString = hasPositive || hasNegative ? rangeAndFormatAndChecksum[..separatorPos] : rangeAndFormatAndChecksum;

                    ChecksumAlgo algoType;
                    if (checksumString.Equals("SUM", StringComparison.Ordinal))
                    {
                        algoType = ChecksumAlgo.SUM;
                    }
                    else if (checksumString.Equals("XOR", StringComparison.Ordinal))
                    {
                        algoType = ChecksumAlgo.XOR;
                    }
                    else if (checksumString.Equals("OR", StringComparison.Ordinal))
                    {
                        algoType = ChecksumAlgo.OR;
                    }
                    else
                    {
                        return false;
                    }

                    // The offset after the sign must be a positive integer, negated for '-'. SUM-3
                    // gives offset -3, while SUM+0 or SUM- fail.
                    var offset = 0;
                    if (hasPositive || hasNegative)
                    {
                        if (!int.TryParse(rangeAndFormatAndChecksum[(separatorPos + 1)..], out offset) || offset <= 0)
                        {
                            return false;
                        }

                        if (hasNegative)
                        {
                            offset = -offset;
                        }
                    }

                    // At most one checksum placeholder is allowed per control string.
                    if (csumDef is not null)
                    {
                        return false;
                    }

                    // As with a range, Position is the number of bytes preceding the placeholder.
                    csumDef = new()
                    {
                        Position  = byteCodeBuf_.Count,
                        Algorithm = algoType,
                        Offset    = offset
                    };

                    var sb = stringBuilderPool_.Get();
                    sb.Clear();
                    sb.Append('{');
                    switch (algoType)
                    {
                        case ChecksumAlgo.SUM:
                            sb.Append("SUM");
                            break;
                        case ChecksumAlgo.XOR:
                            sb.Append("XOR");
                            break;
                        case ChecksumAlgo.OR:
                            sb.Append("OR");
                            break;
                    }

                    // The formatted form is {SUM}, {XOR+n} or {OR-n}, with n the absolute offset.
                    if (hasPositive)
                    {
                        sb.Append('+').Append(offset);
                    }
                    else if (hasNegative)
                    {
                        sb.Append('-').Append(-offset);
                    }

                    sb.Append('}');

                    for (var i = 0; i < sb.Length; ++i)
                    {
                        lastChar = sb[i];
                        formattedCtrlStrBuf_.Add(lastChar);
                    }

                    stringBuilderPool_.Return(sb);

                    formattedCtrlStrBuf_.Add(' ');
                }
            }
        }

        // A control string must yield at least one byte; ranges and checksums alone are rejected.
        if (byteCodeBuf_.Count == 0)
        {
            return false;
        }

        // Copying out leaves the static buffers free for the next call.
        byteCode = byteCodeBuf_.ToArray();

        var formattedCode = CollectionsMarshal.AsSpan(formattedCtrlStrBuf_);
        // Drops the trailing space that every segment leaves.
        formattedCtrlStr = new(formattedCode[..^1]);

        // On success this is empty rather than null, and the ProcessControlStr overloads test it
        // by length.
        rangeDefs = rangeDefsBuf_.Count != 0 ? rangeDefsBuf_.ToArray() : Array.Empty<RangeDefinition>();
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsHexDigit(char c)
    {
        return c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f';
    }

    /// <summary>
    /// Same arithmetic as ParseHexCode but typed as char for AppendEscapedChar; for example, '0'
    /// and 'A' give 10, which is LF.
    /// </summary>
    private static char HexCodeToChar(char highChar, char lowchar)
    {
        return (char)(ParseHexChar(highChar) * 16 + ParseHexChar(lowchar));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ParseHexCode(char highChar, char lowchar)
    {
        return (byte)(ParseHexChar(highChar) * 16 + ParseHexChar(lowchar));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ParseHexChar(char c)
    {
        // Assumes c already passed IsHexDigit. Upper- and lower-case letters map the same, so 'b'
        // and 'B' both give 11.
        return (byte)(c is >= '0' and <= '9' ? c - '0' : c is >= 'a' and <= 'f' ? c - 'a' + 10 : c - 'A' + 10);
    }

    /// <summary>
    /// Supplies the builders that render placeholders; each builder is returned after use.
    /// </summary>
    private static readonly ObjectPool<StringBuilder> stringBuilderPool_ = new DefaultObjectPoolProvider().CreateStringBuilderPool();

    /// <summary>
    /// Working buffers shared by all ProcessControlStrEx calls and cleared at the start of each
    /// call.
    /// </summary>
    private static readonly List<byte>            byteCodeBuf_       = new();
    private static readonly List<char>            formattedCtrlStrBuf_ = new();
    private static readonly List<RangeDefinition> rangeDefsBuf_     = new();

    /// <summary>
    /// Writes c in the escaped form that the quoted-literal parser reads back: printable chars as
    /// is, with quote and backslash doubled, and any other char as a backslash followed by n for LF
    /// or r otherwise. The caller passes only printable ASCII, LF or CR, and dest must have room
    /// for two chars.
    /// </summary>
    internal static void AppendEscapedChar(Span<char> dest, ref int cursor, char c)
    {
        if (c is >= (char)32 and < (char)127)
        {
            dest[cursor++] = c;
            if (c is '"' or '\\')
            {
                dest[cursor++] = c;
            }
        }
        else
        {
            dest[cursor++] = '\\';
            dest[cursor++] = c == '\n' ? 'n' : (char)'r';
        }
    }

    private readonly string? identifier_;
    private readonly string? state_;
    private readonly RangeDefinition[]? ranges_;
    private readonly ChecksumDefinition? checksum_;
    private const bool createAscii_ = true;
}
