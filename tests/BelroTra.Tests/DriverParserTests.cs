/*
 * Tests the driver text parser and the client codes and client definitions it builds. Driver holds
 * a driver for two models with sections, state and range properties and a block limited to one
 * model; Header is a minimal header that the later tests append element lines to. Parse always
 * builds for the AV-200 key with variant Pro, so lines limited to another model are left out.
 */
using System.Text;
using Scripting.DeviceClients;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using Xunit;

namespace BelroTra.Tests;

public class DriverParserTests
{
    /// <summary>
    /// In the assertions below, lines after ** name sections, ! lines become actions, # and ? lines
    /// become properties, and ## after a name or after &lt; names a state.
    /// </summary>
    const string Driver = """
        // Acme amplifier
        .Models := AV-100, AV-200
        .Manufacturer := Acme
        .Variant := Pro
        .Category := Amplifier
        .Connection := Serial
        .ConnectionProtocol := 19200,n,8,1

        ** Power
        !PowerOn := "PWR1\r"
        < "OK\r"
        ** Audio
        #Input ## Tuner := "INP1\r"
        #Input ## Disc := "INP2\r"
        ?Input := "INP?\r"
        <## Tuner := "INP=1\r"
        <## Disc := "INP=2\r"
        #Volume := "VOL" {0 to 100: d} 0D
        == AV-100
        !Eject := "EJ\r"
        ==
        """;

    /// <summary>
    /// Ends with a blank line after the header fields, as Driver does before its first section.
    /// </summary>
    const string Header = """
        .Models := AV-200
        .Manufacturer := Acme
        .Category := Amplifier
        .Connection := Serial

        """;

    static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The key selects model AV-200 with variant Pro; the file name and the empty collection are
    /// passed unchanged.
    /// </summary>
    static DeviceDriver Parse(string text) => DriverParser.CreateDeviceDriver(
        new DeviceKey("AV-200", "Acme", "Pro", PhysicalPort.Serial), "test.NDRV", [], Text(text));

    [Fact]
    public void ScansTheHeaderAndBuildsTheDriverForOneModel()
    {
        // ScanDriver reads the header fields only: both models from the comma list, plus the
        // manufacturer, variant, port and category.
        Assert.True(DriverParser.ScanDriver(Text(Driver), out var models, out var manufacturer,
            out var variant, out var port, out var category));
        Assert.Equal(["AV-100", "AV-200"], models);
        Assert.Equal(("Acme", "Pro", PhysicalPort.Serial, "Amplifier"), (manufacturer, variant, port, category));

        var driver = Parse(Driver);
        Assert.Equal("Amplifier", driver.Description.Category);
        // The ConnectionProtocol value 19200,n,8,1 sets the serial baud rate.
        Assert.Equal(19200, Assert.IsType<SerialClientDefinition>(driver.ClientDefinition).BaudRate);
        // Eject belongs to AV-100 only.
        Assert.Equal(["PowerOn", "Input", "Volume"], driver.Elements.Select(e => e.Name));

        var power = Assert.IsType<DeviceAction>(driver.Elements[0]);
        Assert.Equal("Power", power.Section);
        Assert.False(power.IsDefaultSection);
        // Escapes in quoted codes turn into bytes, so \r becomes the carriage return byte.
        Assert.Equal("PWR1\r"u8.ToArray(), power.ReqCode.ByteCode);
        Assert.Equal("OK\r"u8.ToArray(), power.RespCode.ByteCode);

        // The getter's states repeat the setters' ones; each is listed once.
        var input = Assert.IsType<DeviceProperty>(driver.Elements[1]);
        Assert.Equal("Audio", input.Section);
        Assert.Equal(["Tuner", "Disc"], Assert.IsType<StatePrototype>(input.Prototype).States);

        var volume = Assert.IsType<DeviceProperty>(driver.Elements[2]);
        // The range {0 to 100: d} gives the prototype range 0 to 100.
        Assert.Equal(new RangeStep(0, 100), Assert.IsType<RangePrototype>(volume.Prototype).GetRange());
        // The trailing hex 0D becomes the \r byte, and the range itself adds no bytes to the
        // stored code.
        Assert.Equal("VOL\r"u8.ToArray(), volume.ClientCodes[0].ByteCode);
        // The range is marked at position 3, just after the three bytes of VOL.
        Assert.Equal(3, volume.ClientCodes[0].FirstRange.Position);
    }

