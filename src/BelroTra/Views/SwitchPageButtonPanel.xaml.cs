/*
 * Loads the XAML layout of a panel view, tagged by ServiceClass as the IViewModelView whose
 * ClientType is SwitchPageButton; it has no logic of its own.
 */
using BelroTra.ViewModels.Buttons;
using BelroTra.Views.ControlTypes;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views;
/// <summary>
/// Interaction logic for SwitchPageButtonPanel.xaml
/// </summary>
[ServiceClass(typeof(IViewModelView), ClientType = typeof(SwitchPageButton))]
partial class SwitchPageButtonPanel : UserControlEx, IViewModelView
{
    public SwitchPageButtonPanel()
    {
        InitializeComponent();
    }
}
