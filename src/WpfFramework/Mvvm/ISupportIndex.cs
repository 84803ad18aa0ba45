/*
 * Item with a settable index, a one-based form of it and a last-item flag.
 */
using System;

namespace WpfFramework.Mvvm;

internal interface ISupportIndex
{
    public int Index { get; set; }
    public int OneBasedIndex { get; }
    public bool IsLastIndex { get; set; }
}
