/*
 * Saves a copy of the loaded solution under a new name and location, reusing the form from
 * NewSolutionBaseSection. The section is enabled only while a solution is loaded. Selecting it
 * fills in the current solution's name. SaveSolutionAs writes the copy, then either loads it as
 * the current solution or opens it in another process.
 */
using BelroTra.ViewModels;
using System;

namespace BelroTra.Dashboard.ViewModels
{
	class SaveSolutionAsSection : NewSolutionBaseSection
	{
		#region Initialization

		public SaveSolutionAsSection(MainViewModel mvm) : base(mvm, "Save Solution As", mvm.Solution != null) { }

		#endregion

		public override void OnSolutionChanged(SolutionDocument? solution, SolutionDocument? previousSolution)
		{
			base.OnSolutionChanged(solution, previousSolution);
			this.IsEnabled = solution != null;
		}

		protected override void OnSelected()
		{
			var solution = this.MVM.Solution;

			if (solution == null)
			{
				// With no solution loaded, the base default name "Untitled" is used instead.
				base.OnSelected();
				return;
			}

			this.SolutionName = solution.Name;
		}

		#region Functions

		public void SaveSolutionAs()
		{
			if (this.HasErrors)
				throw new InvalidOperationException();

			var oldSolution = this.MVM.Solution;
			var newArchive = new SolutionArchive(this.Location, this.SolutionName);
			// The copy's assets are written from the current solution and its archive before
			// either path below runs.
			newArchive.SaveCloneAssets(oldSolution, oldSolution.Archive);

			if(this.MVM.ReplaceCurrentSolution)
			{
				oldSolution = newArchive.Load(this.MVM.Options);

				// When loading the copy fails, the new archive is disposed and the old solution
				// stays loaded.
				if (oldSolution != null)
					this.MVM.Solution = oldSolution;
				else
					newArchive.Dispose();
			}
			else
			{
				// The file info is taken before Dispose, so the path is still at hand to start the
				// other process.
				var newFile = newArchive.Info.SolutionFile;
				newArchive.Dispose();
				Installer.BelroTraComponent.Start(newFile.AbsolutePath, false, false);
			}

			this.MVM.DashboardOpen = false;
			this.MVM.SelectedSection = this.MVM.GetPreiousSection();

			// Rechecking shows the name as already taken in the folder just written.
			this.RevalidateSolutionName();
		}
		#endregion
	}
}
