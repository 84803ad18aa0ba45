/*
 * Lays out button views in a grid whose shape comes from the controller that owns the bound page.
 * Setting Page stores that controller and forces a new measure pass. MeasureOverride reads the
 * controller's family, button count and rotary flag into the shared column, row and rotary fields.
 * ArrangeOverride then places each child by the PagePosition of its ButtonDocument data context.
 * Arrange depends on the fields that measure fills in, so the measure pass must run first.
 */
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers;

namespace BelroTra.Views.ControllerSpecific;

internal class ButtonGrid : Panel
{
    /// <summary>
    /// AffectsMeasure makes a page change trigger MeasureOverride, which recomputes the grid shape
    /// for the new controller.
    /// </summary>
    public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
        nameof(Page), typeof(PageDocument), typeof(ButtonGrid),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, PagePropertyChanged)
    );

    private bool kcRotary_;
    private bool kcsRotary_;
    private ControllerDocument controller_;
    private int columns_, rows_;
    /// <summary>
    /// Cell width divided by cell height; 3 makes cells three times wider than tall.
    /// </summary>
    private double widthHeightRatio_;

    public ButtonGrid()
    {
    }

    public PageDocument Page
    {
        get => (PageDocument)GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    private static void PagePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var grid = (ButtonGrid)d;
        // A null page or a non-page value leaves the controller null, which measure treats as a
        // 1×1 grid.
        grid.controller_ = (e.NewValue as PageDocument)?.Controller;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        UpdateComputedValues();

        double availableWidth = constraint.Width;
        double availableHeight = constraint.Height;
        double w = availableWidth / columns_;
        double h = availableHeight / rows_;

        double whRatio = widthHeightRatio_;

        // The cell shrinks on whichever axis is too large for the ratio. For example, KD (ratio 3)
        // with two columns and four rows in 800×400 gives w=400 and h=100; 400 > 300, so w becomes
        // 300 and the grid asks for 600×400.
        if (w > whRatio * h)
        {
            w = whRatio * h;
        }
        else if (h > w / whRatio)
        {
            h = w / whRatio;
        }

        var buttonSize = new Size(w, h);

        for (int i = 0, count = InternalChildren.Count; i < count; ++i)
        {
            UIElement element = InternalChildren[i];
            element.Measure(buttonSize);
            _ = element.DesiredSize;
        }

        // The desired size is the clamped cell size times the grid, so it can be smaller than the
        // constraint on one axis.
        return new Size(w * columns_, h * rows_);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // Cells are sized from the final arrange size, not from the clamped measure size.
        double w = arrangeSize.Width / columns_;
        double h = arrangeSize.Height / rows_;

        var elementRect = new Rect(0, 0, w, h);

        foreach (UIElement element in InternalChildren)
        {
            if (element.Visibility != Visibility.Collapsed &&
                element is FrameworkElement button &&
                button.DataContext is ButtonDocument buttonDoc)
            {
                int pos = buttonDoc.PagePosition;
                double x, y;
                if (kcRotary_)
                {
                    if (buttonDoc is not RotaryButtonBase)
                    {
                        // With a KC rotary, the last column is kept for the rotary control, so
                        // buttons wrap over columns_ - 1. For example, with five columns, position
                        // 5 goes to x=1, y=1 (integer division).
                        x = pos % (columns_ - 1);
                        y = pos / (columns_ - 1);
                    }
                    else
                    {
                        x = columns_ - 1;
                        // The rotary sits in the last column, half a cell down, which centres it
                        // across the two rows.
                        y = 0.5;
                    }
                }
                else if (kcsRotary_)
                {
                    if (buttonDoc is not RotaryButtonBase)
                    {
                        x = pos % columns_;
                        // With a KCS rotary, the top row is kept for the rotary control, so
                        // buttons start one row lower.
                        y = pos / columns_ + 1;
                    }
                    else
                    {
                        // The rotary sits in the top row, half a cell across, which centres it
                        // over the two columns.
                        x = 0.5;
                        y = 0;
                    }
                }
                else
                {
                    x = pos % columns_;
                    y = pos / columns_;
                }

                x *= w;
                y *= h;

                element.Arrange(new Rect(x, y, w, h));
                continue;
            }

            // Children that are collapsed or have no ButtonDocument context are all given the
            // first cell at the origin.
            element.Arrange(elementRect);
        }

        return arrangeSize;
    }

    private void UpdateComputedValues()
    {
        if (controller_ is null)
        {
            // With no controller the grid is a single cell, which keeps the divisions in measure
            // and arrange away from zero.
            columns_ = rows_ = 1;
            return;
        }
        var desc = controller_.ControllerDesc;
        switch (desc.Family)
        {
            case Scripting.Controllers.ControllerFamily.KC:
                // KC has two rows with half the buttons in each. An eight-button controller with a
                // rotary gets 4 + 1 = 5 columns.
                columns_ = desc.ButtonCount / 2;
                rows_ = 2;
                kcRotary_ = desc.Rotary;
                kcsRotary_ = false;
                if (kcRotary_) columns_++;
                widthHeightRatio_ = 1;
                break;

            case Scripting.Controllers.ControllerFamily.KCS:
                columns_ = 2;
                // KCS is the transposed layout: two columns, half the buttons per row, and an
                // extra top row when there is a rotary.
                rows_ = desc.ButtonCount / 2;
                kcRotary_ = false;
                kcsRotary_ = desc.Rotary;
                if (kcsRotary_) rows_++;
                widthHeightRatio_ = 1;
                break;

            case Scripting.Controllers.ControllerFamily.KD:
                columns_ = 2;
                rows_ = desc.ButtonCount / 2;
                kcRotary_ = false;
                kcsRotary_ = false;
                widthHeightRatio_ = 3;
                break;

            default:
                // Any controller family other than KC, KCS or KD throws during measure.
                throw new System.NotImplementedException();
        }
    }
}
