/*
 * Serves as the shared view for the seven module container types listed in its ServiceClass
 * attribute. Choosing an item in the module list brings that node to the front of its solution.
 * The add button asks the container bound to the clicked element to create a child.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.ControlTypes;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientTypes = new[]
  {
    typeof(SettingsModules),
    typeof(IOPortContainer),
    typeof(SerialConnectionContainer),
    typeof(ControllerPropertyContainer),
    typeof(ControllerActionContainer),
    typeof(PropertyListenerContainer),
    typeof(TimerContainer)
  })]
  internal partial class GenericModuleContainerView : UserControlEx, IViewModelView
  {
    public GenericModuleContainerView()
    {
      this.InitializeComponent();
    }

    private void Modules_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      e.Handled = true;
      // An event that only deselects adds no items, so there is nothing to bring forward.
      if (e.AddedItems.Count == 0)
        return;

      var child = (INode)e.AddedItems[0];
      var container = (ISectionNode)child.Parent;

      // Skips the call when the item is already the container's selected child.
      if (child == null || child == container.SelectedChild)
        return;

      container.GetSolution().BringToFront(child, true);
    }

    private void AddModule_Click(object sender, RoutedEventArgs e)
    {
      // Takes the DataContext of the element that raised the event, not the panel's own, so the
      // button's binding decides which container receives the new child.
      e.Handled = true;
      ((IContainerNode)((FrameworkElement)e.Source).DataContext).CreateChildAsync(true);
    }
  }
}
