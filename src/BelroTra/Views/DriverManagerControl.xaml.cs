/*
 * Code-behind for the driver manager's toolbar, with DriverManager as its bound DataContext. Each
 * click handler marks the routed event handled and forwards to one DriverManager method: toggling
 * development mode, opening the development folder, Git status or pull, launching VS Code, or
 * creating a library. No state is kept here.
 */
using System.Windows;
using BelroTra.ViewModels.Devices;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views;

/// <summary>
/// Interaction logic for DriverManagerControl.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(IViewModelView), ClientType = typeof(DriverManager))]
internal partial class DriverManagerControl : UserControlEx, IViewModelView
{
    public DriverManagerControl()
    {
        this.InitializeComponent();
    }
    //--------------------------------------------------------------
    private DriverManager DriverManager => (DriverManager)this.DataContext;
    //---------------------------------------------------------------------------------
    private void ToggleDevelopmentMode_Click(object sender, RoutedEventArgs e)
    {
        // Handled stops the click bubbling further up the visual tree. Every handler below does
        // the same.
        e.Handled = true;
        this.DriverManager.ToggleDevelopmentMode();
    }
    
    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // All behavior, including any file system or process work, lives in DriverManager. This
        // view only forwards the request.
        this.DriverManager.OpenDevelopmentFolder();
    }
    
    private void GitStatus_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        this.DriverManager.GitStatus();
    }
    
    private void GitPull_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Forwards the pull request to DriverManager without waiting for or checking a result.
        this.DriverManager.GitPull();
    }
    
    private void LaunchVSCode_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        this.DriverManager.LaunchVSCode();
    }
    
    private void CreateLibrary_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Creation is entirely delegated to DriverManager. Nothing is refreshed here afterwards.
        this.DriverManager.CreateLibrary();
    }
}
