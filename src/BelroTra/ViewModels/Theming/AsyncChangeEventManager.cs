/*
 * Routes the AsyncChange event of INotifyAsyncChange sources through WPF's weak event pattern, so
 * a source does not keep its handlers' targets alive. The static Add and Remove methods all
 * forward to one manager instance per TItem, which is created on first use. The WeakEventManager
 * base then calls StartListening and StopListening to attach and detach DeliverEvent on each
 * source as subscriptions come and go.
 */
using System.Windows;

namespace BelroTra.ViewModels.Theming;

internal class AsyncChangeEventManager<TItem> : WeakEventManager where TItem : class
{
	public static void AddHandler(INotifyAsyncChange<TItem> source, EventHandler<AsyncChangeEventArgs<TItem>> handler)
	{
		CurrentManager.ProtectedAddHandler(source, handler);
	}

	public static void AddListener(INotifyAsyncChange<TItem> source, IWeakEventListener listener)
	{
		CurrentManager.ProtectedAddListener(source, listener);
	}

	public static void RemoveHandler(INotifyAsyncChange<TItem> source, EventHandler<AsyncChangeEventArgs<TItem>> handler)
	{
		CurrentManager.ProtectedRemoveHandler(source, handler);
	}

	public static void RemoveListener(INotifyAsyncChange<TItem> source, IWeakEventListener listener)
	{
		CurrentManager.ProtectedRemoveListener(source, listener);
	}

	private AsyncChangeEventManager()
	{
	}

	/// <summary>
	/// Each closed generic type is registered under its own Type, so managers for different TItem
	/// never share listener lists; the first access creates and registers the instance.
	/// </summary>
	private static AsyncChangeEventManager<TItem> CurrentManager
	{
		get
		{
			Type typeFromHandle = typeof(AsyncChangeEventManager<TItem>);
			AsyncChangeEventManager<TItem>? asyncChangeEventManager = (AsyncChangeEventManager<TItem>?)WeakEventManager.GetCurrentManager(typeFromHandle);
			if (asyncChangeEventManager == null)
			{
				asyncChangeEventManager = new AsyncChangeEventManager<TItem>();
				WeakEventManager.SetCurrentManager(typeFromHandle, asyncChangeEventManager);
			}
			return asyncChangeEventManager;
		}
	}

	protected override ListenerList NewListenerList()
	{
		return new ListenerList<AsyncChangeEventArgs<TItem>>();
	}

	protected override void StartListening(object source)
	{
		((INotifyAsyncChange<TItem>)source).AsyncChange += base.DeliverEvent;
	}

	protected override void StopListening(object source)
	{
		((INotifyAsyncChange<TItem>)source).AsyncChange -= base.DeliverEvent;
	}
}
