/*
 * A wrap panel that gives every item the same share of the available width, so items fall into a
 * column count between one and MaxColumns. Each measure pass, and each change of MaxColumns or
 * MinColumnWidth, computes a width into itemWidth_ and re-coerces ItemWidth, whose coercion
 * ignores any set value and returns that field. ItemHeight is always coerced to NaN, so rows take
 * their height from their content. With an unbounded width, as inside a horizontal scroll, the
 * item width becomes NaN and WrapPanel sizes items itself.
 */
namespace BelroTra.Views.Components
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    internal class DynamicColumnPanel : WrapPanel
    {
        /// <summary>
        /// Computed item width handed to WrapPanel through coercion; NaN means no fixed width.
        /// </summary>
        private double itemWidth_ = double.NaN;

        private const int DefaultColumns = 1;
        public static readonly DependencyProperty MaxColumnsProperty;
        public static readonly DependencyProperty MinColumnWidthProperty;

        static DynamicColumnPanel()
        {
            MaxColumnsProperty = DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(DynamicColumnPanel)
                , new FrameworkPropertyMetadata(DefaultColumns, MaxColumnsChanged));
            MinColumnWidthProperty = DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(DynamicColumnPanel)
                , new FrameworkPropertyMetadata(0.0, MinColumnWidthChanged));

            // The coercion callbacks make the panel's own values win over any ItemWidth or
            // ItemHeight set from markup or styles.
            WrapPanel.ItemWidthProperty.OverrideMetadata(typeof(DynamicColumnPanel), new FrameworkPropertyMetadata(Double.NaN, null, CoerceItemWidthValue));
            WrapPanel.ItemHeightProperty.OverrideMetadata(typeof(DynamicColumnPanel), new FrameworkPropertyMetadata(Double.NaN, null, CoerceItemHeightValue));
        }

        private static object CoerceItemWidthValue(DependencyObject d, object? baseValue)
        {
            return ((DynamicColumnPanel)d).itemWidth_;
        }

        private static object CoerceItemHeightValue(DependencyObject d, object? baseValue)
        {
            return Double.NaN;
        }

        public int MaxColumns
        {
            get { return (int)GetValue(MaxColumnsProperty); }
            set { SetValue(MaxColumnsProperty, value); }
        }
        public static void MaxColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Values below one are rejected with an ArgumentException, which also keeps the later
            // division by MaxColumns away from zero.
            if ((int)e.NewValue < DefaultColumns)
            {
                throw new ArgumentException();
            }

            var instance = (DynamicColumnPanel)d;
            // Outside a measure pass the last rendered width is used, which is zero before the
            // first layout.
            instance.CalculateItemWidth(instance.GetViewportWidth());
        }

        public double MinColumnWidth
        {
            get { return (double)GetValue(MinColumnWidthProperty); }
            set { SetValue(MinColumnWidthProperty, value); }
        }
        public static void MinColumnWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var instance = (DynamicColumnPanel)d;
            instance.CalculateItemWidth(instance.GetViewportWidth());
        }

        protected override Size MeasureOverride(Size constraint)
        {
            CalculateItemWidth(constraint.Width);
            return base.MeasureOverride(constraint);
        }


        private void CalculateItemWidth(double viewportWidth)
        {
            void SetItemWidth(double itemWidth)
            {
                // Only a changed width is stored and pushed through coercion.
                if (itemWidth != itemWidth_)
                {
                    itemWidth_ = itemWidth;
                    CoerceValue(WrapPanel.ItemWidthProperty);
                }
            }

            if (!double.IsInfinity(viewportWidth))
            {
                // given constraints turn off horizontal scrolling, we have a finite width.
                int maxCols = MaxColumns;
                double minColWidth = MinColumnWidth;
                if (minColWidth <= 0)
                {
                    // With no minimum width all MaxColumns are used; for example, a width of 600
                    // with 3 columns gives 200 per item.
                    SetItemWidth(viewportWidth / maxCols);
                }
                else
                {
                    // Example: a width of 500 with MinColumnWidth 120 gives 4 columns, which is
                    // capped to 3 when MaxColumns is 3, so items are about 166.7 wide; a width of
                    // 100 gives 0 columns, which is raised to 1.
                    int cols = (int)(viewportWidth / minColWidth);
                    if (cols < DefaultColumns)
                    {
                        cols = DefaultColumns;
                    }
                    else if (cols > maxCols)
                    {
                        cols = maxCols;
                    }
                    SetItemWidth(viewportWidth / cols);
                }
            }
            else
            {
                SetItemWidth(double.NaN);
            }
        }

        private double GetViewportWidth()
        {
            // RenderSize holds the size from the last arrange pass.
            return RenderSize.Width;
        }
    }
}
