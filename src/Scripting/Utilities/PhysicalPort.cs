/*
 * Physical port kinds, each a distinct bit, with Undefined as zero.
 */
namespace Scripting.Utilities;

internal enum PhysicalPort
{
    Undefined   = 0,
    Serial      = 1 << 0,
    InfraRed    = 1 << 1,
    Ethernet    = 1 << 2
}
