/*
 * Code-behind for the controller editor. Its bound DataContext is cast to ControllerDocument. The
 * layout is split into a top and bottom row, each with a left and right column, through six
 * star-sized GridLength dependency properties. These are loaded from the solution Options whenever
 * a ControllerDocument becomes the DataContext, and every later change is written back to the same
 * Options. Selection and click handlers for controllers, pages, modules, event handlers and
 * buttons route the chosen item through Solution.BringToFront. A flag-guarded focus handler opens
 * and closes a combo box's drop-down once, then restores keyboard focus to it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views;

/// <summary>
/// Interaction logic for ControllerEditor.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(IViewModelView), ClientTypes = new[] { typeof(KDController), 
                                                                          typeof(KCController),
                                                                          typeof(KCSController)})]
internal partial class ControllerEditor : UserControlEx, IViewModelView
{
    // Set by any mouse press and by the first keyboard focus handled below, and cleared nowhere in
    // this class. After that, the drop-down open-close step no longer runs for this editor
    // instance.
    private bool ignoreGotKeyboardFocus_;
    //---------------------------------------------------------------------------------
    public static readonly DependencyProperty TopHeightProperty =
        DependencyProperty.Register(nameof(TopHeight), typeof(GridLength), typeof(ControllerEditor),
                                    new FrameworkPropertyMetadata(new GridLength(2.0,
                                                                                 GridUnitType.Star),
                                                                  OnTopHeightChanged));
    
    public static readonly DependencyProperty BottomHeightProperty =
        DependencyProperty.Register(nameof(BottomHeight), typeof(GridLength), typeof(ControllerEditor),
                                    new FrameworkPropertyMetadata(new GridLength(1.0,
                                                                                 GridUnitType.Star),
                                                                  OnBottomHeightChanged));
    
    public static readonly DependencyProperty TopLeftWidthProperty =
        DependencyProperty.Register(nameof(TopLeftWidth), typeof(GridLength), typeof(ControllerEditor),
                                    new FrameworkPropertyMetadata(new GridLength(1.5,
                                                                                 GridUnitType.Star),
                                                                  OnTopLeftWidthChanged));
    
    public static readonly DependencyProperty TopRightWidthProperty =
        DependencyProperty.Register(nameof(TopRightWidth), typeof(GridLength), typeof(ControllerEditor),
                                    new FrameworkPropertyMetadata(new GridLength(1.0,
                                                                                 GridUnitType.Star),
                                                                  OnTopRightWidthChanged));
    
    public static readonly DependencyProperty BottomLeftWidthProperty =
        DependencyProperty.Register(nameof(BottomLeftWidth), typeof(GridLength), typeof(ControllerEditor),
                                    new FrameworkPropertyMetadata(new GridLength(1.0,
                                                                                 GridUnitType.Star),
                                                                  OnBottomLeftWidthChanged));
    
    public static readonly DependencyProperty BottomRightWidthProperty =
        DependencyProperty.Register(nameof(BottomRightWidth), typeof(GridLength), typeof(ControllerEditor),
                                    new FrameworkPropertyMetadata(new GridLength(1.0,
                                                                                 GridUnitType.Star),
                                                                  OnBottomRightWidthChanged));
    //---------------------------------------------------------------------------------
    public ControllerEditor()
    {
        this.InitializeComponent();
    }

    //---------------------------------------------------------------------------------
    private void EventHandlers_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        this.ignoreGotKeyboardFocus_ = true;
    }

    // Runs only when focus arrives without a preceding mouse press, for example by tabbing into
    // the combo box.
    private void EventHandlers_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (this.ignoreGotKeyboardFocus_)
            return;
        this.ignoreGotKeyboardFocus_ = true;
        // The cast requires this handler to be attached only to ComboBox elements.
        var comboBox = (ComboBox)sender;

        // Toggling the drop-down open and shut can move focus. The refocus is therefore queued on
        // the dispatcher, so it runs after this handler returns.
        comboBox.IsDropDownOpen = true;
        comboBox.IsDropDownOpen = false;
        this.Dispatcher.BeginInvoke(() =>
        {
            comboBox.Focus();
            Keyboard.Focus(comboBox);
        });
    }
    //--------------------------------------------------------------
    private SolutionDocument Solution => ((ControllerDocument)this.DataContext).Solution;
    private ControllerDocument Controller => (ControllerDocument)this.DataContext;
    
    protected override void OnDataContextChanged(object newValue, object oldValue, bool newValueDisconnected)
    {
        // Any other context, or a disconnected one, leaves the current layout and the stored
        // Options untouched.
        if (newValueDisconnected || newValue is not ControllerDocument controller)
            return;

        OptionsViewModel options = controller.Solution.Options;
        double topHeight = options.EditorTopHeight;
        double bottomHeight = options.EditorBottomHeight;
        // NaN marks an unset value. Each pair is applied only when both halves are set, so a
        // half-stored pair keeps the defaults for both. For example, stored values 3 and 1 give
        // the top row three quarters of the height.
        if (!double.IsNaN(topHeight) && !double.IsNaN(bottomHeight))
        {
            // Setting the property fires the change callback, which writes the same number back to
            // Options. A value equal to the current one raises no callback.
            this.TopHeight = new GridLength(topHeight, GridUnitType.Star);
            this.BottomHeight = new GridLength(bottomHeight, GridUnitType.Star);
        }

        double topLeftWidth = options.EditorTopLeftWidth;
        double topRightWidth = options.EditorTopRightWidth;
        if (!double.IsNaN(topLeftWidth) && !double.IsNaN(topRightWidth))
        {
            this.TopLeftWidth = new GridLength(topLeftWidth, GridUnitType.Star);
            this.TopRightWidth = new GridLength(topRightWidth, GridUnitType.Star);
        }

        double bottomLeftWidth = options.EditorBottomLeftWidth;
        double bottomRightWidth = options.EditorBottomRightWidth;
        if (!double.IsNaN(bottomLeftWidth) && !double.IsNaN(bottomRightWidth))
        {
            this.BottomLeftWidth = new GridLength(bottomLeftWidth, GridUnitType.Star);
            this.BottomRightWidth = new GridLength(bottomRightWidth, GridUnitType.Star);
        }
    }
    //--------------------------------------------------------------
    public GridLength TopHeight
    {
        get => (GridLength)this.GetValue(TopHeightProperty);
        set => this.SetValue(TopHeightProperty, value);
    }
    // Registered only on ControllerEditor, so the cast always holds. It forwards to the instance
    // method.
    private static void OnTopHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ControllerEditor)d).OnTopHeightChanged(e);
    }
    private void OnTopHeightChanged(DependencyPropertyChangedEventArgs e)
    {
        GridLength newValue = (GridLength)e.NewValue;
        // Options keep only the number and reload it as star units. A pixel or Auto length would
        // come back with a different meaning, so any non-star value is rejected here. For example,
        // 200 pixels would reload as 200*.
        if (newValue.GridUnitType != GridUnitType.Star)
            throw new NotSupportedException();

        // Reading Solution casts the DataContext, so this requires a ControllerDocument to be
        // bound when the property changes.
        this.Solution.Options.EditorTopHeight = newValue.Value;
    }
    
    public GridLength BottomHeight
    {
        get => (GridLength)this.GetValue(BottomHeightProperty);
        set => this.SetValue(BottomHeightProperty, value);
    }
    private static void OnBottomHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ControllerEditor)d).OnBottomHeightChanged(e);
    }
    private void OnBottomHeightChanged(DependencyPropertyChangedEventArgs e)
    {
        GridLength newValue = (GridLength)e.NewValue;
        // Same star-only rule as the top height. Together with the top height, this value forms
        // the row ratio.
        if (newValue.GridUnitType != GridUnitType.Star)
            throw new NotSupportedException();

        this.Solution.Options.EditorBottomHeight = newValue.Value;
    }
    //--------------------------------------------------------------
    public GridLength TopLeftWidth
    {
        get => (GridLength)this.GetValue(TopLeftWidthProperty);
        set => this.SetValue(TopLeftWidthProperty, value);
    }
    private static void OnTopLeftWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ControllerEditor)d).OnTopLeftWidthChanged(e);
    }
    private void OnTopLeftWidthChanged(DependencyPropertyChangedEventArgs e)
    {
        GridLength newValue = (GridLength)e.NewValue;
        // Only star lengths are accepted, because the value is stored as a bare number.
        if (newValue.GridUnitType != GridUnitType.Star)
            throw new NotSupportedException();

        // Paired with EditorTopRightWidth. Both must be non-NaN for the pair to be restored in
        // OnDataContextChanged.
        this.Solution.Options.EditorTopLeftWidth = newValue.Value;
    }
    
    public GridLength TopRightWidth
    {
        get => (GridLength)this.GetValue(TopRightWidthProperty);
        set => this.SetValue(TopRightWidthProperty, value);
    }
    private static void OnTopRightWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ControllerEditor)d).OnTopRightWidthChanged(e);
    }
    private void OnTopRightWidthChanged(DependencyPropertyChangedEventArgs e)
    {
        GridLength newValue = (GridLength)e.NewValue;
        // Rejects non-star lengths so the stored number reloads unchanged in meaning.
        if (newValue.GridUnitType != GridUnitType.Star)
            throw new NotSupportedException();

        this.Solution.Options.EditorTopRightWidth = newValue.Value;
    }
    //--------------------------------------------------------------
    public GridLength BottomLeftWidth
    {
        get => (GridLength)this.GetValue(BottomLeftWidthProperty);
        set => this.SetValue(BottomLeftWidthProperty, value);
    }
    private static void OnBottomLeftWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ControllerEditor)d).OnBottomLeftWidthChanged(e);
    }
    private void OnBottomLeftWidthChanged(DependencyPropertyChangedEventArgs e)
    {
        GridLength newValue = (GridLength)e.NewValue;
        // Star-only, like the other five layout properties.
        if (newValue.GridUnitType != GridUnitType.Star)
            throw new NotSupportedException();

        // Paired with EditorBottomRightWidth to set the bottom row's column ratio.
        this.Solution.Options.EditorBottomLeftWidth = newValue.Value;
    }
    
    public GridLength BottomRightWidth
    {
        get => (GridLength)this.GetValue(BottomRightWidthProperty);
        set => this.SetValue(BottomRightWidthProperty, value);
    }
    private static void OnBottomRightWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ControllerEditor)d).OnBottomRightWidthChanged(e);
    }
    private void OnBottomRightWidthChanged(DependencyPropertyChangedEventArgs e)
    {
        GridLength newValue = (GridLength)e.NewValue;
        // Star-only check before the value is persisted.
        if (newValue.GridUnitType != GridUnitType.Star)
            throw new NotSupportedException();

        this.Solution.Options.EditorBottomRightWidth = newValue.Value;
    }
    //---------------------------------------------------------------------------------
    private void Controllers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        e.Handled = true;
        // AddedItems is empty when the selection is only cleared, so there is nothing to bring
        // forward.
        if (e.AddedItems.Count == 0)
            return;

        var controller = (ControllerDocument)e.AddedItems[0];
        // A controller that is already selected is skipped, so reselecting the current item does
        // nothing.
        if (controller.IsSelected)
            return;

        this.Solution.BringToFront(controller);
    }

    private void Pages_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        e.Handled = true;
        if (e.AddedItems.Count == 0)
            return;

        // The page itself is not passed on. Its button container's selected button is brought to
        // front instead, and nothing happens if the page has none.
        var page = (PageDocument)e.AddedItems[0];
        if (page.IsSelected)
            return;

        ButtonDocument button = page.ButtonContainer.SelectedChild;
        if (button is null)
            return;
        this.Solution.BringToFront(button);
    }
    
    private void ModuleOuterContainer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        e.Handled = true;
        if (e.AddedItems.Count == 0)
            return;
        if (e.AddedItems[0] is not INode node)
            return;
        // Only nodes belonging to this controller's modules or module containers are handled.
        if (!this.Controller.ModuleContainersOrModules.Contains(node))
            return;
        // Skips the node already selected in the outer container.
        if (ReferenceEquals(node, this.Controller.ModuleOuterContainer.SelectedChild))
            return;

        // A section node is replaced by its own selected child, falling back to the node when that
        // child is null. For example, picking a section whose selected child is module M brings M
        // to front.
        INode nodeToSelect = ((node as ISectionNode)?.SelectedChild ?? node);
        this.Solution.BringToFront(nodeToSelect ?? node);
    }
    
    private void EventHandlers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        e.Handled = true;
        if (e.AddedItems.Count == 0)
            return;
        // List items are EventHandlerItem wrappers, so the event handler document is unwrapped
        // before comparing with the current selection.
        if (e.AddedItems[0] is not EventHandlerSelectorList.EventHandlerItem eventHandlerItem)
            return;
        EventHandlerDocument eventHandler = eventHandlerItem.EventHandler;
        if (ReferenceEquals(eventHandler, this.Controller.SelectedEventHandler))
            return;
        
        this.Solution.BringToFront(eventHandler);
    }
    
    private void AddController_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The task from CreateChildAsync is not awaited, so this handler returns before creation
        // finishes.
        this.Solution.ControllerContainer.CreateChildAsync();
    }

    private void AddPage_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Adds a page to the controller bound to this editor, not to the solution.
        this.Controller.PageContainer.CreateChild();
    }
    
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The element that raised the click must carry a ButtonDocument as its DataContext.
        var buttonDocument = (ButtonDocument)((FrameworkElement)e.OriginalSource).DataContext;
        // The first click on an unselected button only selects it through BringToFront. A click on
        // a button that is already selected runs OnClick.
        if(!buttonDocument.IsSelected)
            this.Solution.BringToFront(buttonDocument);
        else
            buttonDocument.OnClick();
    }
}
