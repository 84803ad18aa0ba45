/*
 * Bit flags for installer options, which combine with bitwise OR. None is zero.
 */
using System;

namespace BelroTra.Installer;

[Flags]
internal enum InstallerFlags
{
    None = 0,
    UseSystemFolder = 1 << 0,
    UseToolFolder = 1 << 1,
    UseFirmwareFolder = 1 << 2,
    LocalHashFromBeacon = 1 << 3,
    RestartRequired = 1 << 4
}
