/*
 * Implemented by sources that raise asynchronous change events for their items.
 */
namespace BelroTra.ViewModels.Theming;

internal interface INotifyAsyncChange<TItem> where TItem : class
{
    event AsyncChangeEventHandler<TItem> AsyncChange;
}
