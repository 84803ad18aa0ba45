/*
 * User control base that tracks its initialization and manages its Content's DataContext apart
 * from its own. DataContext changes reach subclasses only after EndInit completes, and items that
 * MvvmHelper reports as disconnected are presented as null. At EndInit and after each change,
 * CoerceInternalContext lets a subclass substitute the context given to Content, unless
 * SetInternalContext has pinned one until ClearInternalContext.
 */
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Mvvm;

namespace WpfFramework.Controls
{
    class UserControlEx : UserControl
    {
        protected enum InitializeState
        {
            Default, NotComplete, Complete
        }

        /// <summary>
        /// Becomes NotComplete in BeginInit only if Content already exists; a control left at
        /// Default never forwards DataContext changes.
        /// </summary>
        InitializeState initializeState_;

        protected static readonly object DefaultObject;

        static UserControlEx()
        {
            DefaultObject = new object();
            var fm = new FrameworkPropertyMetadata()
            {
                PropertyChangedCallback = OnDataContextChanged
            };
            DataContextProperty.OverrideMetadata(typeof(UserControlEx), fm);
        }
        public UserControlEx()
        {
        }

        protected InitializeState GetInitializeState() { return initializeState_; }

        /// <summary>
        /// Sealed so subclasses hook SafeBeginInit instead. Without Content at this point, neither
        /// SafeBeginInit nor SafeEndInit runs.
        /// </summary>
        public sealed override void BeginInit()
        {
            base.BeginInit();
            if (Content != null)
            {
                initializeState_ = InitializeState.NotComplete;
                SafeBeginInit();
            }
        }
        protected virtual void SafeBeginInit() { }

        public override void EndInit()
        {
            base.EndInit();
            if (initializeState_ == InitializeState.NotComplete)
            {
                initializeState_ = InitializeState.Complete;
                SafeEndInit();
            }
        }
        protected virtual void SafeEndInit()
        {
            // Applies the initial context to Content, because DataContext changes made before
            // completion were not forwarded.
            CoerceInternalContext(DataContext);
        }

        static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (UserControlEx)d;
            if (sender.initializeState_ == InitializeState.Complete)
            {
                sender.OnDataContextChanged(e.NewValue, e.OldValue);
            }
        }
        private void OnDataContextChanged(object newValue, object oldValue)
        {
            var originalValue = newValue;

            // newValueDisconnected is true only when a non-null disconnected item was replaced by
            // null. CoerceInternalContext still receives the original value.
            if (newValue != null && MvvmHelper.IsDisconnectedItem(newValue))
                newValue = null;
            if (oldValue != null && MvvmHelper.IsDisconnectedItem(oldValue))
                oldValue = null;

            OnDataContextChanged(newValue, oldValue,
                newValueDisconnected: (newValue != originalValue));

            CoerceInternalContext(originalValue);
        }

        protected virtual void OnDataContextChanged(object newValue, object oldValue, bool newValueDisconnected)
        {
        }



        protected bool IsInternalContextSet { get; private set; }

        protected object InternalContext
        {
            get
            {
                FrameworkElement fe = Content as FrameworkElement;
                if (fe != null)
                {
                    // Reads the content's effective value, whether inherited or set locally.
                    return fe.GetValue(DataContextProperty);
                }
                return this.DataContext;
            }
        }
        protected void SetInternalContext(object value)
        {
            // The flag is set even when Content is not a FrameworkElement. Coercion then leaves
            // the content's context untouched until ClearInternalContext.
            IsInternalContextSet = true;
            FrameworkElement fe = Content as FrameworkElement;
            if (fe != null)
            {
                fe.SetValue(DataContextProperty, value);
            }
        }
        protected object ClearInternalContext()
        {
            if (IsInternalContextSet == false) return InternalContext;

            IsInternalContextSet = false;
            return CoerceInternalContext(DataContext);
        }

        /// <summary>
        /// Returns the context Content ends up with. If the callback returns the incoming value,
        /// the local value is cleared so Content inherits it; a different result is set locally. A
        /// null or disconnected context also clears it.
        /// </summary>
        object CoerceInternalContext(object dataContext)
        {
            var fe = Content as FrameworkElement;
            if (fe == null)
            {
                return this.DataContext;
            }

            if (IsInternalContextSet)
            {
                return fe.DataContext;
            }

            if (dataContext != null && MvvmHelper.IsDisconnectedItem(dataContext) == false)
            {
                var baseValue = CoerceInternalContextCallback(dataContext);
                if (dataContext != baseValue)
                {
                    fe.SetValue(DataContextProperty, baseValue);
                }
                else
                {
                    fe.ClearValue(DataContextProperty);
                }
                return baseValue;
            }
            else
            {
                fe.ClearValue(DataContextProperty);
                return dataContext;
            }
        }
        protected virtual object CoerceInternalContextCallback(object baseValue)
        {
            return baseValue;
        }
    }
}
