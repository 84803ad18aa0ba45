/*
 * Kinds of change an asynchronous change notification can describe.
 */
namespace BelroTra.ViewModels.Theming;

internal enum AsyncChangeType
{
    ItemAdded,
    ItemUpdated,
    ItemReplaced,
    ItemRemoved
}
