/*
 * Shows ExpressionSelector in a modal dialog and commits the chosen test to the expression in
 * OnClosed when the window closes with a true result, rather than after ShowForm's task completes.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.ControlNodes;

namespace BelroTra.Views.Forms
{
    partial class ExpressionSelectorForm : FormBase
    {
        private ExpressionSelector selector_;

        public ExpressionSelectorForm()
        {
            this.InitializeComponent();
        }

        public Task<bool> ShowForm(StateBooleanExpression expression, string caption)
        {
            this.selector_ = new ExpressionSelector(expression, caption);
            return this.ShowFormAsync(this.selector_);
        }

        /// <summary>
        /// Runs before ShowFormAsync resumes, so the expression is already updated when the caller
        /// sees true. The selector is dropped in either case.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            if (this.DialogResult.Value)
            {
                this.selector_.UpdateExpression();
            }

            this.selector_ = null;

            base.OnClosed(e);
        }

        private void ClearPathButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Setting an empty path resets the node, property, state and inversion.
            this.selector_.PropertyPath = string.Empty;
        }

        private void Selector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;

            var values = e.AddedItems;
            if (values.Count != 1)
                return;

            var @object = values[0];
            if (@object is not null)
                this.selector_.Select(@object);
        }
    }
}
