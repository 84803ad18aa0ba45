/*
 * IP address assignment modes. Link-local has display text.
 */
using System.ComponentModel;

namespace WpfFramework.Utilities.Enums;

internal enum IPAssignmentMode
{
    Static,
    DHCP,
    [Description("Link-local")] LinkLocal
}
