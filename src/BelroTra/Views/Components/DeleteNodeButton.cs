/*
 * A hold-to-confirm button that is shown only when its data context allows deletion and, after a
 * completed hold, deletes the node it is bound to. Each data context change moves a weak
 * UserCanDelete listener to the new context. Both that change and later notifications go through
 * ProcessCanDelete, which caches the flag in canDelete_ and then re-coerces Visibility. The
 * coercion reads only the cached flag, so the flag must be stored before coercion runs.
 */
namespace BelroTra.Views.Components
{
    using System.Windows;
    using System.Windows.Controls;
    using System.ComponentModel;
    using BelroTra.ViewModels;
    using BelroTra.ViewModels.Theming;
    using BelroTra.ViewModels.TreeStructure;
    using IO = System.IO;

    internal class DeleteNodeButton : HoldReleaseButton
    {
        /// <summary>
        /// Cached UserCanDelete of the current data context; it stays false until a supported
        /// context arrives, which keeps the button collapsed from construction on.
        /// </summary>
        private bool canDelete_;

        static DeleteNodeButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DeleteNodeButton), new FrameworkPropertyMetadata(typeof(DeleteNodeButton)));

            // Overriding the inherited DataContext metadata gives this type a change callback
            // without needing a binding.
            FrameworkElement.DataContextProperty.OverrideMetadata(typeof(DeleteNodeButton), new FrameworkPropertyMetadata(OnDataContextChanged));
            VisibilityProperty.OverrideMetadata(typeof(DeleteNodeButton), new PropertyMetadata(default(Visibility), null, CoerceVisibility));
        }

        public DeleteNodeButton()
        {
            // Coercing once at construction turns the default Visible base value into Collapsed
            // while canDelete_ is still false.
            CoerceValue(VisibilityProperty);
        }

        private static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DeleteNodeButton)d).OnDataContextChanged(e.NewValue, e.OldValue);
        }

        private void OnDataContextChanged(object dataContext, object previous)
        {
            if (previous is INotifyPropertyChanged oldINotifyPropertyChanged)
            {
                // The weak subscription is filtered to UserCanDelete, so other property changes on
                // the context are ignored and the old context does not hold the button through the
                // handler.
                PropertyChangedEventManager.RemoveHandler(oldINotifyPropertyChanged, DataContext_CanDeletePropertyChanged, nameof(INode.UserCanDelete));
            }
            if (dataContext is INotifyPropertyChanged INotifyPropertyChanged)
            {
                PropertyChangedEventManager.AddHandler(INotifyPropertyChanged, DataContext_CanDeletePropertyChanged, nameof(INode.UserCanDelete));
            }

            ProcessCanDelete(dataContext);
        }

        private void DataContext_CanDeletePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            ProcessCanDelete(sender);
        }

        private void ProcessCanDelete(object? @object)
        {
            // INode and VisualState both expose UserCanDelete; any other context, including null,
            // disables deletion.
            if (@object is INode node)
            {
                canDelete_ = node.UserCanDelete;
            }
            else if (@object is BelroTra.ViewModels.Theming.VisualState visualState)
            {
                canDelete_ = visualState.UserCanDelete;
            }
            else
            {
                canDelete_ = false;
            }
            CoerceValue(VisibilityProperty);
        }

        private static object CoerceVisibility(DependencyObject d, object baseValue)
        {
            var value = (Visibility)baseValue;
            // Example: a style setting Hidden yields Collapsed whatever canDelete_ is; Visible
            // yields Visible only while canDelete_ is true.
            switch (value)
            {
                case Visibility.Hidden:
                case Visibility.Collapsed:
                return Visibility.Collapsed;
                default:
                return ((DeleteNodeButton)d).canDelete_ ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        protected override void OnHoldRelease()
        {
            // The flag is checked again at release because UserCanDelete can change while the
            // button is being held.
            if (!canDelete_)
            {
                return;
            }

            // Only an INode context is deleted; a VisualState context can make the button visible,
            // but a release then does nothing.
            if (DataContext is INode node)
            {
                SolutionSupport.Delete(node);
            }
        }
    }
}
