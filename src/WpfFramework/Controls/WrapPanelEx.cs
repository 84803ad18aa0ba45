using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace WpfFramework.Controls;

/// <summary>
/// Enhanched WrapPanel
/// </summary>
internal class WrapPanelEx : WrapPanel {
  /// <summary>
  /// Subscription to the parent scroll viewer is made on Loaded and dropped on Unloaded, so a panel
  /// that leaves the tree does not keep receiving scroll events.
  /// </summary>
  public WrapPanelEx() {
    Loaded += WrapPanelEx_Loaded;
    Unloaded += WrapPanelEx_Unloaded;
  }

  private ScrollViewer? parentScrollViewer_;

  private void WrapPanelEx_Loaded(object sender, RoutedEventArgs e) {
    // Only the nearest ScrollViewer above the panel is used; if none exists, measuring falls back
    // to the plain available size.
    parentScrollViewer_ = FindAncestor<ScrollViewer>(this);
    if (parentScrollViewer_ != null) {
      parentScrollViewer_.ScrollChanged += ParentScrollViewer_ScrollChanged;
      // The viewport was unknown during any earlier measure, so lines must be recomputed once it
      // is available.
      InvalidateMeasure();
    }
  }

  private void WrapPanelEx_Unloaded(object sender, RoutedEventArgs e) {
    if (parentScrollViewer_ != null) {
      parentScrollViewer_.ScrollChanged -= ParentScrollViewer_ScrollChanged;
      parentScrollViewer_ = null;
    }
  }

