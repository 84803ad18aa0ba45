/*
 * View registered through ServiceClass as the IViewModelView for ActionButton view models. Its
 * select handler opens an ActionSelectorForm on the button's ActionPointer.
 */
using BelroTra.Views.Forms;
using System.Windows;
using WpfFramework.Mvvm;

namespace BelroTra.Views;

[ServiceClass(ServiceType = typeof(ControlTypes.IViewModelView), ClientType = typeof(ViewModels.Buttons.ActionButton))]
internal partial class ActionButtonPanel : ControlTypes.IViewModelView
{
    public ActionButtonPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cast throws if DataContext is not an ActionButton.
    /// </summary>
    private ViewModels.Buttons.ActionButton Button => (ViewModels.Buttons.ActionButton) DataContext;


    async void SelectAction_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        var selector = new ActionSelectorForm();

        await selector.ShowForm(Button.ActionPointer, "Select Action");
    }
}
