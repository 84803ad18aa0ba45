/*
 * Working folder option flags, with StaticInstance the only non-zero bit.
 */
using System;

namespace WpfFramework.Utilities.Enums;

[Flags]
internal enum WorkingFolderOptions
{
    None = 0,
    StaticInstance = 1 << 0
}
