/*
 * Lists every .nsln file under a location and opens the chosen one. A Location change rescans the
 * folder tree and raises notices for both properties. The constructor starts from the first recent
 * location. Opening replaces the loaded solution when MainViewModel asks for it. Otherwise, with a
 * solution still loaded, the file opens in another process.
 */
using BelroTra.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using WpfFramework.Utilities;

namespace BelroTra.Dashboard.ViewModels
{
	class OpenSolutionSection : SectionBase
	{
		#region Fields

		private string? location_;

		#endregion

		#region Properties

		public string? Location
		{
			get => this.location_;
			set
			{
				if (value == this.location_)
					return;

				this.location_ = value;
				this.RaisePropertyChanged("Location");
				// A null location gives an empty list instead of a scan.
				this.LocationSolutions = value == null ? Array.Empty<SolutionInfo>() : GetSolutions(value);

				this.RaisePropertyChanged("LocationSolutions");
			}
		}

		public IReadOnlyList<SolutionInfo> LocationSolutions { get; private set; }

		#endregion

		#region Constructors

		public OpenSolutionSection(MainViewModel mvm) : base(mvm, "Open Solution")
		{
			var recentLocations = mvm.Options.RecentLocations;

			if(recentLocations.Count == 0)
			{
				this.LocationSolutions = Array.Empty<SolutionInfo>();
			}
			else
			{
				var location = recentLocations[0];
				this.location_ = location.RelativePath;
				this.LocationSolutions = GetSolutions(location.AbsolutePath);
			}
		}
		#endregion

		#region Functions

		/// <summary>
		/// Walks the tree breadth first, so the results are ordered by folder depth. Any listed
		/// exception stops the whole walk, writes two log lines and returns an empty list, dropping
		/// results already found.
		/// </summary>
		private static IReadOnlyList<SolutionInfo> GetSolutions(string location)
		{
			try
			{
				location = AppFolderPath.MakeAbsolute(location, checkExists: true);
				var directory = new DirectoryInfo(location);

				// A missing folder is not an error: it gives an empty list without logging.
				if (!directory.Exists)
					return Array.Empty<SolutionInfo>();
				
				var queue = new Queue<DirectoryInfo>();
				queue.Enqueue(directory);

				var list = new List<SolutionInfo>();

				while (queue.Count != 0)
				{
					directory = queue.Dequeue();

					foreach (FileInfo fileInfo in directory.GetFiles("*.nsln"))
					{
						string fileName = fileInfo.FullName;
						list.Add(new SolutionInfo(fileName));
					}

					foreach (DirectoryInfo subDirectory in directory.GetDirectories())
					{
						queue.Enqueue(subDirectory);
					}
				}

				return list.AsReadOnly();
			}
			catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
			{
				AppLog.Append("Unexpected error");
				AppLog.Append("=> " + ex.Message);
				return Array.Empty<SolutionInfo>();
			}
		}

		public void OpenSolution(SolutionInfo solutionInfo)
		{
			if (this.MVM.ReplaceCurrentSolution && !this.CloseCurrentSolution())
				return;

			// Solution is null here after a completed replacement, or when none was loaded; the
			// file is loaded into this window only then.
			if (this.MVM.Solution == null)
			{
				var archive = new SolutionArchive(solutionInfo);
				var solution = archive.Load(this.MVM.Options);

				// When loading fails, the archive is disposed and the current state stays as it
				// was.
				if (solution != null)
					this.MVM.Solution = solution;
				else
					archive.Dispose();
			}
			else
			{
				Installer.BelroTraComponent.Start(solutionInfo.SolutionFile.AbsolutePath, false, false);
			}

			this.MVM.DashboardOpen = false;
		}
		#endregion
	}
}
