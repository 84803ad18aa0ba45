/*
 * Code-behind for the panel that the ServiceClass attribute registers as the view for
 * InfraRedDeviceDocument. Its three handlers can open the driver's source file through the shell,
 * export the driver through the solution's device container, or bring the device's connection to
 * the front.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.Devices;
using BelroTra.Views.ControlTypes;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(InfraRedDeviceDocument))]
  internal partial class InfraRedDevicePanel : UserControlEx, IViewModelView
  {
    public InfraRedDevicePanel()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Casts on every access, so a DataContext of another type throws InvalidCastException.
    /// </summary>
    private InfraRedDeviceDocument Device => (InfraRedDeviceDocument)this.DataContext;

    private void OpenDriver_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      var deviceDriver = this.Device.Driver;
      // UseShellExecute hands the path to the operating system's file association, and the using
      // block disposes only the Process handle.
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
