/*
 * Describes an Ethernet client as an IP protocol plus a port number, parsed from and printed as
 * text of the form PROTOCOL:PORT, such as TCP:23. TryParse does the parsing, and TryCreate and
 * Verify reuse it. ToString builds the text once and caches it, and equality and hashing leave
 * that cache out.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Scripting.Utilities;

namespace Scripting.DeviceClients;

internal record EthernetClientDefinition : IClientDefinition
{
    public PhysicalPort Port => PhysicalPort.Ethernet;

    public IPProtocol Protocol { get; init; }
    public int        PortNumber     { get; init; }
    public static EthernetClientDefinition Default { get; } = new();

    /// <summary>
    /// A new definition means TCP on port 23.
    /// </summary>
    public EthernetClientDefinition()
    {
        Protocol   = IPProtocol.TCP;
        PortNumber = 23;
    }

    protected EthernetClientDefinition(EthernetClientDefinition original)
    {
        Protocol   = original.Protocol;
        PortNumber = original.PortNumber;
    }

    /// <summary>
    /// Checks only the port range. Protocol is not checked here, and ToString throws
    /// NotSupportedException for any value other than TCP or UDP.
    /// </summary>
    public bool IsValid => VerifySelf();

    public string GetProtocolString()
    {
        return ToString();
    }

    /// <summary>
    /// The cached text is built once; "with" copies of the record start without a cached text,
    /// so a copy with a changed Protocol or PortNumber builds its own text.
    /// </summary>
    public override string ToString()
    {
        if (toStringCache_ is not null)
        {
            return toStringCache_;
        }

        var sb = new StringBuilder(32);
        // For example, UDP with port 5000 gives UDP:5000.
        var protocol = Protocol switch
        {
            IPProtocol.TCP => "TCP",
            IPProtocol.UDP => "UDP",
            _              => throw new NotSupportedException(),
        };

        sb.Append(protocol).Append(':').Append(PortNumber);
        toStringCache_ = sb.ToString();
        return toStringCache_;
    }

    public static bool TryCreate(ReadOnlySpan<char> modeString, [NotNullWhen(returnValue: true)] out EthernetClientDefinition? definition)
    {
        if (!TryParse(modeString, out var protocol, out var port))
        {
            definition = null;
            return false;
        }

        definition = new()
        {
            Protocol   = protocol,
            PortNumber = port,
        };

        return true;
    }

    public static bool Verify(ReadOnlySpan<char> modeString)
    {
        return TryParse(modeString, out _, out _);
    }

    public static bool VerifyProtocol(ReadOnlySpan<char> protocolString, out IPProtocol protocol)
    {
        // Comparison ignores case, so tcp and Udp are accepted; on failure protocol is left as
        // TCP.
        if (protocolString.Equals("TCP", StringComparison.OrdinalIgnoreCase))
        {
            protocol = IPProtocol.TCP;
            return true;
        }

        if (protocolString.Equals("UDP", StringComparison.OrdinalIgnoreCase))
        {
            protocol = IPProtocol.UDP;
            return true;
        }

        protocol = IPProtocol.TCP;
        return false;
    }

    public static bool VerifyPortNumber(int portNumber)
    {
        return portNumber is >= MinimumPort and <= MaximumPort;
    }

    /// <summary>
    /// Splits at the first colon and trims the protocol part, while int.TryParse accepts
    /// surrounding whitespace in the port part, so "udp : 5000" parses. It returns false without a
    /// colon, with an unknown protocol, or with a port outside 1..65535, and portNumber may still
    /// hold an out-of-range parsed value.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<char> modeString, out IPProtocol protocol, out int portNumber)
    {
        protocol   = IPProtocol.TCP;
        portNumber = 0;

        var separatorIndex = modeString.IndexOf(':');
        if (separatorIndex == -1)
        {
            return false;
        }

        var protocolSpan = modeString[..separatorIndex].Trim();
        var portSpan     = modeString[(separatorIndex + 1)..];

        return VerifyProtocol(protocolSpan, out protocol) && int.TryParse(portSpan, out portNumber) && VerifyPortNumber(portNumber);
    }

    public static readonly string[] ClientTable = new[] { "TCP", "UDP" };

    public const int MinimumPort = 1;
    public const int MaximumPort = 65535;

    private string? toStringCache_;

    /// <summary>
    /// Compares only the record type, Protocol and PortNumber, so a cached ToString text never
    /// makes equal definitions differ; GetHashCode uses the same members.
    /// </summary>
    public virtual bool Equals(EthernetClientDefinition? other)
    {
        return other is not null && EqualityContract == other.EqualityContract && Protocol == other.Protocol && PortNumber == other.PortNumber;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(EqualityContract, Protocol, PortNumber);
    }

    private bool VerifySelf() => VerifyPortNumber(PortNumber);
}
