/*
 * Code-behind for the IKCButtonVisual registered for both rotary button view-model types; it only
 * loads its markup.
 */
using BelroTra.ViewModels.Buttons;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views.ControllerSpecific;

[ServiceClass(ServiceType = typeof(Views.ControlTypes.IKCButtonVisual), ClientTypes = new System.Type[] { typeof(BasicRotaryButton), typeof(ControlRotaryButton) })]
internal partial class KCRotaryVisual : UserControlEx
{
    public KCRotaryVisual()
    {
        InitializeComponent();
    }
}
