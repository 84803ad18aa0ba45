/*
 * Kinds of device client code: actions, property set and get, and responses.
 */
namespace Scripting.DeviceClients;

internal enum ClientCodeType
{
    Action,
    SetStateProperty,
    SetRangeProperty,
    GetProperty,
    Response,
    GetStatePropertyResponse,
    GetRangePropertyResponse
}