  /// <summary>
  /// Only a viewport size change along the wrapping direction can move line breaks; pure scroll
  /// offset changes are ignored.
  /// </summary>
  private void ParentScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e) {

    // In horizontal orientation lines wrap at the viewport width, so invalidate measure on any width change
    if (Orientation == Orientation.Horizontal) {
      if (e.ViewportWidthChange != 0) {
        InvalidateMeasure();
      }
    }

    // In vertical orientation lines wrap at the viewport height, so invalidate measure on any height change
    else if (e.ViewportHeightChange != 0) {
      InvalidateMeasure();
    }
  }


  /// <summary>
  /// Walks visual parents only and returns null at the root; the panel itself is never returned.
  /// </summary>
  private static T? FindAncestor<T>(DependencyObject dependencyObject)
      where T : DependencyObject {

    DependencyObject? parent = VisualTreeHelper.GetParent(dependencyObject);
    if (parent == null) {
      return null;
    }
    return parent as T ?? FindAncestor<T>(parent);
  }

  public Size ItemSpacing {
    get => (Size)GetValue(ItemSpacingProperty);
    set => SetValue(ItemSpacingProperty, value);
  }

  public static readonly DependencyProperty ItemSpacingProperty =
      DependencyProperty.Register(nameof(ItemSpacing), typeof(Size), typeof(WrapPanelEx), new FrameworkPropertyMetadata(
          new Size(0, 0),
          FrameworkPropertyMetadataOptions.AffectsMeasure,
          OnItemSpacingChanged));

  private static void OnItemSpacingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
  }

  /// <summary>
  /// The wrap limit is clamped to the scroll viewer's viewport, because inside a ScrollViewer the
  /// available size along the scrolling axis can be infinite. Example: available width infinite and
  /// viewport 300 give a 300 wide wrap limit.
  /// </summary>
  protected override Size MeasureOverride(Size availableSize) {
    bool isHorizontal = Orientation == Orientation.Horizontal;

    UVSize curLineSize;
    UVSize panelSize;
    UVSize uvAvailableSize = parentScrollViewer_ == null
        ? new UVSize(Orientation, availableSize.Width, availableSize.Height)
        : isHorizontal
        ? new UVSize(Orientation, Math.Min(availableSize.Width, parentScrollViewer_.ViewportWidth), availableSize.Height)
        : new UVSize(Orientation, availableSize.Width, Math.Min(availableSize.Height, parentScrollViewer_.ViewportHeight));
    double itemWidth = ItemWidth;
    double itemHeight = ItemHeight;
    bool itemWidthSet = !IsNaN(itemWidth);
    bool itemHeightSet = !IsNaN(itemHeight);

    Size childConstraint = new(
        itemWidthSet ? itemWidth : availableSize.Width,
        itemHeightSet ? itemHeight : availableSize.Height);

    // U is the axis items flow along and V is the axis lines stack along, so the spacing pair is
    // swapped for vertical orientation.
    double uSpacing = Orientation == Orientation.Horizontal ? ItemSpacing.Width : ItemSpacing.Height;
    double vSpacing = Orientation == Orientation.Horizontal ? ItemSpacing.Height : ItemSpacing.Width;
    curLineSize = new UVSize(Orientation);
    panelSize = new UVSize(Orientation);

    UIElementCollection children = InternalChildren;
    // The first non-null child opens the first line without leading spacing, so i carries on into
    // the second loop from the next child.
    int i = 0;
    for (int count = children.Count; i < count; ++i) {
      var child = children[i];

      // Flow passes its own constrint (i.e. childConstraint) when measuring
      // desiredSize.  If the height of a child is not set and virtualizing
      // panel such as VirtualizingStackPanel won't create containers that
      // can fit into childConstraint.Height.  Because of this, a child may
      // return with desiredSize.Height == 0.  Instead, pass its own constraint
      // when measuring the UIElement.

      if (child != null) {
        child.Measure(childConstraint);
        UVSize sz = new(Orientation,
            itemWidthSet ? itemWidth : child.DesiredSize.Width,
            itemHeightSet ? itemHeight : child.DesiredSize.Height);

        curLineSize = sz;
        ++i;
        break;
      }
    }

    for (int count = children.Count; i < count; ++i) {
      var child = children[i];
      if (child == null) {
        continue;
      }

      child.Measure(childConstraint);
      UVSize sz = new(Orientation,
          itemWidthSet ? itemWidth : child.DesiredSize.Width,
          itemHeightSet ? itemHeight : child.DesiredSize.Height);

      // We can go on the current line and do not exceed the available width
      if ((curLineSize.U + uSpacing + sz.U) <= uvAvailableSize.U) {
        // StackPanel has seperate Measure() and Arrange() passes.
        // WrapPanel does not and this created complications therein
        // to try and keep track of the number of children on the current
        // Line. In addition to keeping the logic duplicated between
        // these two passes, it is also differentiated in its behavior
        // for infinity which makes things more complicated still
        //
        // Now, WrapPanel measures (not arranges) each child
        // one time only with unbounded sizing in the constraint
        // dimension. This enables it to make the best decision
        // about whether the child fits on the current line or
        // not. Prior to this, every panel had to implement its
        // own infinity checking on layout because MeasureOverride
        // was not required to handle Infinity. Now that we
        // updated the Measure pass contract, this is the
        // correct way for a panel to get the optimal size
        curLineSize.U += uSpacing + sz.U;
        curLineSize.V = Math.Max(sz.V, curLineSize.V);
      } else {
        //The CanHorizontallyScroll property and MeasureCore really weird behavior when use scroll.
        //I added the panelSize.U = Math.Max(curLineSize.U, panelSize.U); a sentence initialization backed up. Below is the Line feed
        panelSize.U = Math.Max(curLineSize.U, panelSize.U);
        // Spacing is added only between lines, which is why the last line below adds no vSpacing.
        panelSize.V += vSpacing + curLineSize.V;
        curLineSize = sz;
      }
    }

    // The last line is never closed inside the loop, so it is folded into the panel size here;
    // with no children both sizes stay 0.
    panelSize.U = Math.Max(curLineSize.U, panelSize.U);
    panelSize.V += curLineSize.V;

    return new Size(panelSize.Width, panelSize.Height);
  }

  /// <summary>
  /// Line breaks must match the measure pass decisions, but here they use finalSize rather than the
  /// viewport clamp, so an arrange size different from the measured one can wrap differently.
  /// </summary>
  protected override Size ArrangeOverride(Size finalSize) {
    bool isHorizontal = Orientation == Orientation.Horizontal;

    // Record these values as they end up being different in the arrange pass.
    double finalU = isHorizontal ? finalSize.Width : finalSize.Height;

    double itemWidth = ItemWidth;
    bool itemWidthSet = !IsNaN(itemWidth);

    double itemHeight = ItemHeight;
    bool itemHeightSet = !IsNaN(itemHeight);

    double itemU = isHorizontal ? itemWidth : itemHeight;
    bool itemUSet = isHorizontal ? itemWidthSet : itemHeightSet;

    double uSpacing = isHorizontal ? ItemSpacing.Width : ItemSpacing.Height;
    double vSpacing = isHorizontal ? ItemSpacing.Height : ItemSpacing.Width;

    UVSize curLineSize = new(Orientation);

    double vOffset = 0;
    UIElementCollection children = InternalChildren;

    // Arranges children [beginJ, endJ) on one line; every child gets the full line height vSize,
    // and its U size is ItemWidth or ItemHeight when set, otherwise its desired size.
    void ArrangeLine(int beginJ, int endJ, double vOrigin, double vSize) {
      double uOffset = 0;
      for (int j = beginJ; j < endJ; ++j) {
        var child = children[j];

        if (child != null) {
          UVSize sz = new(Orientation, child.DesiredSize.Width, child.DesiredSize.Height);
          double arrangeW = itemUSet ? itemU : sz.U;

          child.Arrange(new Rect(
              isHorizontal ? uOffset : vOrigin,
              isHorizontal ? vOrigin : uOffset,
              isHorizontal ? arrangeW : vSize,
              isHorizontal ? vSize : arrangeW));
          // Advancing uOffset to render items next to each other even if infinity is passed by parent, e.g. parent is StackPanel
          uOffset += arrangeW + uSpacing;
        }
      }
    }

    int firstInLine = 0;
    int i = 0;
    for (int count = children.Count; i < count; ++i) {
      var child = children[i];

      // See comment in MeasureOverride
      if (child != null) {
        UVSize sz = new(Orientation,
            itemWidthSet ? itemWidth : child.DesiredSize.Width,
            itemHeightSet ? itemHeight : child.DesiredSize.Height);
        curLineSize = sz;
        ++i;
        break;
      }
    }

    for (int count = children.Count; i < count; ++i) {
      var child = children[i];
      if (child == null) {
        continue;
      }

      UVSize sz = new(Orientation,
          itemWidthSet ? itemWidth : child.DesiredSize.Width,
          itemHeightSet ? itemHeight : child.DesiredSize.Height);

      if ((curLineSize.U + uSpacing + sz.U) <= finalU) {
        curLineSize.U += uSpacing + sz.U;
        curLineSize.V = Math.Max(sz.V, curLineSize.V);
      } else {
        // finalU less than requested, do new line.
        //
        // Note: this line can never have only one child. if the child
        // could not fit, we would have taken the first clause on this if.
        // This means we always have the space request to both fit and
        // exceed the available space -- only thing we don't know yet is V.
        ArrangeLine(firstInLine, i, vOffset, curLineSize.V);
        firstInLine = i;
        vOffset += vSpacing + curLineSize.V;

        curLineSize = sz;
      }
    }

    // Arrange the last line, if any
    ArrangeLine(firstInLine, i, vOffset, curLineSize.V);

    return finalSize;
  }

  /// <summary>
  /// Checks the bit pattern for NaN: all exponent bits are set and the mantissa is non-zero. An
  /// infinity has a zero mantissa and is not treated as NaN.
  /// </summary>
  static bool IsNaN(double value) {
    NanUnion t = new() { DoubleValue = value };
    ulong exp = t.UintValue & 0xfff0000000000000;
    ulong man = t.UintValue & 0x000fffffffffffff;
    return (exp == 0x7ff0000000000000 || exp == 0xfff0000000000000) && (man != 0);
  }
  /// <summary>
  /// Maps Width and Height onto the flow axis U and the stacking axis V for the given orientation,
  /// so the layout code is written once for both orientations.
  /// </summary>
  struct UVSize {
    public UVSize(Orientation orientation, double width, double height) {
      orientation_ = orientation;
      U = V = 0.0;
      Width = width;
      Height = height;
    }

    public UVSize(Orientation orientation) {
      orientation_ = orientation;
      U = V = 0.0;
    }

    public double Width {
      get => orientation_ == Orientation.Horizontal ? U : V;
      set {
        if (orientation_ == Orientation.Horizontal) {
          U = value;
        } else {
          V = value;
        }
      }
    }

    public double Height {
      get => orientation_ == Orientation.Horizontal ? V : U;
      set {
        if (orientation_ == Orientation.Horizontal) {
          V = value;
        } else {
          U = value;
        }
      }
    }

    readonly Orientation orientation_;
    public double U;
    public double V;
  }

  /// <summary>
  /// Both fields share offset 0, so the ulong reads the raw bits of the double.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
  struct NanUnion {
    [FieldOffset(0)]
    internal double DoubleValue;

    [FieldOffset(0)]
    internal ulong UintValue;
  }
}
