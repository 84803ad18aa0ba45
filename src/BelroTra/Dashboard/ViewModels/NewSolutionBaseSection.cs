/*
 * Shared form for choosing a solution name and a location folder, with both values checked through
 * AsyncErrorSectionBase. The name check reads the DirectoryInfo produced by the folder check, so a
 * location change rechecks the folder first and then the name. Location and SelectedRecentLocation
 * are kept in step. A typed location selects the matching recent entry, or no entry, and choosing
 * a recent entry sets Location.
 */
using BelroTra.ViewModels;
using System;
using System.IO;
using System.Linq;
using WpfFramework.Utilities;

namespace BelroTra.Dashboard.ViewModels
{
	class NewSolutionBaseSection : AsyncErrorSectionBase
	{
		#region Fields

		private string solutionName_;
		private string? location_;
		private string? selectedRecentLocation_;
		private DirectoryInfo? locationDirectoryInfo_;

		#endregion

		#region Constructors

		public NewSolutionBaseSection(MainViewModel mvm, string title, bool isEnabled = true) : base(mvm, title, isEnabled)
		{
			var recentLocations = mvm.Options.RecentLocations;

			if (recentLocations.Count != 0)
			{
				// The first recent location is the default. Creating its folder here lets
				// ValidateFolder find it, and IO or access errors are ignored so ValidateFolder
				// reports the missing folder instead.
				var location = recentLocations[0];
				this.location_ = this.selectedRecentLocation_ = location.RelativePath;

				try
				{
					this.locationDirectoryInfo_ = Directory.CreateDirectory(location.AbsolutePath);
				}
				catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
			}

			// The folder is checked before the name is set, because the name check depends on the
			// DirectoryInfo set here.
			this.ValidateFolder();

			this.solutionName_ = "Untitled";
			this.ValidateSolutionName();
		}
		#endregion
		#region SectionBase

		protected override void OnSelected()
		{
			base.OnSelected();

			// Each time the section is selected, use the default solution name.
			this.SolutionName = "Untitled";
		}
		#endregion

		#region Properties

		public string? SolutionName
		{
			get => this.solutionName_;
			set
			{
				if (value == this.solutionName_)
					return;

				this.solutionName_ = value;
				this.ValidateSolutionName();
				this.RaisePropertyChanged("SolutionName");
			}
		}

		private void ValidateSolutionName()
		{
			this.BeginValidation("SolutionName");

			// A name must be non-blank, with no leading or trailing whitespace and no invalid
			// file-name characters; "My:Sol" fails on ':'. Only a valid name is then compared with
			// the top-level entries of an existing folder.
			if (string.IsNullOrWhiteSpace(this.solutionName_) || char.IsWhiteSpace(this.solutionName_[0]) || char.IsWhiteSpace(this.solutionName_[^1]) || this.solutionName_.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
			{
				this.AddError("Empty or invalid solution name");
			}
			else if (this.locationDirectoryInfo_ != null && this.locationDirectoryInfo_.Exists)
			{
				string solutionPath = SolutionInfo.MakeSolutionPath(this.solutionName_);

				// Files and subfolders directly in the folder are both compared; any match through
				// AppFolderPath.Matches marks the name as taken.
				if (System.Linq.Enumerable.Any(this.locationDirectoryInfo_.EnumerateFileSystemInfos(), (FileSystemInfo fileInfo) => AppFolderPath.Matches(solutionPath, fileInfo.Name)))
					this.AddError("Solution name already exists");
			}

			this.EndValidation();
		}

		/// <summary>
		/// Lets derived sections recheck after writing a solution, so the name just used now shows
		/// as already existing.
		/// </summary>
		protected void RevalidateSolutionName() => this.ValidateSolutionName();

		public string? Location
		{
			get => this.location_;
			set
			{
				if (value == this.location_)
					return;

				this.location_ = value;
				// Folder before name: the name check must see the DirectoryInfo for the new
				// location.
				this.ValidateFolder();
				this.ValidateSolutionName();
				this.RaisePropertyChanged("Location");

				// When the value came from the recent-location selection, the selection already
				// matches and nothing more is synced.
				if (value == this.selectedRecentLocation_)
					return;

				if(value == null)
				{
					this.selectedRecentLocation_ = null;
				}
				else
				{
					var filteredLocation = Options.RecentLocations.FirstOrDefault((location) => location.Matches(value));
					// A typed path that matches no recent entry clears the selection.
					this.selectedRecentLocation_ = filteredLocation == default ? null : filteredLocation.RelativePath;
				}

				this.RaisePropertyChanged("SelectedRecentLocation");
			}
		}

		public void SetLocation(string? location)
		{
			// Paths such as a browse result are stored in relative form; a null or empty path is
			// assigned as it is.
			if (location != null && location.Length > 0)
				location = AppFolderPath.MakeRelative(location);

			this.Location = location;
		}

		public string? SelectedRecentLocation
		{
			get => this.selectedRecentLocation_;
			set
			{
				if (value == this.selectedRecentLocation_)
					return;

				this.selectedRecentLocation_ = value;
				this.RaisePropertyChanged("SelectedRecentLocation");

				// Clearing the selection leaves Location unchanged; only a chosen entry is copied
				// into Location.
				if (value != null)
					this.Location = value;
			}
		}

		private void ValidateFolder()
		{
			this.BeginValidation("Location");

			try
			{
				// An empty or null location, a path that MakeAbsolute rejects, and a folder that
				// does not exist all end in the same "Cannot locate folder" error.
				if(this.location_ == null || this.location_.Length == 0)
				{
					this.locationDirectoryInfo_ = null;
				}
				else
				{
					string absolutePath = AppFolderPath.MakeAbsolute(this.location_, checkExists: true);
					this.locationDirectoryInfo_ = new DirectoryInfo(absolutePath);
				}
			}
			catch (Exception ex) when (ex is ArgumentException || ex is System.Security.SecurityException || ex is PathTooLongException)
			{
				this.locationDirectoryInfo_ = null;
			}

			if (this.locationDirectoryInfo_ == null || !this.locationDirectoryInfo_.Exists)
				this.AddError("Cannot locate folder");

			this.EndValidation();
		}
		#endregion
	}
}
