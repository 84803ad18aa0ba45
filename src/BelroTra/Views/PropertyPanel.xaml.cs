using System.Windows;
using System.Windows.Controls;
using WpfFramework.Mvvm;
using WpfFramework.ViewModels;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Base;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Configs;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.Devices.Configs;
using BelroTra.ViewModels.Devices.Registers;
using BelroTra.ViewModels.Forms;
using BelroTra.ViewModels.Labs;
using BelroTra.ViewModels.MetaCompiler;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.Solutions;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.Base;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using BelroTra.Views.Solutions;
using BelroTra.Views.Solutions.Devices;
using BelroTra.Views.Solutions.Devices.Configs;
using BelroTra.Views.Solutions.Devices.Registers;
using BelroTra.Views.Solutions.MetaCompiler;
using WpfFramework.Controls;

namespace BelroTra.Views
{
    [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(ControllerProperty))]
    internal partial class PropertyPanel : UserControlEx, IViewModelView
    {
        /// <summary>
        /// Bound to ControllerProperty view models through the ServiceClass attribute, so the panel
        /// carries no code beyond loading its markup. Any behaviour for this view model belongs in
        /// the XAML bindings or the view model.
        /// </summary>
        public PropertyPanel()
        {
            InitializeComponent();
        }
    }
}
