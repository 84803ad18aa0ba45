/*
 * Handles clicks in the editor panel for a ToggleButton view model, which is the panel's
 * DataContext. One handler opens a property picker for the button's PropertyPointer. The others
 * act on a single ToggleState found through the DataContext of the clicked element, reordering it
 * or making it active.
 */
using BelroTra.ViewModels.Buttons;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views;
/// <summary>
/// Interaction logic for ToggleButtonPanel.xaml
/// </summary>
[ServiceClass(typeof(IViewModelView), ClientType = typeof(ToggleButton))]
partial class ToggleButtonPanel : UserControlEx, IViewModelView
{
    public ToggleButtonPanel()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Throws InvalidCastException if DataContext is not a ToggleButton view model.
    /// </summary>
    private ToggleButton Button => (ToggleButton)DataContext;

    private async void SelectToggleProperty_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var form = new PropertySelectorForm();
        // The form edits PropertyPointer directly; its result is awaited but not used.
        await form.ShowForm(Button.PropertyPointer, "Select Property");
    }
    /// <summary>
    /// Each state's row has its own DataContext, so the clicked Button's DataContext is the
    /// ToggleState to move.
    /// </summary>
    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ((ToggleState)((Button)sender).DataContext).MoveUp();
    }
    private void MoveFirst_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ((ToggleState)((Button)sender).DataContext).MoveFirst();
    }
    private void ToggleState_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        // Only clicks whose Source is a content element are handled; clicks from other sources are
        // ignored.
        if (e.Source is not FrameworkContentElement button) return;
        var state = button.DataContext as ToggleState;
        if (state is null) return;

        // Activation goes through the view model's IsActive setter.
        state.IsActive = true;
    }
}
