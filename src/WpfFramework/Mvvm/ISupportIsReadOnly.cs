/*
 * Exposes whether the object is read-only.
 */
namespace WpfFramework.Mvvm;

internal interface ISupportIsReadOnly
{
    bool IsReadOnly { get; }
}
