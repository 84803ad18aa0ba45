using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Scripting.Utilities;

/// <summary>
/// CRC-32C (Castagnoli). A result passed back as crc continues the computation, so
/// Compute(b, Compute(a)) equals Compute(a + b).
/// </summary>
internal static class CRC32C
{
  public static uint Compute(string text, uint crc = 0)
  {
    return Compute(Encoding.UTF8.GetBytes(text), crc);
  }

  public static uint Compute(ReadOnlySpan<byte> bytes, uint crc = 0)
  {
    uint state = ~crc;
    foreach (byte b in bytes)
    {
      state = BitOperations.Crc32C(state, b);
    }
    return ~state;
  }

  /// <summary>
  /// The checksum as the 4 little-endian bytes that follow a checksummed block.
  /// </summary>
  public static byte[] AsSuffix(this uint crc)
  {
    var bytes = new byte[sizeof(uint)];
    BinaryPrimitives.WriteUInt32LittleEndian(bytes, crc);
    return bytes;
  }
}
