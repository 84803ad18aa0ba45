/*
 * View registered as the IViewModelView for BasicRotaryButton view models; it loads its XAML and
 * exposes its DataContext typed as that model.
 */
using BelroTra.Views.Forms;
using System.Windows;
using WpfFramework.Mvvm;

namespace BelroTra.Views;

/// <summary>
/// Interaction logic for BasicRotaryPanel.xaml.
/// </summary>
[ServiceClass(ServiceType = typeof(ControlTypes.IViewModelView), ClientType = typeof(ViewModels.Buttons.BasicRotaryButton))]
internal partial class BasicRotaryPanel : ControlTypes.IViewModelView
{
    public BasicRotaryPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cast throws if DataContext is any other type.
    /// </summary>
    private ViewModels.Buttons.BasicRotaryButton Button => (ViewModels.Buttons.BasicRotaryButton) DataContext;
}
