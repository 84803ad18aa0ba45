/*
 * View for a MultiActionButton. Besides choosing the button's property, it handles clicks in the
 * list of MultiActionState items. Each of those handlers takes the state from the DataContext of
 * the element that raised the event. It then activates the state, clears its action, or opens an
 * action selector on the state's pointer.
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
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(MultiActionButton))]
  internal partial class MultiActionButtonPanel : UserControlEx, IViewModelView
  {
    public MultiActionButtonPanel()
    {
      this.InitializeComponent();
    }

    private MultiActionButton Button => (MultiActionButton)this.DataContext;

    private async void SelectMultiActionProperty_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      PropertySelectorForm form = new PropertySelectorForm();

      await form.ShowForm(this.Button.PropertyPointer, "Select Property");
    }
    private void MultiActionState_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      // State clicks are expected from a FrameworkContentElement, while the clear and select
      // handlers below expect a FrameworkElement. A source of any other type is ignored.
      if (!(e.Source is FrameworkContentElement control))
        return;

      if (!(control.DataContext is MultiActionState state))
        return;

      state.IsActive = true;
    }
    private void ClearAction_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      if (!(e.Source is FrameworkElement control))
        return;

      if (!(control.DataContext is MultiActionState state))
        return;

      // Nulling the action through the pointer removes the assignment but leaves the state in the
      // list.
      state.ActionPointer.Action = null;
    }
    private async void SelectAction_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      if (!(e.Source is FrameworkElement control))
        return;

      if (!(control.DataContext is MultiActionState state))
        return;

      ActionSelectorForm form = new ActionSelectorForm();

      await form.ShowForm(state.ActionPointer, "Select Action");
    }
  }
}
