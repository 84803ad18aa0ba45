/*
 * Logic level of an I/O port: Low or High.
 */
namespace BelroTra.ViewModels.Controllers.Modules;

internal enum IOPortLevel
{
    Low,
    High
}
