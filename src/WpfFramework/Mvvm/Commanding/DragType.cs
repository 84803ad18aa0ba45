/*
 * Flag set of drag operations. None is zero, and values combine bitwise.
 */
using System;

namespace WpfFramework.Mvvm.Commanding;

[Flags]
internal enum DragType
{
    None    = 0,
    Copy    = 1 << 0,
    Move    = 1 << 1,
    AddRef  = 1 << 2,
    Bind    = 1 << 3
}
