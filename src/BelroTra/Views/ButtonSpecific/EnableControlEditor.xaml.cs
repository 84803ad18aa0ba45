/*
 * Code-behind for an editor bound to a ButtonDocument; its one click handler opens an expression
 * selector dialog on the document's enable expression.
 */
using System.Windows;
using System.Windows.Controls;
using BelroTra.Views.Forms;
using BelroTra.ViewModels.Buttons;

using WpfFramework;
using WpfFramework.Controls;

namespace BelroTra.Views.ButtonSpecific {
    /// <summary>
    /// EnableControlEditor.xaml 的交互逻辑
    /// </summary>
    internal partial class EnableControlEditor : UserControlEx {
        public EnableControlEditor() {
            InitializeComponent();
        }

        private ButtonDocument Button => (ButtonDocument)this.DataContext;

        private async void SelectEnableExpression_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            ExpressionSelectorForm dialog = new();
            // The dialog receives the document's EnableExpression object and a title; this handler
            // does not use the awaited result.
            await dialog.ShowForm(this.Button.EnableExpression, "Select Enable Expression");
        }
    }
}
