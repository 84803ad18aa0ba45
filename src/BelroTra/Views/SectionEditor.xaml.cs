using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.MetaCompiler;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
    [ServiceClass(ServiceType = typeof(IViewModelView), ClientTypes = new[] { typeof(DeviceContainer), typeof(Programmer) })]
    internal partial class SectionEditor : UserControlEx, IViewModelView
    {
        // One editor serves both DeviceContainer and Programmer view models. The Add button casts
        // the context to IContainerNode, so it is shown only for one; Programmer is not.
        public SectionEditor()
        {
            InitializeComponent();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            // Deselection alone raises this event with nothing added, and then there is nothing to
            // open.
            if (e.AddedItems.Count == 0) return;

            INode item = (INode)e.AddedItems[0];
            // Skips items that are already selected, so re-raising the selection does not call
            // BringToFront again.
            if (item.IsSelected) return;
            SolutionDocument solution = SolutionSupport.GetSolution(item);
            solution.BringToFront(item, true);
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            ((IContainerNode)DataContext).CreateChildAsync(true);
        }
    }
}
