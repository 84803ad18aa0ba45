/*
 * A button that clicks only after being held long enough. Pressing starts a timer that raises
 * ProgressValue by one every 100 ms, and reaching MaximumProgressValue stops the timer and arms
 * the click. Releasing stops the timer and resets the progress. The click fires on release, and
 * only an armed click reaches Click handlers and the OnHoldRelease hook that subclasses override.
 * With the default maximum of 10, a hold lasts about one second.
 */
namespace BelroTra.Views.Components
{
    using System;
    using System.IO.Packaging;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Threading;

    internal class HoldReleaseButton : Button
    {
        public HoldReleaseButton()
        {
        }

        static HoldReleaseButton()
        {
            ProgressValueProperty = ProgressValuePropertyKey.DependencyProperty;

            MaximumProgressValueProperty = DependencyProperty.Register(nameof(MaximumProgressValue), typeof(double), typeof(HoldReleaseButton)
                                                                       , new FrameworkPropertyMetadata(DefaultMaximumProgressValue, MaximumProgressValueChanged));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(HoldReleaseButton), new FrameworkPropertyMetadata(typeof(HoldReleaseButton)));
            // ClickMode is forced to Release, so the click, and with it the armed check, happens
            // when the button is let go rather than when it is pressed.
            ClickModeProperty.OverrideMetadata(typeof(HoldReleaseButton), new FrameworkPropertyMetadata(ClickMode.Release, null, CoerceClickModeValue));
        }

        private static object CoerceClickModeValue(DependencyObject d, object baseValue)
        {
            return ClickMode.Release;
        }

        private static readonly TimeSpan holdTimerDelay_ = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Created on press and dropped on release or on completion; null while no hold is in
        /// progress.
        /// </summary>
        private DispatcherTimer? holdTimer_;
        /// <summary>
        /// Set once a hold completes and cleared on each new press, so every press must complete
        /// its own hold.
        /// </summary>
        private bool clickEnabled_;

        private const double DefaultMaximumProgressValue = 10d;

        /// <summary>
        /// Read-only to outside code: only this class and its subclasses set it through the key,
        /// while templates can bind to it to show hold progress.
        /// </summary>
        private static readonly DependencyPropertyKey ProgressValuePropertyKey = DependencyProperty.RegisterReadOnly(nameof(ProgressValue), typeof(double), typeof(HoldReleaseButton)
                                                                                                                     , new FrameworkPropertyMetadata(0.0, ProgressValueChanged));
        private static readonly DependencyProperty ProgressValueProperty;
        public double ProgressValue
        {
            get => (double)GetValue(ProgressValueProperty);
            protected set => SetValue(ProgressValuePropertyKey, value);
        }
        public static void ProgressValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public static readonly DependencyProperty MaximumProgressValueProperty;
        public double MaximumProgressValue
        {
            get => (double)GetValue(MaximumProgressValueProperty);
            set => SetValue(MaximumProgressValueProperty, value);
        }
        public static void MaximumProgressValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsPressedChanged(e);
            // Both press and release restart progress at zero, so releasing early discards the
            // progress made so far.
            ProgressValue = 0d;
            if (e.NewValue is bool && (bool)e.NewValue)
            {
                if (holdTimer_ != null)
                {
                    // A timer left over from an earlier press is stopped and reused with its tick
                    // callback intact.
                    holdTimer_.Stop();
                }
                else
                {
                    holdTimer_ = new DispatcherTimer(holdTimerDelay_, DispatcherPriority.Normal
                                                                               , HoldTimerCallback, Dispatcher);
                }
                clickEnabled_ = false;
                holdTimer_.Start();
            }
            else
            {
                if (holdTimer_ != null)
                {
                    holdTimer_.Stop();
                    holdTimer_ = null;
                }
            }
        }

        private void HoldTimerCallback(object? sender, EventArgs e)
        {
            // Example: at the default maximum of 10, the tenth tick brings the value to 10 and
            // arms the click; a maximum changed during a hold takes effect at the next tick.
            if ((ProgressValue += 1d) >= MaximumProgressValue)
            {
                holdTimer_!.Stop();
                holdTimer_ = null;
                clickEnabled_ = true;
            }
        }

        protected override void OnClick()
        {
            // A release before the hold completes is swallowed: neither the Click event nor
            // OnHoldRelease runs.
            if (clickEnabled_)
            {
                base.OnClick();
                OnHoldRelease();
            }
        }

        protected virtual void OnHoldRelease()
        {
        }
    }
}
