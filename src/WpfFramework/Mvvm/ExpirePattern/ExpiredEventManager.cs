/*
 * Lets code subscribe to an INotifyExpired source's Expired event through WPF's weak event
 * mechanism, so the subscription does not keep the handler's owner alive. The static methods
 * forward to the instance returned by CurrentManager. The base class calls StartListening when a
 * source gets its first handler or listener and StopListening when it loses its last. DeliverEvent
 * passes each raised event on to the entries still alive.
 */
using System;
using System.Windows;

namespace WpfFramework.Mvvm.ExpirePattern
{
    internal class ExpiredEventManager : WeakEventManager
    {
        private ExpiredEventManager() { }

        public static void AddHandler(INotifyExpired source, EventHandler<ExpiredEventArgs> handler)
        {
            CurrentManager.ProtectedAddHandler(source, handler);
        }

        public static void AddListener(INotifyExpired source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedAddListener(source, listener);
        }

        public static void RemoveHandler(INotifyExpired source, EventHandler<ExpiredEventArgs> handler)
        {
            CurrentManager.ProtectedRemoveHandler(source, handler);
        }

        public static void RemoveListener(INotifyExpired source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedRemoveListener(source, listener);
        }

        /// <summary>
        /// Looks up the manager registered for this type, creating and registering one on first use
        /// so later calls share it.
        /// </summary>
        private static ExpiredEventManager CurrentManager
        {
            get
            {
                var managerType = typeof(ExpiredEventManager);
                var result = (ExpiredEventManager)GetCurrentManager(managerType);

                if (result is null)
                {
                    result = new ExpiredEventManager();
                    SetCurrentManager(managerType, result);
                }

                return result;
            }
        }

        /// <summary>
        /// Returns a list typed for ExpiredEventArgs so it can hold the
        /// EventHandler&lt;ExpiredEventArgs&gt; delegates passed to AddHandler.
        /// </summary>
        protected override ListenerList NewListenerList()
        {
            return new ListenerList<ExpiredEventArgs>();
        }

        protected override void StartListening(object source)
        {
            ((INotifyExpired)source).Expired += new ExpiredEventHandler(DeliverEvent);
        }

        protected override void StopListening(object source)
        {
            ((INotifyExpired)source).Expired -= new ExpiredEventHandler(DeliverEvent);
        }
    }
}
