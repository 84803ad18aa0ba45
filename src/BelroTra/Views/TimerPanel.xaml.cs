/*
 * Loads the XAML layout of a panel view, tagged by ServiceClass as the IViewModelView whose
 * ClientType is TimerDocument; it has no logic of its own.
 */
using BelroTra.Models;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.Views.ControlTypes;
using System.Windows;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views;
/// <summary>
/// Interaction logic for TimerPanel.xaml
/// </summary>
[ServiceClass(typeof(IViewModelView), ClientType = typeof(TimerDocument))]
partial class TimerPanel : UserControlEx, IViewModelView
{
    public TimerPanel()
    {
        InitializeComponent();
    }
}
