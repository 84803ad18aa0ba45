/*
 * Outcome codes for lookups, with NoError as the zero default.
 */
namespace Scripting.Compiler;

internal enum LuaLookupResult
{
    NoError,
    UnknownDevice,
    UnknownButtonStyle,
    UnknownObject,
    IncorrectObjectType,
    InvalidValue
}
