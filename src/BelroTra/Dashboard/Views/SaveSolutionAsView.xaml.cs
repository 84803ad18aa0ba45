/*
 * Code-behind for the Save Solution As view, registered through ServiceClass as the ISectionView
 * for SaveSolutionAsSection. Each button handler marks its event handled and forwards to the
 * section taken from DataContext. Save runs under a wait cursor. Browse picks a folder and passes
 * it to SetLocation, and the filter button resets the ControllerBlueprint selector.
 */
using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using WpfFramework.Controls;
using WpfFramework.Mvvm;
using WpfFramework.Utilities;
using DashboardSaveSolutionAsSection = BelroTra.Dashboard.ViewModels.SaveSolutionAsSection;

namespace BelroTra.Dashboard.Views
{
	/// <summary>
	/// Interaction logic for SaveSolutionAsView.xaml
	/// </summary>
	[ServiceClass(ServiceType = typeof(ISectionView), ClientType = typeof(DashboardSaveSolutionAsSection))]
	partial class SaveSolutionAsView : UserControlEx, ISectionView
	{
		#region Constructors

		public SaveSolutionAsView() => this.InitializeComponent();

		#endregion

		#region Properties

		/// <summary>
		/// DataContext must be the save-as section; any other object makes this cast throw.
		/// </summary>
		private DashboardSaveSolutionAsSection Section => (DashboardSaveSolutionAsSection)this.DataContext;

		#endregion

		#region Event Handlers

		private void OnSaveAsButtonClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			
			// The wait cursor is released by the using block even if the save throws.
			using (WaitCursor.EnableAndLock())
				this.Section.SaveSolutionAs();
		}

		private void OnBrowseButtonClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;

			DashboardSaveSolutionAsSection section = this.Section;
			
			// The stored location is relative, so it is made absolute for the folder dialog; a
			// null location gives the dialog no starting folder.
			string initialFolderPath = section.Location;
			
			if (initialFolderPath != null)
				initialFolderPath = AppFolderPath.MakeAbsolute(initialFolderPath, checkExists: true);

			using (CommonOpenFileDialog dialog = new CommonOpenFileDialog
			{
				Title = "Select Location",
				IsFolderPicker = true,
				Multiselect = false,
				InitialDirectory = initialFolderPath,
				DefaultDirectory = initialFolderPath,
				ShowPlacesList = true,
				EnsureFileExists = true,
				EnsurePathExists = true,
				EnsureReadOnly = false,
				EnsureValidNames = true,
				AllowNonFileSystemItems = false,
				AddToMostRecentlyUsedList = false
			})
			{
				// Only a confirmed pick changes Location; SetLocation turns it back into relative
				// form and revalidates the folder and name.
				if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
				{
					section.SetLocation(dialog.FileName);
				}
			}
		}

		private void OnClearFilterButtonClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			ControllerBlueprint.Selector.Reset();
		}

		#endregion
	}
}
