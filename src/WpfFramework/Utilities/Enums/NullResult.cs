/*
 * Whether a null outcome uses the default behaviour or avoids throwing.
 */
namespace WpfFramework.Utilities.Enums;

internal enum NullResult
{
    Default,
    DontThrow
}
