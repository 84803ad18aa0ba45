/*
 * Dialog for creating a controller, registered as the child factory form for ControllerContainer.
 * The container itself becomes the form's data context.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Controllers;
using WpfFramework.Mvvm;

namespace BelroTra.Views.Forms
{
    [ServiceClass(ServiceType = typeof(BelroTra.ViewModels.ViewInjection.IChildFactoryForm<ControllerContainer>), ClientType = typeof(ControllerContainer))]
    partial class NewControllerForm : FormBase, BelroTra.ViewModels.ViewInjection.IChildFactoryForm<ControllerContainer>
    {
        public NewControllerForm()
        {
            this.InitializeComponent();
        }

        public Task<bool> ShowFormAsync(ControllerContainer factory)
        {
            // The base. prefix is required, because without it the call binds to this overload and
            // recurses.
            return base.ShowFormAsync(factory);
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so FormBase's class click handler does not also process this click.
            e.Handled = true;
            ControllerBlueprint.Selector.Reset();
        }
    }
}
