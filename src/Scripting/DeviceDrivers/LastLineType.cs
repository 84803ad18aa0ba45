/*
 * Public enum that classifies a driver line as an action, property access, response or other.
 */
namespace Scripting.DeviceDrivers;

public enum LastLineType
{
    Other,
    Action,
    SetProperty,
    GetProperty,
    GetStatePropertyResponse
}
