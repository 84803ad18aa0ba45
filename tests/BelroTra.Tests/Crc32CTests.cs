/*
 * Checks CRC32C on a fixed text: a second call seeded with the result for "12345" gives the value
 * for the whole string, and AsSuffix gives the value's bytes lowest first.
 */
using Scripting.Compiler;
using Scripting.Utilities;
using Xunit;

namespace BelroTra.Tests;

public class Crc32CTests
{
    [Fact]
    public void ComputesTheStandardCheckValueAndChains()
    {
        Assert.Equal(0xE3069283u, CRC32C.Compute("123456789"));
        Assert.Equal(CRC32C.Compute("123456789"), CRC32C.Compute("6789", CRC32C.Compute("12345")));
        Assert.Equal(new byte[] { 0x83, 0x92, 0x06, 0xE3 }, CRC32C.Compute("123456789").AsSuffix());
    }
}
