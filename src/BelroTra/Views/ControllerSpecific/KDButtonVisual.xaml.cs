/*
 * Code-behind for the button view that ServiceClass registers as IKDButtonVisual for the listed
 * button view-model types; it only loads its markup.
 */
using BelroTra.ViewModels.Buttons;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views.ControllerSpecific;

[ServiceClass(ServiceType = typeof(Views.ControlTypes.IKDButtonVisual), ClientTypes = new System.Type[] { typeof(BasicButton), typeof(MultiLevelButton),
    typeof(ActionButton), typeof(MultiActionButton), typeof(ToggleButton), typeof(HalfSpinButton), typeof(SwitchPageButton) })]
internal partial class KDButtonVisual : UserControlEx
{
    public KDButtonVisual()
    {
        InitializeComponent();
    }
}
