/*
 * Checksum algorithm choices, with NONE as the zero default.
 */
namespace Scripting.DeviceClients;

internal enum ChecksumAlgo
{
    NONE,
    SUM,
    XOR,
    OR
}
