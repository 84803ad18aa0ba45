/*
 * Code-behind for the view that the ServiceClass attribute registers for PropertyListener; it only
 * loads its XAML.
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
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(PropertyListener))]
  internal partial class PropertyListenerPanel : UserControlEx, IViewModelView
  {
    public PropertyListenerPanel()
    {
      this.InitializeComponent();
    }
  }
}
