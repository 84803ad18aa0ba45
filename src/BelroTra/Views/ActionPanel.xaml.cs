/*
 * View registered through ServiceClass as the IViewModelView for ControllerAction view models; it
 * only loads its XAML.
 */
using WpfFramework.Mvvm;

namespace BelroTra.Views;


/// <summary>
/// Interaction logic for ActionPanel.xaml.
/// </summary>
[ServiceClass(ServiceType = typeof(ControlTypes.IViewModelView), ClientType = typeof(ViewModels.Controllers.ControllerAction))]
internal partial class ActionPanel : ControlTypes.IViewModelView
{
    public ActionPanel()
    {
        InitializeComponent();
    }
}
