/*
 * XAML-only view registered as the IViewModelView for ButtonSettings view models.
 */
using WpfFramework.Mvvm;

namespace BelroTra.Views;

[ServiceClass(ServiceType = typeof(ControlTypes.IViewModelView), ClientType = typeof(ViewModels.Controllers.Modules.ButtonSettings))]
internal partial class ButtonSettingsPanel : ControlTypes.IViewModelView
{
    public ButtonSettingsPanel()
    {
        InitializeComponent();
    }
}
