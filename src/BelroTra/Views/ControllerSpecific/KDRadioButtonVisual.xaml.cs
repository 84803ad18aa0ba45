/*
 * Code-behind for the IKDButtonVisual registered for RadioButton view models; it only loads its
 * markup.
 */
using BelroTra.ViewModels.Buttons;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views.ControllerSpecific;

[ServiceClass(ServiceType = typeof(Views.ControlTypes.IKDButtonVisual), ClientType = typeof(RadioButton))]
internal partial class KDRadioButtonVisual : UserControlEx
{
    public KDRadioButtonVisual()
    {
        InitializeComponent();
    }
}
