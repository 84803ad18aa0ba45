/*
 * Code-behind for the view that its ServiceClass attribute ties to the ControllerProperty view
 * model as an IViewModelView; it only loads its XAML layout in the constructor and holds no logic
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Mvvm;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.MetaCompiler;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using WpfFramework.Controls;

namespace BelroTra.Views
{
    [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(ControllerProperty))]
    internal partial class PropertyPanel : UserControlEx, IViewModelView
    {
        public PropertyPanel()
        {
            InitializeComponent();
        }
    }
}
