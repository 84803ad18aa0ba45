/*
 * Hosts ActionSelector in a modal dialog and either returns the picked action or writes it into an
 * ActionPointer when the user confirms. A new selector is made for each showing and dropped
 * afterwards.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;

namespace BelroTra.Views.Forms
{
    partial class ActionSelectorForm : FormBase
    {
        private ActionSelector selector_;

        public ActionSelectorForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns null when the dialog ends without a true result.
        /// </summary>
        public async Task<IAction> ShowForm(SolutionDocument solution, string caption = "Select Action")
        {
            this.selector_ = new ActionSelector(solution, caption);
            var action = await this.ShowFormAsync(this.selector_) ? this.selector_.Action : null;
            this.selector_ = null;

            return action;
        }

        /// <summary>
        /// The pointer changes only on confirmation, and UpdatePointer throws if no action was
        /// picked.
        /// </summary>
        public async Task<bool> ShowForm(ActionPointer pointer, string caption = "Select Action")
        {
            this.selector_ = new ActionSelector(pointer, caption);
            var result = await this.ShowFormAsync(this.selector_);
            if (result)
                this.selector_.UpdatePointer();

            this.selector_ = null;

            return result;
        }

        private void ClearPathButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.selector_.Path = string.Empty;
        }

        private void Selector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;

            var values = e.AddedItems;
            // Only single additions are forwarded, and events that add no item, such as a plain
            // deselection, are ignored.
            if (values.Count != 1)
                return;

            var @object = values[0];
            if (@object is not null)
                this.selector_.Select(@object);
        }
    }
}
