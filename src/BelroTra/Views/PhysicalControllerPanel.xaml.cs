/*
 * View for a PhysicalController. Its buttons carry their own DataContext: a ControllerLink to
 * program, or a FirmwareRecord whose file is passed to the controller's firmware upgrade. Two
 * further handlers switch the controller into DFU mode or open a hyperlink's target through the
 * shell.
 */
using BelroTra.Installer;
using BelroTra.ViewModels.MetaCompiler;
using BelroTra.Views.ControlTypes;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
  [ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(PhysicalController))]
  internal partial class PhysicalControllerPanel : UserControlEx, IViewModelView
  {
    public PhysicalControllerPanel()
    {
      this.InitializeComponent();
    }

    private void ProgramButton_Click(object sender, RoutedEventArgs e)
    {
      ((ControllerLink)((Button)sender).DataContext).Program();
      // Set only after Program returns, so an exception thrown by Program leaves the event
      // unhandled.
      e.Handled = true;
    }

    private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      var record = (FirmwareRecord)((Button)sender).DataContext;

      // The panel's DataContext supplies the controller, while the clicked button's DataContext
      // supplies the firmware file.
      await ((PhysicalController)this.DataContext).UpgradeFirmware(record.File);
    }

    private async void EnableDfuButton_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      await ((PhysicalController)this.DataContext).EnableDFU();
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
      if (sender is Hyperlink link)
      {
        // ToString gives the full address, which shell execute opens with the default handler.
        // This handler never marks the event handled.
        using (Process fileopener = new Process { StartInfo = new ProcessStartInfo(link.NavigateUri.ToString()) { UseShellExecute = true } })
          fileopener.Start();
      }
    }
  }
}
