using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using BelroTra.Dashboard.ViewModels;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Dashboard.Views;

/// <summary>
/// Interaction logic for LicenceMgmtSectionView.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(ISectionView), ClientType = typeof(LicenceMgmtSection))]
partial class LicenceMgmtSectionView : UserControlEx, ISectionView
{
	/// <summary>
	/// Initializes a new instance of the <see cref="LicenceMgmtSectionView"/> class.
	/// </summary>
	public LicenceMgmtSectionView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Gets the section.
	/// </summary>
	private LicenceMgmtSection Section => (LicenceMgmtSection)DataContext;

	/// <summary>
	/// The OnActivateButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void OnActivateButtonClick(object sender, RoutedEventArgs e)
	{
		// Marked handled before activation so the click does not bubble even if activation throws.
		e.Handled = true;
		Section.ActivateLicence();
	}

	/// <summary>
	/// The Hyperlink_RequestNavigate.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RequestNavigateEventArgs"/>.</param>
	private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
	{
		e.Handled = true;
		// Shell execution lets the system's default handler open the link address.
		Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
	}
}
