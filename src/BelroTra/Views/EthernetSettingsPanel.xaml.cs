/*
 * Code-behind for the view that the ServiceClass attribute registers for EthernetSettings; it
 * holds no logic beyond loading its XAML.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using System.Windows;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(EthernetSettings))]
  internal partial class EthernetSettingsPanel : UserControlEx, IViewModelView
  {
    public EthernetSettingsPanel()
    {
      this.InitializeComponent();
    }
  }
}
