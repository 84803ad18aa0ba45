/*
 * Code-behind for a panel whose DataContext is a ControlRotaryButton. One click opens a
 * PropertySelectorForm on the button's PropertyPointer, and another asks the button to reset its
 * range.
 */
using System.Windows;
using BelroTra.ViewModels.Buttons;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views;

/// <summary>
/// Interaction logic for ControlRotaryPanel.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(ControlRotaryButton))]
internal partial class ControlRotaryPanel : UserControlEx, IViewModelView
{
    public ControlRotaryPanel()
    {
        this.InitializeComponent();
    }
    //--------------------------------------------------------------
    private ControlRotaryButton Button => (ControlRotaryButton)this.DataContext;
    //---------------------------------------------------------------------------------
    private async void SelectRotaryProperty_Click(object sender, RoutedEventArgs e)
    {
        // Marking the event handled keeps the click from bubbling to ancestor handlers; the
        // ResetRange handler does the same.
        e.Handled = true;
        var selectPropertyForm = new PropertySelectorForm();
        // The handler resumes only after the task from ShowForm completes.
        await selectPropertyForm.ShowForm(this.Button.PropertyPointer, "Select Property");
    }
    
    private void ResetRange_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        this.Button.ResetRange();
    }
}
