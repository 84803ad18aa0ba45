/*
 * Loads the XAML layout of a chip editor view, tagged by ServiceClass as the IViewModelView whose
 * ClientType is ButtonFlashChip; being a ChipElement lets its chips insert Lua.
 */
using BelroTra.ViewModels.Scripting.SnippetPalettes;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views.Lua;
/// <summary>
/// Interaction logic for ButtonFlashChipEditor.xaml
/// </summary>
[ServiceClass(typeof(IViewModelView), ClientType = typeof(ButtonFlashChip))]
partial class ButtonFlashChipEditor : ChipElement, IViewModelView
{
    public ButtonFlashChipEditor()
    {
        InitializeComponent();
    }

}
