/*
 * Code-behind for a button list whose DataContext is a ButtonDocument; choosing a different button
 * asks that document's solution to bring the chosen button to the front.
 */
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Theming;
using WpfFramework.Controls;

namespace BelroTra.Views.ButtonSpecific {
    /// <summary>
    /// ButtonSelector.xaml 的交互逻辑
    /// </summary>
    internal partial class ButtonSelector : UserControlEx {
        public ButtonSelector() {
            InitializeComponent();
        }

        private ButtonDocument Button => (ButtonDocument)this.DataContext;
        private ViewModels.SolutionDocument Solution => this.Button.Solution;

        private void Buttons_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            e.Handled = true;
            if (e.AddedItems.Count == 0) return;
            ButtonDocument selectButton = (ButtonDocument)e.AddedItems[0];
            // Only the first added item is used, and a button already flagged as selected is left
            // alone, so BringToFront is not called for it again.
            if (selectButton.IsSelected) return;
            this.Solution.BringToFront(selectButton, true);
        }
    }
}
