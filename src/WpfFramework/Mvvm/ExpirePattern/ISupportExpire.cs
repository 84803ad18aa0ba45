/*
 * Object that can be expired and reports whether it has been.
 */
namespace WpfFramework.Mvvm.ExpirePattern;

internal interface ISupportExpire
{
    bool HasExpired { get; }
    void Expire();
}
