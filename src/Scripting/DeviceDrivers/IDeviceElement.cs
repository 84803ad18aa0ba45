/*
 * Named driver element with its section, definition and source text.
 */
namespace Scripting.DeviceDrivers;

internal interface IDeviceElement
{
    bool IsDefaultSection { get; }
    string Section { get; }
    string Name { get; }
    string Definition { get; }
    string SourceCode { get; }
}
