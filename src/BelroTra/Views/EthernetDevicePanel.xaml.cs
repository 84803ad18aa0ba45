/*
 * Code-behind for the panel that the ServiceClass attribute registers as the view for
 * EthernetDeviceDocument. Each click handler reads the document from DataContext and does one of
 * three things: opens the driver's source file through the shell, asks the solution's device
 * container to export the driver, or brings the device's connection to the front in the solution.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Devices;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using System.Diagnostics;
using System.Windows;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(EthernetDeviceDocument))]
  internal partial class EthernetDevicePanel : UserControlEx, IViewModelView
  {
    public EthernetDevicePanel()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Casts on every access, so a DataContext of another type throws InvalidCastException when a
    /// handler runs.
    /// </summary>
    private EthernetDeviceDocument Device => (EthernetDeviceDocument)this.DataContext;

    private void OpenDriver_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      var deviceDriver = this.Device.Driver;
      // UseShellExecute lets the operating system pick the program registered for the file type.
      // Disposing the Process releases only the handle, not the launched program.
      using (Process fileopener = new Process { StartInfo = new ProcessStartInfo(deviceDriver.SourceFilePath) { UseShellExecute = true } })
        fileopener.Start();
    }
    private void ExportDriver_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      var doc = this.Device;
      doc.Solution.DeviceContainer.ExportDeviceDriver(doc);
    }
    private void OpenConnection_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      var doc = this.Device;
      doc.Solution.BringToFront(doc.Connection, true);
    }
  }
}
