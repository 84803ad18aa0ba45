/*
 * Dialog for adding a property to a controller, registered as the child factory form for
 * ControllerPropertyContainer and bound to it.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Controllers;
using WpfFramework.Mvvm;

namespace BelroTra.Views.Forms
{
    [ServiceClass(ServiceType = typeof(BelroTra.ViewModels.ViewInjection.IChildFactoryForm<ControllerPropertyContainer>), ClientType = typeof(ControllerPropertyContainer))]
    partial class NewPropertyForm : FormBase, BelroTra.ViewModels.ViewInjection.IChildFactoryForm<ControllerPropertyContainer>
    {
        public NewPropertyForm()
        {
            this.InitializeComponent();
        }

        public Task<bool> ShowFormAsync(ControllerPropertyContainer factory)
        {
            // The base. prefix keeps the call on FormBase's object overload instead of recursing
            // into this method.
            return base.ShowFormAsync(factory);
        }
    }
}
