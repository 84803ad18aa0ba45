/*
 * View for a MultiLevelButton. It lets the user choose the button's property through a selector
 * form. It also activates a MultiLevelState when a content element bound to that state is clicked.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.Buttons;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using System;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(MultiLevelButton))]
  internal partial class MultiLevelButtonPanel : UserControlEx, IViewModelView
  {
    public MultiLevelButtonPanel()
    {
      this.InitializeComponent();
    }

    private MultiLevelButton Button => (MultiLevelButton)this.DataContext;

    private async void SelectMultiLevelProperty_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      PropertySelectorForm form = new PropertySelectorForm();

      await form.ShowForm(this.Button.PropertyPointer, "Select Property");
    }
    private void MultiLevelState_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      // Only a FrameworkContentElement whose DataContext is a MultiLevelState activates anything;
      // any other source returns early.
      if (!(e.Source is FrameworkContentElement control))
        return;

      if (!(control.DataContext is MultiLevelState state))
        return;

      state.IsActive = true;
    }
  }
}
