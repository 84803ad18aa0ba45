/*
 * A button that links to a tree node: clicking it asks the node's solution to bring that node to
 * the front. Setting TargetNode moves the weak listeners for IsSelected and ExtendedName from the
 * old node to the new one. It also copies both values into the read-only TargetSelected and
 * TargetTitle properties, which ReceiveWeakEvent keeps current afterwards so templates can bind to
 * them. When IgnoreWhenSelected is set, left-button presses on an already selected target are
 * dropped before they can start a click.
 */
namespace BelroTra.Views.Components
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using BelroTra.ViewModels;
    using BelroTra.ViewModels.TreeStructure;
    using WpfFramework.Controls;

    /// <summary>
    /// IWeakEventListener lets PropertyChangedEventManager deliver node changes to ReceiveWeakEvent
    /// without the node holding the button through a strong handler.
    /// </summary>
    internal class NavigationButton : System.Windows.Controls.Primitives.ButtonBase, IWeakEventListener
    {
        public NavigationButton()
        {
        }

        static NavigationButton()
        {
            TargetNodeProperty = DependencyProperty.Register(nameof(TargetNode), typeof(INode), typeof(NavigationButton)
                                                                                , new FrameworkPropertyMetadata(null, TargetNodeChanged));
            IgnoreWhenSelectedProperty = DependencyProperty.Register(nameof(IgnoreWhenSelected), typeof(bool), typeof(NavigationButton)
                                                                                , new FrameworkPropertyMetadata(false, IgnoreWhenSelectedChanged));

            TargetSelectedProperty = TargetSelectedPropertyKey.DependencyProperty;
            TargetTitleProperty = TargetTitlePropertyKey.DependencyProperty;

            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationButton), new FrameworkPropertyMetadata(typeof(NavigationButton)));
        }

        public static readonly DependencyProperty TargetNodeProperty;
        public INode TargetNode
        {
            get { return (INode)GetValue(TargetNodeProperty); }
            set { SetValue(TargetNodeProperty, value); }
        }
        public static void TargetNodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NavigationButton)d).TargetNodeChanged(e);
        }
        public void TargetNodeChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INode oldNode)
            {
                // Both property names are unsubscribed from the previous node so it no longer
                // updates this button.
                if (e.OldValue is INotifyPropertyChanged oldINotifyPropertyChanged)
                {
                    PropertyChangedEventManager.RemoveListener(oldINotifyPropertyChanged, this, nameof(INode.IsSelected));
                    PropertyChangedEventManager.RemoveListener(oldINotifyPropertyChanged, this, nameof(ISupportNameEx.ExtendedName));
                }
            }

            if (e.NewValue is INode newNode)
            {
                // A node that does not raise PropertyChanged still gets its state copied once
                // below, but later changes to it are not followed.
                if (newNode as INotifyPropertyChanged is INotifyPropertyChanged newINotifyPropertyChanged)
                {
                    PropertyChangedEventManager.AddListener(newINotifyPropertyChanged, this, nameof(INode.IsSelected));
                    PropertyChangedEventManager.AddListener(newINotifyPropertyChanged, this, nameof(ISupportNameEx.ExtendedName));
                }
                SetTargetSelected(newNode.IsSelected);
                SetTargetTitle(newNode.ExtendedName);
            }
            else
            {
                // With no target, both mirrored values return to their defaults: not selected and
                // an empty title.
                SetTargetSelected(false);
                SetTargetTitle(string.Empty);
            }
        }


        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // The casts rely on this listener being registered only with
            // PropertyChangedEventManager for INode sources.
            PropertyChangedEventArgs args = (PropertyChangedEventArgs)e;
            string? propertyName = args.PropertyName;
            // A null or empty property name means every property may have changed, so both
            // mirrored values are refreshed.
            if ((propertyName == nameof(INode.IsSelected)) || string.IsNullOrEmpty(propertyName))
            {
                INode node = (INode)sender;
                SetTargetSelected(node.IsSelected);
            }
            if ((propertyName == nameof(ISupportNameEx.ExtendedName)) || string.IsNullOrEmpty(propertyName))
            {
                INode node = (INode)sender;
                SetTargetTitle(node.ExtendedName);
            }
            // Returning true tells the event manager that this listener handled the event.
            return true;
        }


        public static readonly DependencyProperty IgnoreWhenSelectedProperty;
        public bool IgnoreWhenSelected
        {
            get => (bool)GetValue(IgnoreWhenSelectedProperty);
            set => SetValue(IgnoreWhenSelectedProperty, value);
        }
        public static void IgnoreWhenSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }


        private static readonly DependencyPropertyKey TargetSelectedPropertyKey = DependencyProperty.RegisterReadOnly(nameof(TargetSelected), typeof(bool), typeof(NavigationButton)
                                                                                                                      , new FrameworkPropertyMetadata(false, TargetSelectedChanged));
        public static readonly DependencyProperty TargetSelectedProperty;
        public bool TargetSelected
        {
            get => (bool)GetValue(TargetSelectedProperty);
            // Outside setters always throw; the value changes only through SetTargetSelected with
            // the private key.
            set => throw new InvalidOperationException();
        }
        private void SetTargetSelected(bool value)
        {
            SetValue(TargetSelectedPropertyKey, value);
        }
        public static void TargetSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        private static readonly DependencyPropertyKey TargetTitlePropertyKey = DependencyProperty.RegisterReadOnly(nameof(TargetTitle), typeof(string), typeof(NavigationButton)
                                                                                                                    , new FrameworkPropertyMetadata(string.Empty, TargetTitleChanged));
        public static readonly DependencyProperty TargetTitleProperty;
        public string TargetTitle
        {
            get => (string)GetValue(TargetTitleProperty);
            // As with TargetSelected, only SetTargetTitle can change this value.
            set => throw new InvalidOperationException();
        }
        private void SetTargetTitle(string value)
        {
            SetValue(TargetTitlePropertyKey, value);
        }
        public static void TargetTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }


        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Without a target the press is not passed to the base, so a mouse press begins no
            // press state and no click.
            if (TargetNode is INode targetNode)
            {
                // Example: when IgnoreWhenSelected is true and the target is already selected, the
                // press is dropped; when IgnoreWhenSelected is false, every press goes through.
                if (!IgnoreWhenSelected || !targetNode.IsSelected)
                {
                    base.OnMouseLeftButtonDown(e);
                }
            }
        }

        protected override void OnClick()
        {
            base.OnClick();
            // The target is checked again because ButtonBase can also raise a click from the
            // keyboard, which bypasses the mouse check above.
            if (TargetNode is not INode targetNode)
            {
                return;
            }

            // Navigation is handed to the solution that SolutionSupport returns for the node.
            SolutionSupport.GetSolution(targetNode).BringToFront(targetNode, true);
        }
    }
}
