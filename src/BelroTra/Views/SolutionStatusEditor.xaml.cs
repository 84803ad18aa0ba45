/*
 * Code-behind for the SolutionStatus view model's editor. The font reset, apply and cancel buttons
 * act only when the DataContext is a StyleLibrary, calling its matching reset or deferred-update
 * method, and they mark the click handled either way. A status record button acts only when the
 * DataContext is a SolutionStatus and brings that record's node forward in the solution.
 */
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;
using BelroTra.ViewModels.Theming;

namespace BelroTra.Views
{
    [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(SolutionStatus))]
    internal partial class SolutionStatusEditor : UserControlEx, IViewModelView
    {
        public SolutionStatusEditor()
        {
            InitializeComponent();
        }

        private void ResetFontButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is StyleLibrary styleLibrary)
                styleLibrary.ResetAllStylesFont();

            e.Handled = true;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is StyleLibrary styleLibrary)
                styleLibrary.ApplyDeferredUpdates();

            e.Handled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is StyleLibrary styleLibrary)
                styleLibrary.CancelDeferredUpdates();

            e.Handled = true;
        }

        private void StatusRecord_Click(object sender, RoutedEventArgs e)
        {
            // Returns before setting Handled, so with any other context the click keeps routing.
            if (this.DataContext is not SolutionStatus solutionStatus) return;
            SolutionDocument solution = solutionStatus.Solution;
            var button = (Button)sender;
            // Each record button carries its own StatusRecord, so the button's DataContext, not
            // the panel's, names the node to show.
            var record = (StatusRecord)button.DataContext;

            solution.BringToFront(record.Node, true);
            e.Handled = true;
        }

    }
}
