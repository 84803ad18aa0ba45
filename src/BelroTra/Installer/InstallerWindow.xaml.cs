using System.Windows;

namespace BelroTra.Installer
{
    /// <summary>
    /// Lists the installable components with their state and hashes; a component is upgraded or
    /// restarted from its row. The DataContext is the InstallerViewModel.
    /// </summary>
    internal partial class InstallerWindow : Window
    {
        public InstallerWindow()
        {
            InitializeComponent();
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            await ((InstallerViewModel)DataContext).CheckAsync();
        }

        private async void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            await ((InstallerComponent)((FrameworkElement)sender).DataContext).UpgradeAsync();
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            ((InstallerComponent)((FrameworkElement)sender).DataContext).Restart();
        }
    }
}
