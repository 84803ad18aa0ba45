/*
 * Direction of an I/O port: input or output.
 */
namespace BelroTra.ViewModels.Controllers.Modules;

internal enum IOPortMode
{
    Input,
    Output
}
