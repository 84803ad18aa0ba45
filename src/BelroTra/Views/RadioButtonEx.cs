/*
 * Keeps a radio button's checked state in step with a two-way-bindable nullable dependency
 * property, IsCheckedEx, and pushes changes to that property back into IsChecked. The static
 * isChanging_ flag stops the echo: while the property-changed callback sets IsChecked, the Checked
 * and Unchecked handlers skip writing IsCheckedEx.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelroTra.Views
{
    public class RadioButtonEx : RadioButton
    {
        /// <summary>
        /// Static, so one flag is shared by every RadioButtonEx instance.
        /// </summary>
        private static bool isChanging_;
        public RadioButtonEx()
        {
            Checked += new RoutedEventHandler(RadioButtonExtendedChecked);
            Unchecked += new RoutedEventHandler(RadioButtonExtendedUnchecked);
        }

        private void RadioButtonExtendedChecked(object sender, RoutedEventArgs e)
        {
            if (!isChanging_)
                this.IsCheckedEx = true;
        }

        private void RadioButtonExtendedUnchecked(object sender, RoutedEventArgs e)
        {
            if (!isChanging_)
                this.IsCheckedEx = false;
        }

        public bool? IsCheckedEx
        {
            get { return (bool?)GetValue(IsCheckedExProperty); }
            set { SetValue(IsCheckedExProperty, value); }
        }

        public static readonly DependencyProperty IsCheckedExProperty =
            DependencyProperty.Register("IsCheckedEx", typeof(bool?), typeof(RadioButtonEx),
            new FrameworkPropertyMetadata((bool?)false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal, OnIsCheckedExChanged));

        public static void OnIsCheckedExChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Set before IsChecked changes so the Checked or Unchecked event raised by that
            // assignment does not write back to IsCheckedEx.
            isChanging_ = true;
            ((RadioButtonEx)d).IsChecked = (bool?)e.NewValue;
            isChanging_ = false;
        }
    }
}
