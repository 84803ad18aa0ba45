/*
 * Code-behind for the page view registered as IPageVisual for both KC and KCS controllers, which
 * GenericPageVisual resolves; it only loads its markup.
 */
using BelroTra.ViewModels.Controllers;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views.ControllerSpecific;

[ServiceClass(ServiceType = typeof(IPageVisual), ClientTypes = new System.Type[] { typeof(KCController), typeof(KCSController) })]
internal partial class KCPageVisual : UserControlEx, IPageVisual
{
    public KCPageVisual()
    {
        InitializeComponent();
    }
}
