/*
 * Exposes a settable selection flag.
 */
using System.Diagnostics.CodeAnalysis;

namespace WpfFramework.Mvvm;

internal interface ISupportIsSelected
{
    bool IsSelected { get; set; }
}
