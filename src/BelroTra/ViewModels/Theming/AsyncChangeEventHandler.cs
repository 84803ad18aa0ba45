/*
 * Handler signature for asynchronous change notifications about reference-type items.
 */
namespace BelroTra.ViewModels.Theming;

internal delegate void AsyncChangeEventHandler<TItem>(object sender, AsyncChangeEventArgs<TItem> e)
    where TItem : class;
