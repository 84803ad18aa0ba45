/*
 * Serial stop-bit counts, including one and a half, plus None as zero.
 */
namespace Scripting.Utilities;

internal enum SerialStopBits
{
    None,
    One,
    Two,
    OnePointFive
}
