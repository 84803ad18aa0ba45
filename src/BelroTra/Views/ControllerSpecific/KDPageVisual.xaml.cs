/*
 * Code-behind for the page view registered as IPageVisual for KD controllers, which
 * GenericPageVisual resolves; it only loads its markup.
 */
using BelroTra.ViewModels.Controllers;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views.ControllerSpecific;

[ServiceClass(ServiceType = typeof(IPageVisual), ClientType = typeof(KDController))]
internal partial class KDPageVisual : UserControlEx, IPageVisual
{
    public KDPageVisual()
    {
        InitializeComponent();
    }
}
