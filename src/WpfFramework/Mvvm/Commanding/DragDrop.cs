/*
 * Attached properties turn a FrameworkElement into a drag source (AllowDrag) or a drop target
 * (AllowDrop) for view-model objects, which are found by walking from the element's DataContext up
 * ICompositeObject parents to an IDraggable or IDropTarget. A left press on a draggable element
 * captures the mouse and records its position. Moving past the system drag distance starts a
 * blocking System.Windows.DragDrop.DoDragDrop; releasing without dragging replays the click on a
 * button or in-place editor underneath. During the drag, the dragged object and its DragType live
 * in static fields, and each target element gets a cached DropTargetRecord that filters the type
 * and picks one type from the modifier keys. The statics and the cache are reset after DoDragDrop
 * returns, so only one drag is tracked at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using WpfFramework.Controls;
using WpfFramework.Mvvm.Commanding.Utilities;
using WpfFramework.Utilities;

namespace WpfFramework.Mvvm.Commanding
{
    /// <summary>
    /// All state is static and shared by every element that uses these attached properties.
    /// </summary>
    internal static class DragDrop
    {
        #region Public Fields

        /// <summary>
        /// Setting true subscribes the mouse and feedback handlers in OnAllowDragChanged; setting
        /// false removes them and cancels any pending press.
        /// </summary>
        public static readonly DependencyProperty AllowDragProperty = DependencyProperty.RegisterAttached(
            "AllowDrag",
            typeof(bool),
            typeof(DragDrop),
            new FrameworkPropertyMetadata(
                false,
                new PropertyChangedCallback(OnAllowDragChanged)));

        /// <summary>
        /// Rendered under the cursor by a DragCursorAdorner while dragging; when null, no adorner
        /// is shown.
        /// </summary>
        public static readonly DependencyProperty DragTemplateProperty = DependencyProperty.RegisterAttached(
            "DragTemplate",
            typeof(DataTemplate),
            typeof(DragDrop),
            new FrameworkPropertyMetadata());

        public static readonly DependencyProperty DragTemplateOpacityProperty = DependencyProperty.RegisterAttached(
            "DragTemplateOpacity",
            typeof(double),
            typeof(DragDrop),
            new FrameworkPropertyMetadata(0.75));

        /// <summary>
        /// Written only through this key by UpdateIsDragOver. Because the value inherits,
        /// descendants of a hovered draggable element also read true.
        /// </summary>
        private static readonly DependencyPropertyKey IsDragOverPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
            "IsDragOver",
            typeof(bool),
            typeof(DragDrop),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty IsDragOverProperty = IsDragOverPropertyKey.DependencyProperty;

        /// <summary>
        /// Besides hooking the drag events, setting this also sets the element's own
        /// UIElement.AllowDrop, so WPF delivers drag events to it.
        /// </summary>
        public static readonly DependencyProperty AllowDropProperty = DependencyProperty.RegisterAttached(
            "AllowDrop",
            typeof(bool),
            typeof(DragDrop),
            new FrameworkPropertyMetadata(
                false,
                new PropertyChangedCallback(OnAllowDropChanged)));

        /// <summary>
        /// When true, a drag this element cannot accept is left unhandled, so the routed drag event
        /// bubbles on to an enclosing drop element.
        /// </summary>
        public static readonly DependencyProperty AllowDropThroughProperty = DependencyProperty.RegisterAttached(
            "AllowDropThrough",
            typeof(bool),
            typeof(DragDrop),
            new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Written only through UpdateIsDropOver; it is true while the current drag over the
        /// element has an effect other than None.
        /// </summary>
        private static readonly DependencyPropertyKey IsDropOverPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
            "IsDropOver",
            typeof(bool),
            typeof(DragDrop),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty IsDropOverProperty = IsDropOverPropertyKey.DependencyProperty;

        #endregion

        #region Private Fields

        /// <summary>
        /// Format name under which the dragged IDraggable is stored in the DataObject passed to
        /// DoDragDrop.
        /// </summary>
        private const string privateFormat_ = "9EA6C5FE-85CE-4CBE-8FEA-5BEE0E0BA7E3";

        /// <summary>
        /// Locks taken around drops that go to more than one target. It is null whenever no lock is
        /// registered, and DropTargetRecord.Drop tests it for null.
        /// </summary>
        private static IList<ISimpleLock> dropLocks_;

        /// <summary>
        /// Position of a captured left press relative to the window root. It is non-null only from
        /// the press until the release, the start of a drag, or the mouse leaving the element.
        /// </summary>
        private static Point? leftButtonDownPosition_;
        /// <summary>
        /// The dragged object and its DragType are set just before DoDragDrop and reset after it.
        /// The drop handlers ignore drags while draggable_ is null.
        /// </summary>
        private static IDraggable draggable_;
        private static DragType dragType_ = DragType.None;
        private static DragCursorAdorner dragCursor_;
        /// <summary>
        /// Created fresh for each drag, so each target element's DropTargetRecord, and its filtered
        /// DragType, is computed once per drag.
        /// </summary>
        private static IDictionary<FrameworkElement, DropTargetRecord> dropCache_;

        #endregion

        #region Public Methods

        public static void RegisterDropLock(ISimpleLock dropLock)
        {
            // The list is created on first registration; a lock that is already registered is not
            // added again.
            if (dropLocks_ == null)
            {
                dropLocks_ = [dropLock];
                return;
            }

            if (dropLocks_.Contains(dropLock) == false)
            {
                dropLocks_.Add(dropLock);
            }
        }

        public static void UnRegisterDropLock(ISimpleLock dropLock)
        {
            if (dropLocks_ != null)
            {
                if (dropLocks_.Remove(dropLock))
                {
                    // The list goes back to null when it empties, so Drop skips locking
                    // altogether.
                    if (dropLocks_.Count == 0)
                    {
                        dropLocks_ = null;
                    }
                }
            }
        }

        public static bool GetAllowDrag(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(AllowDragProperty);
        }

        public static void SetAllowDrag(DependencyObject dependencyObject, bool value)
        {
            dependencyObject.SetValue(AllowDragProperty, value);
        }

        public static DataTemplate GetDragTemplate(DependencyObject dependencyObject)
        {
            return (DataTemplate)dependencyObject.GetValue(DragTemplateProperty);
        }

        public static void SetDragTemplate(DependencyObject dependencyObject, DataTemplate value)
        {
            dependencyObject.SetValue(DragTemplateProperty, value);
        }

        public static double GetDragTemplateOpacity(DependencyObject dependencyObject)
        {
            return (double)dependencyObject.GetValue(DragTemplateOpacityProperty);
        }

        public static void SetDragTemplateOpacity(DependencyObject dependencyObject, double value)
        {
            dependencyObject.SetValue(DragTemplateOpacityProperty, value);
        }

        public static bool GetIsDragOver(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(IsDragOverProperty);
        }

        public static void SetIsDragOver(DependencyObject _0, object _1)
        {
        }

        public static bool GetAllowDrop(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(AllowDropProperty);
        }

        public static void SetAllowDrop(DependencyObject dependencyObject, bool value)
        {
            dependencyObject.SetValue(AllowDropProperty, value);
        }

        public static bool GetAllowDropThrough(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(AllowDropThroughProperty);
        }

        public static void SetAllowDropThrough(DependencyObject dependencyObject, bool value)
        {
            dependencyObject.SetValue(AllowDropThroughProperty, value);
        }

        public static bool GetIsDropOver(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(IsDropOverProperty);
        }

        public static void SetIsDropOver(DependencyObject _0, object _1)
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Clears the value instead of storing false, so an element reverts to the value it
        /// inherits from an ancestor.
        /// </summary>
        private static void UpdateIsDragOver(DependencyObject dependencyObject, bool value)
        {
            if (value)
            {
                dependencyObject.SetValue(IsDragOverPropertyKey, value);
                return;
            }

            dependencyObject.ClearValue(IsDragOverPropertyKey);
        }

        private static void UpdateIsDropOver(DependencyObject dependencyObject, bool value)
        {
            if (value)
            {
                dependencyObject.SetValue(IsDropOverPropertyKey, value);
                return;
            }

            dependencyObject.ClearValue(IsDropOverPropertyKey);
        }

        private static void OnAllowDragChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Non-FrameworkElement objects accept the value but get no behaviour.
            if (d is FrameworkElement element)
            {
                if ((bool)e.NewValue)
                {
                    element.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                    element.PreviewMouseLeftButtonUp += Element_PreviewMouseLeftButtonUp;
                    element.PreviewMouseMove += Element_PreviewMouseMove;
                    element.PreviewGiveFeedback += Element_PreviewGiveFeedback;
                    element.MouseEnter += Element_MouseEnter;
                    element.MouseLeave += Element_MouseLeave;
                }
                else
                {
                    element.PreviewMouseLeftButtonDown -= Element_PreviewMouseLeftButtonDown;
                    element.PreviewMouseLeftButtonUp -= Element_PreviewMouseLeftButtonUp;
                    element.PreviewMouseMove -= Element_PreviewMouseMove;
                    element.PreviewGiveFeedback -= Element_PreviewGiveFeedback;
                    element.MouseEnter -= Element_MouseEnter;
                    element.MouseLeave -= Element_MouseLeave;

                    // Turning dragging off mid-press drops the capture and the hover flag so
                    // nothing stays stuck.
                    ReleaseMouseCapture(element);
                    UpdateIsDragOver(element, false);
                }
            }
        }

        /// <summary>
        /// Walks the ICompositeObject parent chain and returns the first IDraggable. It stops with
        /// null at null data or at any object that is neither type.
        /// </summary>
        private static IDraggable GetDraggable(object data)
        {
            object target = data;

            while (target != null)
            {
                if (target is IDraggable draggable)
                {
                    return draggable;
                }

                if (target is not ICompositeObject compositeObject)
                {
                    break;
                }

                target = compositeObject.GetParent();
            }

            return null;
        }

        private static bool CanDragElement(FrameworkElement element)
        {
            IDraggable draggable = GetDraggable(element.DataContext);
            return draggable != null && draggable.GetDragType() != DragType.None;
        }

        /// <summary>
        /// True only while a press recorded by Element_PreviewMouseLeftButtonDown is pending and
        /// this element still holds the capture.
        /// </summary>
        private static bool CouldReleaseMouseCapture(FrameworkElement element)
        {
            return leftButtonDownPosition_.HasValue && Mouse.Captured == element;
        }

        /// <summary>
        /// Returns whether a pending press was cancelled; the button-up handler uses this to tell a
        /// plain click from other cases.
        /// </summary>
        private static bool ReleaseMouseCapture(FrameworkElement element)
        {
            bool couldReleaseMouseCapture = CouldReleaseMouseCapture(element);
            if (couldReleaseMouseCapture)
            {
                leftButtonDownPosition_ = null;
                Mouse.Capture(null);
            }

            return couldReleaseMouseCapture;
        }
        
        /// <summary>
        /// Preview mouse events tunnel from the outer element inward, so an outer draggable sees
        /// the press first. It yields when a descendant between the hit point and itself is
        /// draggable, so the innermost draggable wins, or when that descendant is the focused
        /// enabled TextBox, so text selection keeps working.
        /// </summary>
        private static bool DeferToChildElement(FrameworkElement element, MouseButtonEventArgs e)
        {
            Visual focusedInputTarget = null;
            if (element.IsKeyboardFocusWithin)
            {
                if (Keyboard.FocusedElement is TextBox textBox && textBox.IsEnabled)
                {
                    focusedInputTarget = textBox;
                }
            }

            // The walk starts at the visual under the pointer and stops before reaching the
            // element itself.
            for (Visual target = element.InputHitTest(e.GetPosition(element)) as Visual;
                target != null && target != element;
                target = VisualTreeHelper.GetParent(target) as Visual)
            {
                if (target is FrameworkElement frameworkElement && GetAllowDrag(frameworkElement) && CanDragElement(frameworkElement))
                {
                    return true;
                }

                if (target == focusedInputTarget)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Element_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;

            // The press is taken only on a single click, and only when mouse capture succeeds. A
            // double click falls through to the controls below.
            if (CanDragElement(element) 
                && DeferToChildElement(element, e) == false
                && e.ClickCount == 1 && e.ButtonState == MouseButtonState.Pressed
                && Mouse.Capture(element, CaptureMode.Element))
            {
                // Stored in window-root coordinates, the same frame Element_PreviewMouseMove uses
                // to measure the drag distance.
                leftButtonDownPosition_ = e.GetPosition(null);
                element.Focus();

                // Handling the press keeps ordinary handlers below from reacting to it. For that
                // reason, the button-up handler replays clicks on buttons and in-place editors.
                e.Handled = true;
            }
        }

        private static void Element_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;

            // Nothing to do if no press is pending, for example after a drag already started or
            // after the mouse left the element.
            if (ReleaseMouseCapture(element) == false)
            {
                return;
            }

            e.Handled = true;

            Visual clicked = element.InputHitTest(e.GetPosition(element)) as Visual;
            if (clicked != null)
            {
                // Climbs from the hit visual toward the element and stops at the first enabled
                // ButtonBase or editable InplaceTextBox. If neither is found, the loop ends at the
                // element itself.
                for (; clicked != element; clicked = VisualTreeHelper.GetParent(clicked) as Visual)
                {
                    if (clicked is ButtonBase button && button.IsEnabled)
                    {
                        break;
                    }

                    if (clicked is InplaceTextBox textBox && textBox.IsEnabled && textBox.EditorEnable)
                    {
                        break;
                    }
                }
            }

            // Only Release-mode Button and ToggleButton are replayed, through their automation
            // peers, so the control's own command and click logic runs.
            if (clicked is Button btn)
            {
                if (btn.ClickMode == ClickMode.Release)
                {
                    ButtonAutomationPeer peer = new(btn);
                    if (peer.IsEnabled())
                    {
                        btn.Focus();
                        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
                    }
                }
            }
            else if (clicked is ToggleButton tbtn)
            {
                if (tbtn.ClickMode == ClickMode.Release)
                {
                    ToggleButtonAutomationPeer peer = new(tbtn);
                    if (peer.IsEnabled())
                    {
                        tbtn.Focus();
                        ((IToggleProvider)peer.GetPattern(PatternInterface.Toggle)).Toggle();
                    }
                }
            }
            else if (clicked is InplaceTextBox inplace)
            {
                // An in-place editor that is not yet editing gets focus and starts editing, as a
                // click on it would.
                if (inplace.IsEditing == false)
                {
                    inplace.Focus();
                    inplace.StartEditor();
                }
            }
        }

        private static void Element_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;

            if (CouldReleaseMouseCapture(element) == false)
            {
                return;
            }
            
            // The move is marked handled so that, while a press is pending, the moves do not reach
            // children.
            e.Handled = true;

            // When the button is already up, the press stays pending until the button-up handler
            // or MouseLeave clears it.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            Vector vector = leftButtonDownPosition_.Value - e.GetPosition(null);
            // Dragging starts once either axis reaches the system minimum. For example, with both
            // minimums at 4, a move of (3, 5) starts a drag, but (3, 3) does not.
            if (Math.Abs(vector.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(vector.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // Capture must be released before DoDragDrop, which runs its own mouse handling.
            ReleaseMouseCapture(element);

            IDraggable draggable = GetDraggable(element.DataContext);
            if (draggable == null)
            {
                return;
            }

            // The DragType is read again at drag start because the view model may have changed
            // since the press.
            dragType_ = draggable.GetDragType();
            if (dragType_ == DragType.None)
            {
                return;
            }

            draggable_ = draggable;

            DataTemplate dragTemplate = GetDragTemplate(element);
            if (dragTemplate != null)
            {
                dragCursor_ = new(element, element.DataContext, dragTemplate, GetDragTemplateOpacity(element));
                // The adorner is placed in the adorner layer of the main window's content, so it
                // can follow the pointer over the whole window.
                dragCursor_.AddToLayer(AdornerLayer.GetAdornerLayer((Visual)((ContentControl)Application.Current.MainWindow).Content));
                dragCursor_.UpdatePosition(element.GetPosition());
            }

            // The DragType flags map to the allowed effects: Copy to Copy, Move to Move, and
            // AddRef or Bind to Link. For example, Move|Bind allows Move|Link.
            DataObject data = new (privateFormat_, draggable_);
            DragDropEffects effects = DragDropEffects.None;
            if (dragType_.HasFlag(DragType.Copy))
            {
                effects |= DragDropEffects.Copy;
            }

            if (dragType_.HasFlag(DragType.Move))
            {
                effects |= DragDropEffects.Move;
            }

            if (dragType_.HasFlag(DragType.AddRef) || dragType_.HasFlag(DragType.Bind))
            {
                effects |= DragDropEffects.Link;
            }

            dropCache_ = new Dictionary<FrameworkElement, DropTargetRecord>();

            // DoDragDrop blocks until the drop finishes or is cancelled. All the drop handlers
            // below run inside this call, while draggable_ and dropCache_ are set.
            _ = System.Windows.DragDrop.DoDragDrop(element, data, effects);

            // After the drag, the shared state is reset so that drag events from other sources are
            // ignored.
            draggable_ = null;
            dragType_ = DragType.None;

            if(dropCache_ != null) 
            { 
                dropCache_.Clear();
                dropCache_ = null;
            }

            if(dragCursor_ != null)
            {
                dragCursor_.RemoveFromLayer();
                dragCursor_ = null;
            }
        }

        /// <summary>
        /// The source element gets feedback events throughout the drag, so the adorner follows the
        /// pointer even over other elements.
        /// </summary>
        private static void Element_PreviewGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            dragCursor_?.UpdatePosition(((FrameworkElement)sender).GetPosition());
        }

        private static void Element_MouseEnter(object sender, MouseEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            UpdateIsDragOver(element, CanDragElement(element));
        }

        private static void Element_MouseLeave(object sender, MouseEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            // Leaving the element cancels a pending press, so a later move cannot start a drag
            // from it.
            ReleaseMouseCapture(element);
            UpdateIsDragOver(element, false);
        }

        private static void OnAllowDropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element)
            {
                if ((bool)e.NewValue)
                {
                    element.AllowDrop = true;

                    // A Panel with a null Background is not hit-testable in its empty areas. A
                    // transparent brush, set with SetCurrentValue so that styles and bindings are
                    // kept, lets drops land anywhere inside it.
                    if (element is Panel panel && panel.Background == null)
                    {
                        panel.SetCurrentValue(Panel.BackgroundProperty, Brushes.Transparent);
                    }

                    // DragEnter and DragOver share one handler, so the effect is evaluated as soon
                    // as the drag enters the element.
                    element.DragEnter += Element_DragOver;
                    element.DragOver += Element_DragOver;
                    element.DragLeave += Element_DragLeave;
                    element.Drop += Element_Drop;
                }
                else
                {
                    element.AllowDrop = false;

                    element.DragEnter -= Element_DragOver;
                    element.DragOver -= Element_DragOver;
                    element.DragLeave -= Element_DragLeave;
                    element.Drop -= Element_Drop;

                    UpdateIsDropOver(element, false);
                }
            }
        }

        /// <summary>
        /// Like GetDraggable, but returns null when the first IDropTarget found is the dragged
        /// object itself, so an object is never dropped onto itself. The search does not go past
        /// that object to its parents.
        /// </summary>
        private static IDropTarget GetDropTarget(object data)
        {
            object target = data;

            while (target != null)
            {
                if (target is IDropTarget dropTarget)
                {
                    return dropTarget == draggable_ ? null : dropTarget;
                }

                if (target is not ICompositeObject compositeObject)
                {
                    break;
                }

                target = compositeObject.GetParent();
            }

            return null;
        }
        
        private static IDropTarget GetDropTarget(FrameworkElement element)
        {
            return GetDropTarget(element.DataContext);
        }

        /// <summary>
        /// All or nothing: null items are skipped, but any other item without a drop target makes
        /// the whole result null, and so does an empty result. For example, [a, null, b] gives two
        /// targets, while [a, c] with no target for c gives null.
        /// </summary>
        private static IDropTarget[] GetDropTargets(IEnumerable enumerable)
        {
            List<IDropTarget> dropTargets = [];
            foreach (var item in enumerable)
            {
                if (item != null)
                {
                    IDropTarget dropTarget = GetDropTarget(item);
                    if (dropTarget != null)
                    {
                        dropTargets.Add(dropTarget);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return dropTargets.Count > 0 ? dropTargets.ToArray() : null;
        }

        /// <summary>
        /// Used when the DataContext itself is no drop target. It tries the DataContext as a
        /// collection, then a group's items, and finally the ItemsControl's own items.
        /// </summary>
        private static IDropTarget[] GetDropTargets(FrameworkElement element)
        {
            object data = element.DataContext;

            if (data is IEnumerable enumerable)
            {
                return GetDropTargets(enumerable);
            }

            if (data is ICollectionView collectionView)
            {
                return GetDropTargets(collectionView);
            }

            if (data is CollectionViewGroup collectionViewGroup)
            {
                return GetDropTargets(collectionViewGroup.Items);
            }

            if (element is ItemsControl itemsControl)
            {
                return GetDropTargets(itemsControl.Items);
            }

            return null;
        }

        private static void Element_DragOver(object sender, DragEventArgs e)
        {
            // Only drags started by Element_PreviewMouseMove are handled; other drags keep
            // whatever effects WPF set.
            if (draggable_ != null)
            {
                FrameworkElement element = (FrameworkElement)sender;
                GetRecord(element).UpdateEvent(e);
                UpdateIsDropOver(element, e.Effects != DragDropEffects.None);
            }
        }

        private static void Element_DragLeave(object sender, DragEventArgs e)
        {
            UpdateIsDropOver((FrameworkElement)sender, false);
        }

        /// <summary>
        /// UpdateEvent runs again before Drop, so the modifier keys held at release choose the
        /// final DragType.
        /// </summary>
        private static void Element_Drop(object sender, DragEventArgs e)
        {
            if (draggable_ != null)
            {
                FrameworkElement element = (FrameworkElement)sender;
                DropTargetRecord record = GetRecord(element);
                record.UpdateEvent(e);
                record.Drop(draggable_);

                UpdateIsDropOver(element, false);
            }
        }
        
        /// <summary>
        /// dropCache_ exists only during DoDragDrop. Callers reach this method only while
        /// draggable_ is set, which is the same span.
        /// </summary>
        private static DropTargetRecord GetRecord(FrameworkElement element)
        {
            if (dropCache_.TryGetValue(element, out DropTargetRecord record) == false)
            {
                record = new DropTargetRecord(element);
                dropCache_.Add(element, record);
            }

            return record;
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// Per-element, per-drag state: the element's drop targets, the DragType they all accept,
        /// and the type last chosen by UpdateEvent.
        /// </summary>
        private class DropTargetRecord
        {
            private readonly IDropTarget[] targets_;

            /// <summary>
            /// True unless AllowDropThrough is set. A final target handles drag events even when it
            /// refuses the drop, which stops them from bubbling further.
            /// </summary>
            private readonly bool finalTarget_;

            private readonly DragType fiteredDragType_;
            private DragType selectedDragType_;

            public DropTargetRecord(FrameworkElement element)
            {
                // A target reached from the DataContext takes priority; only when there is none is
                // each item of a collection context treated as a target.
                IDropTarget target = GetDropTarget(element);
                if (target != null)
                {
                    targets_ = [target];
                }
                else
                {
                    targets_ = GetDropTargets(element);
                }

                finalTarget_ = GetAllowDropThrough(element) == false;

                if (targets_ != null)
                {
                    // Each target narrows the type in turn. For example, dragging Move|Bind onto
                    // three items: if the first returns Move|Bind, the mask leaves Bind, and the
                    // other two then filter Bind. The loop stops early once the type becomes None.
                    fiteredDragType_ = targets_[0].FilterDragType(draggable_, dragType_);
                    int count = targets_.Length;
                    if (count > 1)
                    {
                        //Only Bind or AddRef can be the common DragType
                        fiteredDragType_ &= DragType.AddRef | DragType.Bind;
                        
                        for (int i = 1; i < count; ++i)
                        {
                            if (fiteredDragType_ == DragType.None)
                            {
                                break;
                            }

                            fiteredDragType_ = targets_[i].FilterDragType(draggable_, fiteredDragType_);
                        }
                    }
                }
            }

            public void UpdateEvent(DragEventArgs e)
            {
                if (fiteredDragType_ == DragType.None)
                {
                    selectedDragType_ = DragType.None;
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    // Only Ctrl, Alt and Shift are considered. Alt alone or Ctrl+Shift asks for
                    // Bind, Shift alone asks for Move and Ctrl alone asks for Copy. An explicit
                    // choice applies only if the filtered type allows it.
                    DragDropKeyStates keyStates = e.KeyStates & (DragDropKeyStates.ControlKey | DragDropKeyStates.AltKey | DragDropKeyStates.ShiftKey);
                    if ((keyStates == DragDropKeyStates.AltKey || keyStates == (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey))
                        && fiteredDragType_.HasFlag(DragType.Bind))
                    {
                        selectedDragType_ = DragType.Bind;
                        e.Effects = DragDropEffects.Link;
                    }
                    else if (keyStates == DragDropKeyStates.ShiftKey && fiteredDragType_.HasFlag(DragType.Move))
                    {
                        selectedDragType_ = DragType.Move;
                        e.Effects = DragDropEffects.Move;
                    }
                    else if (keyStates == DragDropKeyStates.ControlKey && fiteredDragType_.HasFlag(DragType.Copy))
                    {
                        selectedDragType_ = DragType.Copy;
                        e.Effects = DragDropEffects.Copy;
                    }
                    else if (fiteredDragType_.HasFlag(DragType.AddRef))
                    {
                        selectedDragType_ = DragType.AddRef;
                        e.Effects = DragDropEffects.Link;
                    }
                    else if (fiteredDragType_.HasFlag(DragType.Bind))
                    {
                        selectedDragType_ = DragType.Bind;
                        e.Effects = DragDropEffects.Link;
                    }
                    else if (fiteredDragType_.HasFlag(DragType.Move))
                    {
                        selectedDragType_ = DragType.Move;
                        e.Effects = DragDropEffects.Move;
                    }
                    else
                    {
                        selectedDragType_ = DragType.Copy;
                        e.Effects = DragDropEffects.Copy;
                    }
                }

                // Leaving the event unhandled on a non-final target that refuses the drop lets the
                // routed event bubble to an outer drop element.
                e.Handled = (e.Effects != DragDropEffects.None) || finalTarget_;
            }

            public void Drop(IDraggable draggable)
            {
                // selectedDragType_ comes from the UpdateEvent call that Element_Drop makes just
                // before this one.
                if (selectedDragType_ != DragType.None)
                {
                    if (targets_.Length > 1 && dropLocks_ != null)
                    {
                        // With several targets and registered locks, every lock is taken first.
                        // All targets then receive the drop, and the scopes are disposed
                        // afterwards.
                        List<IOperationScope> operationScopes = dropLocks_.Select(dropLock => dropLock.Lock()).ToList();

                        foreach (IDropTarget target in targets_)
                        {
                            target.Drop(draggable, selectedDragType_);
                        }

                        foreach (IOperationScope operationScope in operationScopes)
                        {
                            operationScope.Dispose();
                        }
                    }
                    else
                    {
                        foreach (IDropTarget target in targets_)
                        {
                            target.Drop(draggable, selectedDragType_);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
