/*
 * Code-behind for the SerialDeviceDocument view model's editor. Its handlers read the document
 * from the DataContext and do one of three things: open the driver's source file through the
 * shell, export the driver through the solution's DeviceContainer, or bring the device's
 * connection forward in the solution.
 */
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Mvvm;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;
using System.Diagnostics;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;

namespace BelroTra.Views
{
    [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(SerialDeviceDocument))]
    internal partial class SerialDevicePanel : UserControlEx, IViewModelView
    {
        public SerialDevicePanel()
        {
            InitializeComponent();
        }

        private SerialDeviceDocument Device => (SerialDeviceDocument)DataContext;

        private void OpenDriver_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            DeviceDriver driver = this.Device.Driver;

            // Disposing the Process only releases this object's handle; the started program keeps
            // running.
            using (Process p = new Process()) {
                // UseShellExecute opens the path with whatever program the system associates with
                // its file type, instead of running it as an executable.
                p.StartInfo = new ProcessStartInfo(driver.SourceFilePath) { UseShellExecute = true };
                p.Start();
            }
        }

        private void ExportDriver_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            SerialDeviceDocument device = this.Device;
            device.Solution.DeviceContainer.ExportDeviceDriver(device);
        }

        private void OpenConnection_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            SerialDeviceDocument device = this.Device;
            device.Solution.BringToFront(device.Connection, true);
        }
    }
}
