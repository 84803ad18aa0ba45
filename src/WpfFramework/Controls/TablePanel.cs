/*
 * Lays out children as a table whose columns come from a comma-separated definition string. Cells
 * fill left to right and wrap to a new row after the last column. ParseColumnsDefinition turns the
 * string into Column objects and star and fixed totals. MeasureOverride sets column widths, builds
 * per-column constraints and walks the children in Measure, sometimes twice so star columns can
 * give room to auto columns; ArrangeChildren repeats the same walk to place them. Column widths
 * are shared mutable state: nested ChildPanels lay out their children against the same columns, so
 * their cells line up with the outer table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Controls.Helpers;
using WpfFramework.Utilities;

namespace WpfFramework.Controls
{
    class TablePanel : Panel
    {
        /// <summary>
        /// Row-spanning panel whose children are laid out against the nearest TablePanel ancestor's
        /// columns, so its cells align with the table. With no such ancestor, it places every child
        /// at its own desired size at the origin.
        /// </summary>
        public class ChildPanel : Panel
        {
            public ChildPanel()
            {
            }

            /// <summary>
            /// Searches the visual tree upward, so it yields null until this panel sits beneath a
            /// TablePanel.
            /// </summary>
            TablePanel GetParent()
            {
                return ControlHelper.FindVisualAncestor<TablePanel>(this);
            }

            protected override Size MeasureOverride(Size totalConstraint)
            {
                var parent = GetParent();
                if (parent != null)
                {
                    // Uses the parent's column state and DynamicStarWidthActive as they stand
                    // during the parent's current measure pass, and the parent's Measure may widen
                    // the shared columns, which the parent then sees.
                    parent.CreateColumnConstraints(out var columnConstraints);
                    return parent.Measure(InternalChildren, totalConstraint, columnConstraints);
                }
                else
                {
                    // The size is the largest child width and the largest child height, because
                    // every child is arranged at the same origin.
                    var tableHeight = 0.0;
                    var tableWidth = 0.0;

                    foreach (UIElement child in InternalChildren)
                    {
                        if (child == null) continue;

                        child.Measure(totalConstraint);
                        var childSize = child.DesiredSize;
                        if (childSize.Width > tableWidth) { tableWidth = childSize.Width; }
                        if (childSize.Height > tableHeight) { tableHeight = childSize.Height; }
                    }

                    return new Size(tableWidth, tableHeight);
                }
            }

            protected override Size ArrangeOverride(Size arrangeSize)
            {
                var parent = GetParent();
                if (parent != null)
                {
                    // Positions are relative to this panel and use the parent's current column
                    // widths; the full arrangeSize is reported regardless of content.
                    parent.ArrangeChildren(InternalChildren);
                    return arrangeSize;
                }
                else
                {
                    var origin = new Point(0, 0);

                    foreach (UIElement child in InternalChildren)
                    {
                        if (child == null) continue;
                        child.Arrange(new Rect(origin, child.DesiredSize));
                    }

                    return arrangeSize;
                }
            }
        }

        /// <summary>
        /// Auto sizes to content, Star takes a share of the leftover width, Pixel is a fixed width,
        /// and Empty is a fixed-width gap that never receives a child.
        /// </summary>
        enum ColumnSizeUnit
        {
            Auto,
            Star,
            Pixel,
            Empty
        }

        /// <summary>
        /// Size and SizeUnit are fixed at parse time; Width is the current layout width, which
        /// measure passes overwrite and grow.
        /// </summary>
        class Column
        {
            /// <summary>
            /// For Auto columns only; Size stays 0 and the other constructor rejects Auto.
            /// </summary>
            public Column(ColumnSizeUnit unit)
            {
                if (unit != ColumnSizeUnit.Auto)
                {
                    throw new ArgumentException(StringTable.INVALID_ARGUMENT, nameof(unit));
                }

                Size = 0;
                SizeUnit = ColumnSizeUnit.Auto;
            }

            public Column(double size, ColumnSizeUnit unit)
            {
                if (unit == ColumnSizeUnit.Auto)
                {
                    throw new ArgumentException(StringTable.INVALID_ARGUMENT, nameof(unit));
                }

                // The size must be finite and positive. Validated definitions yield only positive
                // integers or 1 for a bare '*', so parsed input never reaches this throw.
                if ((size <= 0) || double.IsPositiveInfinity(size) || double.IsNaN(size))
                {
                    throw new ArgumentOutOfRangeException(nameof(size));
                }

                Size = size;
                SizeUnit = unit;
            }

            public readonly double Size;
            public readonly ColumnSizeUnit SizeUnit;
            /// <summary>
            /// Reset at the start of each TablePanel measure and raised whenever a child is wider.
            /// </summary>
            public double Width;
        }

        private const Orientation DefaultOrientation = Orientation.Vertical;
        private const string DefaultColumnsDefinition = "*,*";

        /// <summary>
        /// Accepts comma-separated entries: 'auto' in any case, '*', a positive integer, or an
        /// integer followed by '*' or '-'. Gaps of the form 'N-' may lead, trail or sit in the
        /// middle, but at least one real column is required, so the Empty-skipping loops in Measure
        /// and ArrangeChildren always end. Zero, decimals and spaces are rejected.
        /// </summary>
        private static readonly Regex ColumnsDefinitionRegex = new Regex(
            @"^([1-9][0-9]*\-\,)*(auto|\*|[1-9][0-9]*\*?)(,(auto|\*|[1-9][0-9]*[\*\-]?))*(\,[1-9][0-9]*\-)*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The validation callback admits only Vertical, so the property system rejects any other
        /// orientation.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(TablePanel),
                new FrameworkPropertyMetadata(DefaultOrientation,
                    FrameworkPropertyMetadataOptions.AffectsMeasure), ValidateOrientation);

        static bool ValidateOrientation(object @object)
        {
            return (Orientation)@object == Orientation.Vertical;
        }

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Strings that fail ValidateColumnsDefinition are rejected before the changed callback
        /// runs, so only matching strings are parsed from there.
        /// </summary>
        public static readonly DependencyProperty ColumnsDefinitionProperty =
            DependencyProperty.Register("ColumnsDefinition", typeof(string), typeof(TablePanel),
                new FrameworkPropertyMetadata(
                    DefaultColumnsDefinition,
                    FrameworkPropertyMetadataOptions.AffectsMeasure,
                    ColumnsDefinitionChanged), ValidateColumnsDefinition);

        public string ColumnsDefinition
        {
            get { return (string)GetValue(ColumnsDefinitionProperty); }
            set { SetValue(ColumnsDefinitionProperty, value); }
        }

        static bool ValidateColumnsDefinition(object @object)
        {
            return ColumnsDefinitionRegex.IsMatch((string)@object);
        }

        /// <summary>
        /// Rebuilds Columns and the totals on every change; AffectsMeasure then triggers a new
        /// measure that uses them.
        /// </summary>
        static void ColumnsDefinitionChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            ((TablePanel)d).ParseColumnsDefinition((string)e.NewValue);
        }

        /// <summary>
        /// The changed callback does not run for the default value, so the default "*,*" is parsed
        /// here to make Columns non-null before the first measure.
        /// </summary>
        public TablePanel()
        {
            ParseColumnsDefinition(ColumnsDefinition);
        }

        /// <summary>
        /// Replaced whole by each parse, while the Width of each Column inside it is mutated during
        /// layout.
        /// </summary>
        private Column[] Columns { get; set; }

        /// <summary>
        /// Sum of star weights, for example 3 for "*,2*". Zero turns off star sharing in
        /// MeasureOverride.
        /// </summary>
        private double TotalStarSize { get; set; }

        /// <summary>
        /// Sum of Pixel and Empty sizes, subtracted from the available width before star shares are
        /// computed.
        /// </summary>
        private double TotalFixedSize { get; set; }

        private void ParseColumnsDefinition(string definition)
        {
            if (!ValidateColumnsDefinition(definition))
            {
                throw new ArgumentException(StringTable.INVALID_ARGUMENT);
            }

            string[] columnDefs = definition.Split(',');
            Column[] columns = new Column[columnDefs.Length];

            var totalStarSize = 0.0;
            var totalFixedSize = 0.0;

            for (int i = 0, count = columnDefs.Length; i < count; ++i)
            {
                var columnDef = columnDefs[i];
                // The regex guarantees that each comma-separated entry is non-empty, so First()
                // has a character to read.
                var c = columnDef.First();

                // Only 'auto' starts with a letter, so its first character alone identifies it.
                if (char.ToLower(c, CultureInfo.InvariantCulture) == 'a')
                {
                    columns[i] = new Column(ColumnSizeUnit.Auto);
                    continue;
                }

                // A bare '*' has weight 1.
                if (c == '*')
                {
                    columns[i] = new Column(1, ColumnSizeUnit.Star);
                    totalStarSize += 1;
                    continue;
                }

                // The remaining forms are digits with an optional '*' or '-' suffix, told apart by
                // the last character. For "100,2*,auto,50-" the parse gives Pixel 100, Star 2,
                // Auto and Empty 50, with a star total of 2 and a fixed total of 150.
                c = columnDef.Last();
                if (c == '*')
                {
                    var value = double.Parse(columnDef.Remove(columnDef.Length - 1), CultureInfo.InvariantCulture);
                    columns[i] = new Column(value, ColumnSizeUnit.Star);
                    totalStarSize += value;
                    continue;
                }

                if (c == '-')
                {
                    var value = double.Parse(columnDef.Remove(columnDef.Length - 1), CultureInfo.InvariantCulture);
                    columns[i] = new Column(value, ColumnSizeUnit.Empty);
                    totalFixedSize += value;
                    continue;
                }

                {
                    // A plain integer is a fixed Pixel column.
                    var value = double.Parse(columnDef, CultureInfo.InvariantCulture);
                    columns[i] = new Column(value, ColumnSizeUnit.Pixel);
                    totalFixedSize += value;
                }
            }

            Columns = columns;
            TotalStarSize = totalStarSize;
            TotalFixedSize = totalFixedSize;
        }

        /// <summary>
        /// A child marked true behaves like a ChildPanel: it closes the current row and takes a row
        /// of its own, measured against the whole table.
        /// </summary>
        public static readonly DependencyProperty IsRowSpanProperty =
            DependencyProperty.RegisterAttached("IsRowSpan", typeof(bool), typeof(TablePanel),
                new FrameworkPropertyMetadata(false));

        [AttachedPropertyBrowsableForChildren(IncludeDescendants = true)]
        public static bool GetIsRowSpan(DependencyObject @object)
        {
            return (bool)@object.GetValue(IsRowSpanProperty);
        }

        public static void SetIsRowSpan(DependencyObject @object, bool value)
        {
            @object.SetValue(IsRowSpanProperty, value);
        }

        /// <summary>
        /// True for one measure when star columns share a finite width; shared star columns then
        /// become width constraints instead of growing to content.
        /// </summary>
        bool DynamicStarWidthActive;
        /// <summary>
        /// Set by Measure, including a nested ChildPanel measure, when a child widened a column
        /// while star sharing was active.
        /// </summary>
        bool DynamicStarSecondPassRequired;

        protected override Size MeasureOverride(Size totalConstraint)
        {
            // With infinite width there is nothing to share, so star columns size to content the
            // same way auto columns do.
            DynamicStarWidthActive = (TotalStarSize != 0) && !double.IsPositiveInfinity(totalConstraint.Width);
            DynamicStarSecondPassRequired = false;

            ResetColumnWidths(totalConstraint.Width);
            CreateColumnConstraints(out var columnConstraints);

            var totalSize = Measure(InternalChildren, totalConstraint, columnConstraints);

            // Auto columns now hold their measured widths, so star shares are recomputed from the
            // width left over and every child is measured again.
            if (DynamicStarSecondPassRequired)
            {
                UpdateColumnWidths(totalConstraint.Width);
                CreateColumnConstraints(out columnConstraints);
                totalSize = Measure(InternalChildren, totalConstraint, columnConstraints);
            }

            return totalSize;
        }

        /// <summary>
        /// Sets each column's starting width for a new measure.
        /// </summary>
        private void ResetColumnWidths(double totalWidth)
        {
            var columns = Columns;
            var columnCount = columns.Length;

            // Without sharing, Auto and Star columns start at 0 and grow from content, while Pixel
            // and Empty columns take their fixed size.
            if (DynamicStarWidthActive == false)
            {
                for (int i = 0; i < columnCount; i++)
                {
                    var col = columns[i];

                    var unit = col.SizeUnit;
                    if (unit == ColumnSizeUnit.Auto || unit == ColumnSizeUnit.Star)
                    {
                        col.Width = 0;
                    }
                    else
                    {
                        col.Width = col.Size;
                    }
                }

                return;
            }

            // For a width of 500, a fixed total of 150 and a star total of 2, the scale is (500 -
            // 150) / 2 = 175, so a 2* column starts at 350. If the fixed columns leave no room,
            // the scale falls back to the whole width, 500 / 2 = 250.
            var remainingWidth = totalWidth - TotalFixedSize;
            var scale = (remainingWidth > 0) ? (remainingWidth / TotalStarSize) :
                (totalWidth / TotalStarSize);

            for (int i = 0; i < columnCount; i++)
            {
                var col = columns[i];

                var unit = col.SizeUnit;
                if (unit == ColumnSizeUnit.Auto)
                {
                    col.Width = 0;
                }
                else if (unit == ColumnSizeUnit.Star)
                {
                    col.Width = col.Size * scale;
                }
                else
                {
                    col.Width = col.Size;
                }
            }
        }

        /// <summary>
        /// Overwrites only the star widths, including any growth from wide children in the first
        /// pass, and also subtracts the widths the auto columns reached. Extending the example with
        /// an auto column measured at 80 gives 500 - (150 + 80) = 270 and a scale of 135, so the 2*
        /// column becomes 270.
        /// </summary>
        private void UpdateColumnWidths(double totalWidth)
        {
            var columns = Columns;
            var columnCount = columns.Length;

            var sumOfMinWidths = 0.0;

            for (int i = 0; i < columnCount; i++)
            {
                var col = columns[i];
                if (col.SizeUnit == ColumnSizeUnit.Auto)
                {
                    sumOfMinWidths += col.Width;
                }
            }

            var remainingWidth = totalWidth - (TotalFixedSize + sumOfMinWidths);
            var scale = (remainingWidth > 0) ? (remainingWidth / TotalStarSize) :
                (totalWidth / TotalStarSize);

            for (int i = 0; i < columnCount; i++)
            {
                var col = columns[i];
                if (col.SizeUnit == ColumnSizeUnit.Star)
                {
                    col.Width = col.Size * scale;
                }
            }
        }

        /// <summary>
        /// Each column gets one constraint, and its height is always unbounded so rows grow to
        /// their tallest child.
        /// </summary>
        private void CreateColumnConstraints(out Size[] columnConstraints)
        {
            var columns = Columns;

            columnConstraints = new Size[columns.Length];

            for (int i = 0, count = columns.Length; i < count; ++i)
            {
                var column = columns[i];
                if (column.SizeUnit == ColumnSizeUnit.Auto ||
                    (column.SizeUnit == ColumnSizeUnit.Star && !DynamicStarWidthActive))
                {
                    // Auto columns, and star columns when star widths are not shared, measure
                    // their children without limit so they report their natural width.
                    columnConstraints[i] = new Size(double.PositiveInfinity, double.PositiveInfinity);
                }
                else
                {
                    // Pixel, Empty and shared star columns limit their children to the column's
                    // current width.
                    columnConstraints[i] = new Size(column.Width, double.PositiveInfinity);
                }
            }
        }

        /// <summary>
        /// Places each child in the next non-Empty column, wraps rows, widens any column whose
        /// child wants more room and sums row heights. It returns the sum of all column widths,
        /// gaps included, and the total height. With two columns and visible children 20, 30 and 25
        /// high, the first row closes at 30 and the third child leaves a partial row of 25, for a
        /// height of 55.
        /// </summary>
        private Size Measure(UIElementCollection children, Size tableConstraint, Size[] columnConstraints)
        {
            var columns = Columns;
            var columnCount = columns.Length;

            double heightAccumulator = 0;
            double rowHeight = 0;
            int columnIndex = 0;

            bool renegotiateStarWidths = false;
            bool newMinWidthMeasured = false;

            int i = 0;
            // The loop condition is true only on its first check, so the walk runs at most twice.
            // The second run happens only when star sharing is off, a row-spanning child was
            // measured and some column grew. Row heights then restart from zero, while column
            // widths keep what they reached.
            do
            {
                // reset column index
                columnIndex = 0;
                rowHeight = 0;
                heightAccumulator = 0;

                for (int ii = 0, iiCount = children.Count; ii < iiCount; ++ii)
                {
                    var child = children[ii];

                    // Closes the current row, then adds the child's full height as a row of its
                    // own.
                    if ((child is ChildPanel) || GetIsRowSpan(child))
                    {
                        NextRow();

                        renegotiateStarWidths = true;
                        child.Measure(tableConstraint);

                        var childSize = child.DesiredSize;
                        heightAccumulator += childSize.Height;
                        continue;
                    }

                    var col = columns[columnIndex];

                    // Gap columns take no child, and passing the last column wraps to a new row.
                    while (col.SizeUnit == ColumnSizeUnit.Empty)
                    {
                        if (++columnIndex == columnCount)
                        {
                            NextRow();
                        }
                        col = columns[columnIndex];
                    }

                    // A collapsed child is still measured but occupies no cell, so the next child
                    // gets the same column.
                    child.Measure(columnConstraints[columnIndex]);
                    if (child.Visibility == Visibility.Collapsed)
                    {
                        continue;
                    }

                    var size = child.DesiredSize;

                    var itemWidth = size.Width;
                    // Columns only grow here, so after the pass each one is at least as wide as
                    // its widest child.
                    if (itemWidth > col.Width)
                    {
                        col.Width = itemWidth;
                        newMinWidthMeasured = true;
                    }

                    var itemHeight = size.Height;
                    if (itemHeight > rowHeight)
                    {
                        rowHeight = itemHeight;
                    }

                    if (++columnIndex == columnCount)
                    {
                        NextRow();
                    }
                }

                if (!newMinWidthMeasured || !renegotiateStarWidths ||
                    DynamicStarWidthActive) break;
            }
            while (i++ == 0);

            // Using |= keeps a true already set by a nested ChildPanel measure.
            DynamicStarSecondPassRequired |= DynamicStarWidthActive && newMinWidthMeasured;

            // NextRow already added every completed row; only a trailing partial row still needs
            // its height.
            if (columnIndex != 0)
            {
                heightAccumulator += rowHeight;
            }

            var totalWidth = columns.Select(stat => stat.Width).Sum();
            var totalHeight = heightAccumulator;
            return new Size(totalWidth, totalHeight);

            // Shares the walk's local variables: adds the finished row's height and restarts at
            // column 0.
            void NextRow()
            {
                heightAccumulator += rowHeight;
                rowHeight = 0;
                columnIndex = 0;
            }
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            ArrangeChildren(this.InternalChildren);
            return arrangeSize;
        }

        /// <summary>
        /// Repeats Measure's walk to place children, so it relies on Measure having set column
        /// widths and desired sizes. Each cell is the column's width wide and the child's desired
        /// height tall. Empty columns move X by their width, and row-spanning children sit at the
        /// left edge at their desired size.
        /// </summary>
        protected void ArrangeChildren(UIElementCollection children)
        {
            var origin = new Point(0, 0);
            var rowHeight = 0.0;

            var columns = Columns;

            int columnIndex = 0;

            int columnCount = columns.Length;

            for (int i = 0, count = children.Count; i < count; ++i)
            {
                var child = children[i];

                if ((child is ChildPanel) || GetIsRowSpan(child))
                {
                    NextRow();

                    var desiredSize = child.DesiredSize;
                    child.Arrange(new Rect(origin, desiredSize));
                    origin.Y += desiredSize.Height;

                    continue;
                }

                var col = columns[columnIndex];

                while (col.SizeUnit == ColumnSizeUnit.Empty)
                {
                    origin.X += col.Width;
                    if (++columnIndex == columnCount)
                    {
                        NextRow();
                    }
                    col = columns[columnIndex];
                }

                // Cells take the column width rather than the child's own width, so all children
                // in a column share one width.
                var size = new Size(col.Width, child.DesiredSize.Height);

                child.Arrange(new Rect(origin, size));

                // A collapsed child is arranged but advances neither X nor the column, so the next
                // child takes the same slot.
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                origin.X += size.Width;

                double childHeight = size.Height;
                // Each row advances Y by its tallest child's desired height.
                if (childHeight > rowHeight) { rowHeight = childHeight; }

                if (++columnIndex == columnCount)
                {
                    NextRow();
                }
            }

            void NextRow()
            {
                origin.X = 0;
                origin.Y += rowHeight;
                rowHeight = 0;
                columnIndex = 0;
            }
        }
    }
}
