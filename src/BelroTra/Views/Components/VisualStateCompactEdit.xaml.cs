/*
 * Code-behind for a compact VisualState editor: it fills the flash mode combo box and routes three
 * buttons to resetting the state's font to the default and to applying or cancelling its deferred
 * updates.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Theming;
using VisualState = BelroTra.ViewModels.Theming.VisualState;
using WpfFramework.Controls;

namespace BelroTra.Views.Components {
    /// <summary>
    /// VisualStateCompactEdit.xaml 的交互逻辑
    /// </summary>
    internal partial class VisualStateCompactEdit : UserControlEx {
        public VisualStateCompactEdit() {
            this.InitializeComponent();
        }

        protected override void SafeEndInit() {
            base.SafeEndInit();
            // The combo box is filled after initialization ends, with every value of the FlashMode
            // enum.
            this.FlashModeComboBox.ItemsSource = System.Enum.GetValues(typeof(FlashMode)).Cast<FlashMode>();
        }

        private void ResetFontButton_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            // Each handler checks the DataContext type first, so with no VisualState bound a click
            // is marked handled and does nothing.
            if (this.DataContext is VisualState VisualSate) {
                VisualSate.UseDefaultFont();
            }
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            if (this.DataContext is VisualState VisualSate) {
                VisualSate.ApplyDeferredUpdates();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            if (this.DataContext is VisualState VisualSate) {
                VisualSate.CancelDeferredUpdates();
            }
        }
    }
}
