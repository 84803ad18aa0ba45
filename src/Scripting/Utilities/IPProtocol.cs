/*
 * IP transport protocol choice: TCP or UDP.
 */
namespace Scripting.Utilities;

internal enum IPProtocol
{
    TCP,
    UDP
}
