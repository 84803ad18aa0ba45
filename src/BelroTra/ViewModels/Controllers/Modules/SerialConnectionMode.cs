/*
 * Transport modes a serial-connection module can be set to use.
 */
namespace BelroTra.ViewModels.Controllers.Modules;

internal enum SerialConnectionMode
{
    Serial,
    InfraRed,
    Mixed,
    NebulaMesh
}
