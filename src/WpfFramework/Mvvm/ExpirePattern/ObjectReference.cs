/*
 * Holds one replaceable target and relays its Expired and PropertyChanged events to the
 * TargetExpired and TargetPropertyChanged callbacks. Setting Target unsubscribes from the old
 * object, subscribes to the new one and raises PropertyChanged for Target. The lifetime type given
 * at construction decides whether those subscriptions are direct or weak. Handlers compare the
 * sender with the current target, so events from a replaced object are dropped. An expired target
 * is not cleared; reacting to expiry is left to the callback.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WpfFramework.Utilities.Enums;

namespace WpfFramework.Mvvm.ExpirePattern
{
    internal sealed class ObjectReference<T> : INotifyPropertyChanged where T : class
    {
        public delegate void ExpiredCallback(ObjectReference<T> sender, ExpiredEventArgs e);
        public delegate void PropertyChangedCallback(ObjectReference<T> sender, PropertyChangedEventArgs e);

        public event PropertyChangedEventHandler? PropertyChanged;

        private T? target_;
        private readonly LifetimeType lifetimeType_;

        public T? Target
        {
            get => target_;
            set
            {
                // This is a reference comparison, so assigning the same object again neither
                // resubscribes nor raises PropertyChanged.
                if (value != target_)
                {
                    ChangeTarget(value);
                }
            }
        }

        public ExpiredCallback? TargetExpired
        {
            get;
            set;
        }

        public PropertyChangedCallback? TargetPropertyChanged
        {
            get;
            set;
        }

        public ObjectReference(LifetimeType lifetimeType = LifetimeType.Default)
        {
            lifetimeType_ = lifetimeType;
        }

        /// <summary>
        /// Subscribes to the initial target but raises no PropertyChanged.
        /// </summary>
        public ObjectReference(T? target, LifetimeType lifetimeType = LifetimeType.Default) : this(lifetimeType)
        {
            target_ = target;
            if (target != null)
            {
                ConnectTarget(target);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ChangeTarget(T? target)
        {
            // The old target must be disconnected before target_ is overwritten, because target_
            // is the only reference to it held here.
            if (target_ is T t)
            {
                DisconnectTarget(t);
            }
            target_ = target;
            if (target != null)
            {
                ConnectTarget(target);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Target)));
        }

        /// <summary>
        /// SourceOutlivesTarget subscribes directly, so the target keeps this reference alive; any other
        /// lifetime goes through weak event managers.
        /// </summary>
        private void ConnectTarget(T target)
        {
            if (target is INotifyExpired expired)
            {
                if (lifetimeType_ == LifetimeType.SourceOutlivesTarget)
                {
                    expired.Expired += OnTargetExpired;
                }
                else
                {
                    ExpiredEventManager.AddHandler(expired, OnTargetExpired);
                }
            }

            if (target is INotifyPropertyChanged changed)
            {
                if (lifetimeType_ == LifetimeType.SourceOutlivesTarget)
                {
                    changed.PropertyChanged += OnTargetPropertyChanged;
                }
                else
                {
                    // string.Empty asks the manager for changes to every property rather than one
                    // named property.
                    PropertyChangedEventManager.AddHandler(changed, OnTargetPropertyChanged, string.Empty);
                }
            }
        }

        /// <summary>
        /// Must take the same lifetime branch as ConnectTarget, since a handler added directly
        /// cannot be removed through the weak managers, nor the reverse.
        /// </summary>
        private void DisconnectTarget(T target)
        {
            if (target is INotifyExpired expired)
            {
                if (lifetimeType_ == LifetimeType.SourceOutlivesTarget)
                {
                    expired.Expired -= OnTargetExpired;
                }
                else
                {
                    ExpiredEventManager.RemoveHandler(expired, OnTargetExpired);
                }
            }

            if (target is INotifyPropertyChanged changed)
            {
                if (lifetimeType_ == LifetimeType.SourceOutlivesTarget)
                {
                    changed.PropertyChanged -= OnTargetPropertyChanged;
                }
                else
                {
                    PropertyChangedEventManager.RemoveHandler(changed, OnTargetPropertyChanged, string.Empty);
                }
            }
        }

        private void OnTargetExpired(object? sender, ExpiredEventArgs e)
        {
            if (sender == target_)
            {
                TargetExpired?.Invoke(this, e);
            }
        }

        private void OnTargetPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender == target_)
            {
                TargetPropertyChanged?.Invoke(this, e);
            }
        }
    }
}
