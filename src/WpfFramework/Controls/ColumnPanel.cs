/*
 * Lays children out in a single row in which the first child fills whatever width is left and
 * every other child keeps its desired width. Those other children are packed against the right
 * edge in order, with the last child rightmost. Measuring reserves room for the later children
 * before the first child sees the leftover width, and arranging walks the same children from right
 * to left, ending with the first. UniformHeight stretches every child to the full arranged height.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WpfFramework.Controls
{
    internal class ColumnPanel : Panel
    {
        public static readonly DependencyProperty UniformHeightProperty =
            DependencyProperty.Register("UniformHeight", typeof(bool), typeof(ColumnPanel),
                new FrameworkPropertyMetadata(false, OnUniformHeightChanged)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public ColumnPanel()
        {
        }

        public bool UniformHeight
        {
            get => (bool)GetValue(UniformHeightProperty);
            set => SetValue(UniformHeightProperty, value);
        }

        /// <summary>
        /// Measuring ignores UniformHeight, so only the arrangement needs redoing.
        /// </summary>
        private static void OnUniformHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ColumnPanel)d).InvalidateArrange();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // With unbounded width there is no leftover space for the first child to fill, so
            // every child gets its natural width and the panel reports their sum.
            if (double.IsPositiveInfinity(availableSize.Width))
            {
                var desiredSize = new Size(0, 0);

                foreach (UIElement child in InternalChildren)
                {
                    child.Measure(availableSize);

                    desiredSize.Width += child.DesiredSize.Width;
                    if (child.DesiredSize.Height > desiredSize.Height)
                        desiredSize.Height = child.DesiredSize.Height;
                }
                return desiredSize;
            }

            {
                var desiredSize = new Size(0, 0);
                var childrenCount = InternalChildren.Count;

                if (childrenCount != 0)
                {
                    UIElement child;
                    var infiniteWidthSize = new Size(double.PositiveInfinity, availableSize.Height);
                    Size lastChildConstraint;

                    // Starting at 1 skips the fill child. The others are measured with unbounded
                    // width so they report their natural widths.
                    for (var i = 1; i < childrenCount; i++)
                    {
                        child = InternalChildren[i];
                        child.Measure(infiniteWidthSize);

                        desiredSize.Width += child.DesiredSize.Width;
                        if (child.DesiredSize.Height > desiredSize.Height)
                            desiredSize.Height = child.DesiredSize.Height;
                    }

                    // Example: 300 available, with later children 80 and 50 wide, leaves the first
                    // child 170; if they took more than 300, it would get 0.
                    lastChildConstraint = new Size(Math.Max(availableSize.Width - desiredSize.Width, 0), availableSize.Height);
                    child = InternalChildren[0];
                    child.Measure(lastChildConstraint);

                    // When width is bounded, the panel always asks for the full available width.
                    desiredSize.Width = availableSize.Width;
                    if (child.DesiredSize.Height > desiredSize.Height)
                        desiredSize.Height = child.DesiredSize.Height;
                }
                return desiredSize;
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (InternalChildren.Count != 0)
            {
                // 0 means each child keeps its own desired height; a true UniformHeight with a
                // final height of zero behaves the same way.
                var uniformHeight = UniformHeight ? finalSize.Height : 0;
                var remainingWidth = finalSize.Width;

                for (var i = InternalChildren.Count - 1; i > 0; i--)
                {
                    UIElement child = InternalChildren[i];
                    Size childSize;
                    Rect childRect;

                    childSize = child.DesiredSize;
                    // Example: with a final width of 300, the last child (50 wide) goes at x 250
                    // and the one before it (80 wide) at x 170, leaving 170 for the first child.
                    // If widths overflow, the clamp stacks the remaining children at x 0.
                    remainingWidth = Math.Max(remainingWidth - childSize.Width, 0);

                    if (uniformHeight == 0)
                        childRect = new Rect(new Point(remainingWidth, 0), childSize);
                    else
                        childRect = new Rect(new Point(remainingWidth, 0), new Size(childSize.Width, uniformHeight));
                    child.Arrange(childRect);

                }
                {
                    UIElement child = InternalChildren[0];
                    Size childSize;
                    Rect childRect;

                    if (uniformHeight == 0)
                    {
                        childSize = child.DesiredSize;
                        // The first child gets the leftover width at its own desired height.
                        childRect = new Rect(new Point(0, 0), new Size(remainingWidth, childSize.Height));
                    }
                    else
                        childRect = new Rect(new Point(0, 0), new Size(remainingWidth, uniformHeight));

                    child.Arrange(childRect);
                }
            }
            return finalSize;
        }
    }
}
