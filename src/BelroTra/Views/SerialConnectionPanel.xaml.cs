/*
 * Code-behind for the SerialConnection view model's editor, made of click handlers that each act
 * only when the DataContext is a SerialConnection. Clear handlers set Device0 or Device1 to null.
 * Open handlers bring the linked device forward in the solution. New handlers create a document in
 * the solution's device or controller container and, when creation returns a non-null result,
 * assign it to the matching slot on the connection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Mvvm;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;

namespace BelroTra.Views
{
    [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(SerialConnection))]
    internal partial class SerialConnectionPanel : UserControlEx, IViewModelView
    {
        public SerialConnectionPanel()
        {
            InitializeComponent();
        }

        private void ClearDevice0_Click(object sender, RoutedEventArgs e)
        {
            // Handled is set before the type check, so the click stops routing even when the
            // context isn't a SerialConnection.
            e.Handled = true;
            if (DataContext is not SerialConnection connection) return;

            connection.Device0 = null;
        }

        private void ClearDevice1_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not SerialConnection connection) return;

            connection.Device1 = null;
        }

        private void OpenDevice0_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not SerialConnection connection) return;
            INode device = connection.Device0;
            // Nothing to open when no device is linked in this slot.
            if (device is null)
                return;

            connection.Solution.BringToFront(device, true);
        }

        private void OpenDevice1_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not SerialConnection connection) return;
            INode device = connection.Device1;
            if (device is null)
                return;

            connection.Solution.BringToFront(device, true);
        }
        

        //
        // DEVICES
        //
        private async void NewSerialDevice_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not SerialConnection connection) return;

            // The continuation after the await resumes on the UI thread and uses the connection
            // captured before it. The new device therefore goes to this connection even if the
            // panel is rebound while creation runs.
            SerialDeviceDocument device = await connection.Solution.DeviceContainer.CreateChildAsync<SerialDeviceDocument>(false);
            // A null result leaves the connection's SerialDevice as it was.
            if (device is null) return;

            connection.SerialDevice = device;
        }
        
        private async void NewInfraRedDevice0_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not SerialConnection connection) return;

            // The Device0 and Device1 buttons each create their own InfraRedDeviceDocument; the
            // two handlers differ only in which slot receives it.
            InfraRedDeviceDocument device = await connection.Solution.DeviceContainer.CreateChildAsync<InfraRedDeviceDocument>(false);
            if (device is null) return;

            connection.InfraRedDevice0 = device;
        }

        private async void NewInfraRedDevice1_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not SerialConnection connection) return;

            InfraRedDeviceDocument device = await connection.Solution.DeviceContainer.CreateChildAsync<InfraRedDeviceDocument>(false);
            if (device is null) return;

            connection.InfraRedDevice1 = device;
        }

        //
        // CONTROLLERS
        //
        private async void NewController_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not SerialConnection connection) return;

            // The controller container's non-generic CreateChildAsync yields a ControllerDocument
            // directly.
            ControllerDocument controller = await connection.Solution.ControllerContainer.CreateChildAsync(false);
            if (controller is null) return;

            connection.Controller = controller;
        }
    }
}
