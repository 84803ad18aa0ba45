/*
 * Code-behind for the IKCButtonVisual registered for RadioButton view models; it only loads its
 * markup.
 */
using BelroTra.ViewModels.Buttons;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views.ControllerSpecific;

[ServiceClass(ServiceType = typeof(Views.ControlTypes.IKCButtonVisual), ClientType = typeof(RadioButton))]
internal partial class KCRadioButtonVisual : UserControlEx
{
    public KCRadioButtonVisual()
    {
        InitializeComponent();
    }
}
