/*
 * View for a HalfSpinButton. One handler opens a property selector form on the button's property
 * pointer and awaits it. The other two call the button's own methods to invert or reset its range.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.Buttons;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using System;
using System.Windows;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(HalfSpinButton))]
  internal partial class HalfSpinButtonPanel : UserControlEx, IViewModelView
  {
    public HalfSpinButtonPanel()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Cast on each access, so the bound view model must be a HalfSpinButton.
    /// </summary>
    private HalfSpinButton Button => (HalfSpinButton)this.DataContext;

    private async void SelectRangeProperty_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      PropertySelectorForm form = new PropertySelectorForm();

      // The form receives the pointer object itself rather than a copy of the current property.
      await form.ShowForm(this.Button.PropertyPointer, "Select Property");
    }
    private void InvertRange_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      this.Button.InvertRange();
    }
    private void ResetRange_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      this.Button.ResetRange();
    }
  }
}
