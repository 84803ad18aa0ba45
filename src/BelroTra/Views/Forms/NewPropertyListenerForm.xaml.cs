/*
 * Child factory form for PropertyListenerContainer that is not a window itself. It reuses
 * PropertySelectorForm to pick an external property for the new listener.
 */
using System.Threading.Tasks;
using System.Windows;
using WpfFramework.Mvvm;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.ControlNodes;

namespace BelroTra.Views.Forms
{
    [ServiceClass(ServiceType = typeof(BelroTra.ViewModels.ViewInjection.IChildFactoryForm<PropertyListenerContainer>), ClientType = typeof(PropertyListenerContainer))]
    class NewPropertyListenerForm : BelroTra.ViewModels.ViewInjection.IChildFactoryForm<PropertyListenerContainer>
    {
        public async Task<bool> ShowFormAsync(PropertyListenerContainer factory)
        {
            var solution = factory.Solution;
            var form = new PropertySelectorForm();
            var property = await form.ShowForm(solution, "Select an External Property");
            
            // The result is stored whatever it is, and a null result makes the method report false
            // to the caller.
            factory.FactoryBlueprint.Property = property;

            return property != null;
        }
    }
}
