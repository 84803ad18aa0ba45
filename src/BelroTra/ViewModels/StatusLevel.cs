/*
 * Severity levels, ordered from None up to Error.
 */
namespace BelroTra.ViewModels;

internal enum StatusLevel
{
    None,
    Message,
    Warning,
    Error
}
