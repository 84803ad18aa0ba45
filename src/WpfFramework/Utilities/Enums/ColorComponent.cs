/*
 * RGB colour channels, excluding alpha.
 */
namespace WpfFramework.Utilities.Enums;

internal enum ColorComponent
{
    Red,
    Green,
    Blue
}
