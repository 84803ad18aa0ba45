/*
 * Serial parity settings, with None as the zero default.
 */
namespace Scripting.Utilities;

internal enum SerialParity
{
    None,
    Odd,
    Even,
    Mark,
    Space
}
