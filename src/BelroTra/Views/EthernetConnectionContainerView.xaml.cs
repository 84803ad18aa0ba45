/*
 * Code-behind for a view of an EthernetConnectionContainer. Its per-device buttons carry an
 * EthernetDeviceDocument as DataContext. Connect assigns this container to the device's
 * Connection, disconnect clears it, and open brings the device to front in its solution. Adding
 * creates a new Ethernet device through the solution's DeviceContainer and attaches it to this
 * container.
 */
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Devices;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views;

/// <summary>
/// Interaction logic for EthernetConnectionContainerView.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(EthernetConnectionContainer))]
internal partial class EthernetConnectionContainerView : UserControlEx, IViewModelView
{
    public EthernetConnectionContainerView()
    {
        this.InitializeComponent();
    }
    //--------------------------------------------------------------
    private EthernetConnectionContainer ConnectionContainer => (EthernetConnectionContainer)this.DataContext;
    //---------------------------------------------------------------------------------
    private void ConnectDevice_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The sender must be a Button whose DataContext is the device row's document.
        var deviceDocument = (EthernetDeviceDocument)((Button)sender).DataContext;
        deviceDocument.Connection = this.ConnectionContainer;
    }
    
    private void DisconnectDevice_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var deviceDocument = (EthernetDeviceDocument)((Button)sender).DataContext;
        // A null Connection detaches the device from any container.
        deviceDocument.Connection = null;
    }
    
    private void OpenDevice_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var deviceDocument = (EthernetDeviceDocument)((Button)sender).DataContext;
        deviceDocument.Solution.BringToFront(deviceDocument);
    }
    
    private async void AddNewDevice_Click(object sender, RoutedEventArgs e)
    {
        // The container is captured before the await, so the new device attaches to the container
        // shown at click time even if the DataContext changes meanwhile.
        e.Handled = true; EthernetConnectionContainer connectionContainer = this.ConnectionContainer;
        var device =
            await connectionContainer.Solution.DeviceContainer.CreateChildAsync<EthernetDeviceDocument>(false);
        // A null result means no device was created, so nothing is connected.
        if (device is null)
            return;
        device.Connection = connectionContainer;
    }
}
