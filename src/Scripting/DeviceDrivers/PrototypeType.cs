/*
 * Prototype kinds: undefined, range or state.
 */
namespace Scripting.DeviceDrivers;

internal enum PrototypeType
{
    Undefined,
    Range,
    State
}
