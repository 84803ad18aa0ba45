using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using BelroTra.Dashboard.ViewModels;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using U = WpfFramework.Utilities;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Dashboard.Views;

/// <summary>
/// Interaction logic for OpenSolutionView.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(ISectionView), ClientType = typeof(OpenSolutionSection))]
partial class OpenSolutionView : UserControlEx, ISectionView
{
	/// <summary>
	/// Initializes a new instance of the <see cref="OpenSolutionView"/> class.
	/// </summary>
	public OpenSolutionView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Gets the section.
	/// </summary>
	private OpenSolutionSection Section => (OpenSolutionSection)DataContext;

	/// <summary>
	/// The OnSolutionButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void OnSolutionButtonClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		using var eWait = U.WaitCursor.EnableAndLock();
		// Each list button's DataContext is the SolutionInfo item from the template, which is what
		// gets opened.
		var si = (SolutionInfo)((FrameworkElement)sender).DataContext;
		Section.OpenSolution(si);
	}

	/// <summary>
	/// The OnBrowseButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void OnBrowseButtonClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		var section = Section;
		var location = section.Location;
		// With no current location, the first recent location is used; with none recorded the
		// dialog picks its own start folder.
		if (location == null)
		{
			var recentLocations = section.Options.RecentLocations;
			if (recentLocations.Count > 0)
			{
				location = recentLocations[0].AbsolutePath;
			}
		};
		using var fileDlg = new CommonOpenFileDialog()
		{
			Title = "Select Solution",
			DefaultExtension = ".nsln",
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
		fileDlg.Filters.Add(new CommonFileDialogFilter("BelroTra™ Solutions", "*.nsln"));
		if (fileDlg.ShowDialog() == CommonFileDialogResult.Ok)
		{
			// The wait cursor is taken only after the dialog closes, so browsing shows the normal
			// cursor.
			using var eWait = U.WaitCursor.EnableAndLock();
			var si = new SolutionInfo(fileDlg.FileName);
			section.OpenSolution(si);
		}
	}
}
