/*
 * Client definition that exposes which physical port it uses.
 */
using Scripting.Utilities;

namespace Scripting.DeviceClients;

internal interface IClientDefinition
{
    PhysicalPort Port { get; }
}
