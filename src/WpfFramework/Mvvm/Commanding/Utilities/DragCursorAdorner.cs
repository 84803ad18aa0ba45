/*
 * Draws a DataTemplate rendering of the dragged data in an adorner layer, centred on a point that
 * the caller supplies. A ContentPresenter is the adorner's single visual child, measured to its
 * desired size and arranged to fill the adorner. The position is applied as a translation in
 * GetDesiredTransform, so moving the adorner only asks the layer to refresh transforms. AddToLayer
 * must run before UpdatePosition has any effect, and RemoveFromLayer detaches it again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace WpfFramework.Mvvm.Commanding.Utilities
{
    internal class DragCursorAdorner : Adorner
    {
        #region Private Fields

        private AdornerLayer adornerLayer_;
        private readonly ContentPresenter contentPresenter_;
        private Point position_;

        #endregion

        #region Public Constructors

        public DragCursorAdorner(UIElement adornedElement, object data, DataTemplate dataTemplate, double opacity) : base(adornedElement)
        {
            contentPresenter_ = new()
            {
                Content = data,
                ContentTemplate = dataTemplate,
                Opacity = opacity
            };
        }

        protected override Size MeasureOverride(Size constraint)
        {
            contentPresenter_.Measure(constraint);
            return contentPresenter_.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            contentPresenter_.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>
        /// The index is not checked, because VisualChildrenCount reports exactly one child.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return contentPresenter_;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        /// <summary>
        /// Subtracting half the rendered size centres the template on the point. For example,
        /// position (100, 50) with a 40×20 size gives a translation of (80, 40).
        /// </summary>
        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup group = new();
            group.Children.Add(base.GetDesiredTransform(transform));
            group.Children.Add(

                new TranslateTransform(
                    position_.X - RenderSize.Width / 2,
                    position_.Y - RenderSize.Height / 2));

            return group;
        }

        #endregion

        #region Public Methods

        public void AddToLayer(AdornerLayer adornerLayer)
        {
            if (adornerLayer_ != null)
            {
                // An adorner can be attached to only one layer at a time; calling this a second
                // time without removing it first throws.
                throw new InvalidOperationException();
            }

            adornerLayer_ = adornerLayer;
            adornerLayer_.Add(this);
        }

        public void RemoveFromLayer()
        {
            if (adornerLayer_ != null)
            {
                adornerLayer_.Remove(this);
                adornerLayer_ = null;
            }
        }

        public void UpdatePosition(Point newPosition)
        {
            // An unchanged point or a detached adorner skips the update. AdornerLayer.Update makes
            // the layer re-query this adorner's desired transform.
            if (newPosition != position_ && adornerLayer_ != null)
            {
                position_ = newPosition;
                adornerLayer_.Update(AdornedElement);
            }
        }

        #endregion
    }
}
