/*
 * Checks the escaping used by the serial and Ethernet connection modules, where a backslash
 * escapes the '+' and ',' separators and itself. Each test encodes sample names, compares the
 * escaped text and decodes it back to the input, reaching the private encoders by reflection.
 */
using System.Reflection;
using System.Text;
using BelroTra.ViewModels.Controllers.Modules;
using Xunit;

namespace BelroTra.Tests;

public class CodecTests
{
    /// <summary>
    /// A name that matches no method makes GetMethod return null, so the test then fails with a
    /// NullReferenceException rather than an assertion message.
    /// </summary>
    static T Call<T>(Type type, string method, params object?[] args) =>
        (T)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    static string Decode(string encoded)
    {
        var builder = new StringBuilder();
        // DecodeString appends to the builder it is given instead of returning a string, so each
        // call needs a fresh builder.
        SerialConnection.DecodeString(encoded, builder);
        return builder.ToString();
    }

    [Fact]
    public void SerialStringsEscapeTheSeparatorsAndDecodeBack()
    {
        var builder = new StringBuilder();
        SerialConnection.EncodeString(@"A+B,C\", builder);
        Assert.Equal(@"A\+B\,C\\", builder.ToString());
        Assert.Equal(@"A+B,C\", Decode(builder.ToString()));
        // IndexOfControlChar skips an escaped separator: in a\+b+c the '+' after the backslash is
        // passed over and the bare one at index 4 is found, while a string holding only an escaped
        // '+' gives -1.
        Assert.Equal(4, SerialConnection.IndexOfControlChar('+', @"a\+b+c"));
        Assert.Equal(-1, SerialConnection.IndexOfControlChar('+', @"a\+"));
    }

    [Theory]
    [InlineData("Amp", null, "Amp")]
    [InlineData(null, "IR2", "+IR2")]
    [InlineData("Amp", "IR2", "Amp+IR2")]
    [InlineData("A+B", null, @"A\+B")]
    [InlineData(null, @"C\D", @"+C\\D")]
    [InlineData("A,B", "C+D", @"A\,B+C\+D")]
    public void ADevicePairRoundTrips(string? name0, string? name1, string encoded)
    {
        var type = typeof(SerialConnection);
        // A null first name leaves an empty part before '+', and a null second name drops the '+'
        // altogether, so each name keeps its position in the encoded text.
        Assert.Equal(encoded, Call<string>(type, "EncodeDeviceNamePair", name0, name1));
        // Decoding turns the empty parts back into null, as the rows with null show.
        Assert.Equal((name0, name1), Call<(string, string)>(type, "DecodeDeviceNamePair", encoded));
    }

    [Fact]
    public void EthernetDeviceListsRoundTripAndSkipEmptyEntries()
    {
        var type = typeof(EthernetConnectionContainer);
        // An empty list encodes to null, not to an empty string.
        Assert.Null(Call<string?>(type, "EncodeDeviceNames", (object)Array.Empty<string>()));
        Assert.Equal("Amp", Call<string>(type, "EncodeDeviceNames", (object)new[] { "Amp" }));
        string[] names = ["Amp", "Deck,2", @"Pan\Tilt", "Screen"];
        var encoded = Call<string>(type, "EncodeDeviceNames", (object)names);
        Assert.Equal(@"Amp,Deck\,2,Pan\\Tilt,Screen", encoded);
        Assert.Equal(names, Call<IEnumerable<string>>(type, "DecodeDeviceNames", encoded));
        // Empty entries before, between or after commas are dropped on decoding, while an escaped
        // comma stays in its name: ,a\,,,b gives "a," and "b".
        Assert.Equal(["a", "b"], Call<IEnumerable<string>>(type, "DecodeDeviceNames", "a,,b,"));
        Assert.Equal(["a,", "b"], Call<IEnumerable<string>>(type, "DecodeDeviceNames", @",a\,,,b"));
    }
}