    [Fact]
    public void ABadGetterResponseGivesAnEmptyDriver()
    {
        var driver = Parse(Header + """
            ?Power := "PWR?\r"
            <## On := not hex
            """);

        // A single state response that is neither quoted text nor hex leaves the whole driver
        // empty.
        Assert.Empty(driver.Elements);
        // The category falls back to None instead of the header's Amplifier.
        Assert.Equal("None", driver.Description.Category);
    }

    [Fact]
    public void AReadOnlyStatePropertyTakesItsStatesFromResponsesWrittenWithASpaceAfterTheBracket()
    {
        var driver = Parse(Header + """
            ?Power := "PWR?\r"
            < ## On := "PWR=1\r"
            < ## Off := "PWR=0\r"
            """);

        // With no setter, the states come from the getter's < ## responses, and a space after < is
        // accepted.
        var power = Assert.IsType<DeviceProperty>(Assert.Single(driver.Elements));
        Assert.Equal(["On", "Off"], Assert.IsType<StatePrototype>(power.Prototype).States);
    }

    [Fact]
    public void ARangeSetterTakesAResponse()
    {
        var driver = Parse(Header + """
            #Volume := "VOL" {0 to 100: d} 0D
            < "OK\r"
            """);

        var volume = Assert.IsType<DeviceProperty>(Assert.Single(driver.Elements));
        // The < line after the range setter is kept as a second client code, of type Response.
        Assert.Equal([ClientCodeType.SetRangeProperty, ClientCodeType.Response], volume.ClientCodes.Select(c => c.Type));
    }

    [Fact]
    public void ADriverWithoutConnectionProtocolUsesThePortDefault()
    {
        var driver = Parse(Header + """
            !PowerOn := "PWR1\r"
            !PowerOff := "PWR0\r"
            """);

        Assert.Equal(["PowerOn", "PowerOff"], driver.Elements.Select(e => e.Name));
        // Without a ConnectionProtocol line the definition is the shared
        // SerialClientDefinition.Default instance itself, not an equal copy.
        Assert.Same(SerialClientDefinition.Default, driver.ClientDefinition);
    }

    [Fact]
    public void AControlStringRejectsAStrayLastCharAndShowsEveryInfraRedByte()
    {
        // Hex pairs followed by a lone x fail to parse, so CreateAction returns null.
        Assert.Null(ClientCode.CreateAction("Power", "50 57 52 x", infraRedMode: false));
        // In infrared mode every byte of 01 02 03 stays in the formatted line, which prints them
        // as 0102 03.
        Assert.Equal("!Power := 0102 03", ClientCode.CreateAction("Power", "01 02 03", infraRedMode: true)!.FormattedLine);
    }

    [Fact]
    public void ClientDefinitionsCompareBySettingsAndACopyPrintsItsOwn()
    {
        var ir = new InfraRedClientDefinition { CarrierFrequency = 40000 };
        var serial = new SerialClientDefinition { BaudRate = 19200 };
        var eth = new EthernetClientDefinition { PortNumber = 80 };
        // ToString prints only the settings: the carrier frequency, the serial line settings, or
        // the protocol and port.
        Assert.Equal(["40000", "19200,n,8,1", "TCP:80"], [ir.ToString(), serial.ToString(), eth.ToString()]);

        // Equality and hash codes go by the settings, so new instances with the same values
        // compare equal.
        Assert.Equal(new InfraRedClientDefinition { CarrierFrequency = 40000 }, ir);
        Assert.Equal(new SerialClientDefinition { BaudRate = 19200 }, serial);
        Assert.Equal(new EthernetClientDefinition { PortNumber = 80 }, eth);
        Assert.Equal(new SerialClientDefinition { BaudRate = 19200 }.GetHashCode(), serial.GetHashCode());
        // A copy made with "with" prints its changed setting, not the setting of the instance it
        // was copied from.
        Assert.Equal("36000", (ir with { CarrierFrequency = 36000 }).ToString());
        Assert.Equal("9600,n,8,1", (serial with { BaudRate = 9600 }).ToString());
        Assert.Equal("UDP:80", (eth with { Protocol = IPProtocol.UDP }).ToString());
    }
}
