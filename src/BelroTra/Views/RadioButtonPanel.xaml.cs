/*
 * Code-behind for the view registered for the RadioButton view model, which is the BelroTra button
 * aliased over the WPF control. Its one handler opens a PropertySelectorForm on the button's
 * PropertyPointer under the title "Select Property".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Controls;
using WpfFramework.Mvvm;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.MetaCompiler;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using RadioButton = BelroTra.ViewModels.Buttons.RadioButton;

namespace BelroTra.Views
{
    [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(RadioButton))]
    internal partial class RadioButtonPanel : UserControlEx, IViewModelView
    {
        public RadioButtonPanel()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Assumes the DataContext is a RadioButton view model; any other context makes this cast
        /// throw.
        /// </summary>
        private RadioButton Button => (RadioButton)DataContext;

        private async void SelectProperty_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            var form = new PropertySelectorForm();
            await form.ShowForm(Button.PropertyPointer, "Select Property");
        }
    }
}
