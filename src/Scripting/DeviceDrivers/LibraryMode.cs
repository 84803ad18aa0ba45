/*
 * Library modes: standard or development.
 */
namespace Scripting.DeviceDrivers;

internal enum LibraryMode
{
    Standard,
    Development
}
