using System.Windows;
using System.Windows.Controls;
using BelroTra.Dashboard.ViewModels;
using BelroTra.ViewModels.Controllers;
using U = WpfFramework.Utilities;
using WpfFramework.Controls;
using WpfFramework.Mvvm;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace BelroTra.Dashboard.Views;

/// <summary>
/// Interaction logic for NewSolutionView.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(ISectionView), ClientType = typeof(NewSolutionSection))]
partial class NewSolutionView : UserControlEx, ISectionView
{
	/// <summary>
	/// Initializes a new instance of the <see cref="NewSolutionView"/> class.
	/// </summary>
	public NewSolutionView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Gets the section.
	/// </summary>
	private NewSolutionSection Section => (NewSolutionSection)DataContext;

	/// <summary>
	/// The OnCreateButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void OnCreateButtonClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		using var eWait = U.WaitCursor.EnableAndLock();
		Section.CreateSolution();
	}

	/// <summary>
	/// The OnBrowseLocationButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void OnBrowseLocationButtonClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		var section = Section;
		// A stored location is made absolute against the personal or application folder that holds
		// it before the dialog sees it; null leaves the dialog's own default.
		var location = section.Location; if (location != null) { location = U.AppFolderPath.MakeAbsolute(location, true, checkExists: true); }
		using var fileDlg = new CommonOpenFileDialog()
		{
			Title = "Select Location",
			IsFolderPicker = true,
			Multiselect = false,
			InitialDirectory = location,
			DefaultDirectory = location,
			ShowPlacesList = true,
			EnsureFileExists = true,
			EnsurePathExists = true,
			EnsureReadOnly = false,
			EnsureValidNames = true,
			AllowNonFileSystemItems = false,
			AddToMostRecentlyUsedList = false
		};
		if (fileDlg.ShowDialog() == CommonFileDialogResult.Ok)
		{
			// Only a confirmed pick updates the section; cancelling keeps the old location.
			section.SetLocation(fileDlg.FileName);
		}
	}

	/// <summary>
	/// The OnClearFilterButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void OnClearFilterButtonClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		// The filter reset is static, so it does not touch this view's section.
		ControllerBlueprint.Selector.Reset();
	}
}
