/*
 * Describes one asynchronous change to an item: its kind, the item and, for ItemReplaced only, a
 * replacement. Each constructor throws ArgumentException when the kind doesn't match whether a
 * replacement is given.
 */
namespace BelroTra.ViewModels.Theming;

internal class AsyncChangeEventArgs<TItem> : EventArgs where TItem : class
{
	public AsyncChangeType ChangeType { get; }

	public TItem Item { get; }

	public TItem? Replacement { get; }

	public AsyncChangeEventArgs(AsyncChangeType changeType, TItem item)
	{
		if (changeType == AsyncChangeType.ItemReplaced)
		{
			throw new ArgumentException("changeType");
		}
		ChangeType = changeType;
		Item = item;
	}

	public AsyncChangeEventArgs(AsyncChangeType changeType, TItem item, TItem replacement)
	{
		if (changeType != AsyncChangeType.ItemReplaced)
		{
			throw new ArgumentException("changeType");
		}
		ChangeType = changeType;
		Item = item;
		Replacement = replacement;
	}
}
