/*
 * Code-behind for the property picker dialog. Each ShowForm overload creates a PropertySelector,
 * awaits the base form's ShowFormAsync on it and releases it afterwards. One overload returns the
 * chosen property. The other writes the choice into a PropertyPointer on confirmation. The list
 * and clear-button handlers forward to the current selector, so they work only while a ShowForm
 * call is pending.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;

namespace BelroTra.Views.Forms;

internal partial class PropertySelectorForm : FormBase
{
    private PropertySelector selector_;

    public PropertySelectorForm()
    {
        InitializeComponent();
    }

    public async Task<IProperty> ShowForm(SolutionDocument solution, string caption)
    {
        selector_ = new PropertySelector(solution, caption);
        // A false result from the form yields null instead of the selector's current property.
        IProperty property = await ShowFormAsync(selector_) ? selector_.Property : null;
        selector_ = null;
        return property;
    }

    public async Task<bool> ShowForm(PropertyPointer pointer, string caption)
    {
        selector_ = new PropertySelector(pointer, caption);
        bool result = await ShowFormAsync(selector_);

        if (result)
        {
            // The pointer is written only when the form is confirmed; cancelling leaves it
            // untouched.
            selector_.UpdatePointer();
        }

        selector_ = null;
        return result;
    }

    private void ClearPathButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        selector_.Path = string.Empty;
    }

    private void Selector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        e.Handled = true;
        // Selection events that add no item or more than one are ignored; only a single new item
        // is forwarded.
        if (e.AddedItems.Count != 1) return;
        if (e.AddedItems[0] is { } obj)
        {
            selector_.Select(obj);
        }
    }
}
