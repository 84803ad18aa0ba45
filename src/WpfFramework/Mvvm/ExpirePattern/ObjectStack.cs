/*
 * Keeps a stack of objects and relays the top entry's property changes to TargetPropertyChanged.
 * The Expired event of every distinct object anywhere in the stack is watched. Target holds the
 * top apart from stack_, which holds the entries below it, oldest first. Push and Pop move the
 * property-change subscription to the new top and raise PropertyChanged for Target and Count. When
 * a buried entry expires, OnExpired drops each copy of it from stack_. When the top expires, it
 * only calls TargetExpired and leaves Target for the owner to Pop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using WpfFramework.Utilities.Enums;

namespace WpfFramework.Mvvm.ExpirePattern
{
    internal sealed class ObjectStack<T> : INotifyPropertyChanged where T : class
    {
        public delegate void ExpiredCallback(ObjectStack<T> sender, ExpiredEventArgs e);
        public delegate void PropertyChangedCallback(ObjectStack<T> sender, PropertyChangedEventArgs e);

        public event PropertyChangedEventHandler? PropertyChanged;

        private readonly List<T> stack_ = new();
        private readonly LifetimeType lifetimeType_;

        public T? Target { get; private set; }

        /// <summary>
        /// Target is not stored in stack_, so a non-empty stack counts one more than stack_. For
        /// example, pushing A then B gives stack_ [A], Target B and Count 2.
        /// </summary>
        public int Count
        {
            get => Target == null ? 0 : stack_.Count + 1;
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

        public ObjectStack() { }

        public ObjectStack(LifetimeType lifetimeType = LifetimeType.Default)
        {
            lifetimeType_ = lifetimeType;
        }

        /// <summary>
        /// The previous top keeps its Expired subscription while buried but stops relaying property
        /// changes.
        /// </summary>
        public void Push(T @object)
        {
            if (Target != null)
            {
                stack_.Add(Target);
                DisconnectPropertyChanged(Target);
            }
            Target = @object;
            // ConnectExpired runs after the old top has been added to stack_. Pushing the object
            // already on top therefore finds it there and does not subscribe it a second time.
            ConnectExpired(@object);
            ConnectPropertyChanged(@object);
            RaiseAllPropertiesChanged();
        }

        public T Pop()
        {
            if (Target is null)
            {
                throw new InvalidOperationException();
            }

            var result = Target;
            // DisconnectExpired keeps the subscription when result also sits lower in stack_. With
            // stack_ [A, B] and Target A, popping A leaves A watched because a copy is still
            // buried.
            DisconnectExpired(result);
            DisconnectPropertyChanged(result);

            var count = stack_.Count;
            if (count == 0)
            {
                Target = default;
            }
            else
            {
                // Only the new top regains its PropertyChanged subscription; its Expired
                // subscription stayed in place while it was buried.
                Target = stack_[count - 1];
                stack_.RemoveAt(count - 1);
                ConnectPropertyChanged(Target);
            }

            RaiseAllPropertiesChanged();

            return result;
        }

        public T Peek()
        {
            return Target is null ? throw new InvalidOperationException() : Target;
        }

        public void Flush()
        {
            if (Target == null)
            {
                return;
            }

            DisconnectExpired(Target);
            DisconnectPropertyChanged(Target);
            // Each entry is removed before DisconnectExpired runs, so the last copy of an object
            // is no longer in stack_ when its turn comes and its subscription is dropped. This
            // also drops a Target that was skipped above because a copy of it was buried.
            for (var index = stack_.Count - 1; index >= 0; --index)
            {
                var @object = stack_[index];
                stack_.RemoveAt(index);
                DisconnectExpired(@object);
            }
            Target = default;

            RaiseAllPropertiesChanged();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RaiseCountPropertyChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RaiseAllPropertiesChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Target)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
        }

        /// <summary>
        /// Subscribes only when no copy of the object is buried, which keeps one Expired
        /// subscription per distinct object. DisconnectExpired applies the same check, so that
        /// subscription lasts until the last copy leaves.
        /// </summary>
        private void ConnectExpired(T @object)
        {
            if (@object is INotifyExpired expired && !stack_.Any(stackObject => @object == stackObject))
            {
                if (lifetimeType_ == LifetimeType.SourceOutlivesTarget)
                {
                    expired.Expired += OnExpired;
                }
                else
                {
                    ExpiredEventManager.AddHandler(expired, OnExpired);
                }
            }
        }

        private void ConnectPropertyChanged(T @object)
        {
            if (@object is INotifyPropertyChanged changed)
            {
                if (lifetimeType_ == LifetimeType.SourceOutlivesTarget)
                {
                    changed.PropertyChanged += OnPropertyChanged;
                }
                else
                {
                    PropertyChangedEventManager.AddHandler(changed, OnPropertyChanged, string.Empty);
                }
            }
        }

        private void DisconnectExpired(T @object)
        {
            if (@object is INotifyExpired expired && !stack_.Any(stackObject => @object == stackObject))
            {
                if (lifetimeType_ == LifetimeType.SourceOutlivesTarget)
                {
                    expired.Expired -= OnExpired;
                }
                else
                {
                    ExpiredEventManager.RemoveHandler(expired, OnExpired);
                }
            }
        }

        private void DisconnectPropertyChanged(T? @object)
        {
            if (@object is INotifyPropertyChanged changed)
            {
                if (lifetimeType_ == LifetimeType.SourceOutlivesTarget)
                {
                    changed.PropertyChanged -= OnPropertyChanged;
                }
                else
                {
                    PropertyChangedEventManager.RemoveHandler(changed, OnPropertyChanged, string.Empty);
                }
            }
        }

        private void OnExpired(object? sender, ExpiredEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            // All buried copies of the sender are removed before the checks below, so
            // DisconnectExpired then finds none left and unsubscribes.
            var isLeftOver = false;
            for (var index = stack_.Count - 1; index >= 0; --index)
            {
                var @object = stack_[index];
                if (sender == @object)
                {
                    isLeftOver = true;
                    stack_.RemoveAt(index);
                }
            }

            // An expired top stays as Target and stays subscribed; only Count changes, and only if
            // copies below it were dropped.
            if (sender == Target)
            {
                if (isLeftOver)
                {
                    RaiseCountPropertyChanged();
                }
                TargetExpired?.Invoke(this, e);
            }
            else if (isLeftOver)
            {
                DisconnectExpired((T)sender);
                RaiseCountPropertyChanged();
            }
        }

        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender == Target)
            {
                TargetPropertyChanged?.Invoke(this, e);
            }
        }
    }
}
