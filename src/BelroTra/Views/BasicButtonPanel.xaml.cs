/*
 * XAML-only view registered as the IViewModelView for BasicButton view models.
 */
using WpfFramework.Mvvm;

namespace BelroTra.Views;

[ServiceClass(ServiceType = typeof(ControlTypes.IViewModelView), ClientType = typeof(ViewModels.Buttons.BasicButton))]
internal partial class BasicButtonPanel : ControlTypes.IViewModelView
{
    public BasicButtonPanel()
    {
        InitializeComponent();
    }
}
