/*
 * Expirable object that also raises an Expired event.
 */
namespace WpfFramework.Mvvm.ExpirePattern;

internal interface INotifyExpired: ISupportExpire
{
    event ExpiredEventHandler Expired;
}
