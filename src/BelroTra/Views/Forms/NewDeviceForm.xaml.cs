/*
 * Dialog for creating a device, registered as the child factory form for DeviceContainer and bound
 * to the container.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Devices;
using WpfFramework.Mvvm;

namespace BelroTra.Views.Forms
{
    [ServiceClass(ServiceType = typeof(BelroTra.ViewModels.ViewInjection.IChildFactoryForm<DeviceContainer>), ClientType = typeof(DeviceContainer))]
    partial class NewDeviceForm : FormBase, BelroTra.ViewModels.ViewInjection.IChildFactoryForm<DeviceContainer>
    {
        public NewDeviceForm()
        {
            this.InitializeComponent();
        }

        public Task<bool> ShowFormAsync(DeviceContainer factory)
        {
            return base.ShowFormAsync(factory);
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Clears the models filter with an empty string. The click is not marked handled, so
            // FormBase's handler still sees it, but that handler acts only on default or cancel
            // buttons.
            DeviceBlueprint.ModelsFilter = string.Empty;
        }
    }
}
