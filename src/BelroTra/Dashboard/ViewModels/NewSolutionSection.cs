/*
 * Creates a new solution from the name and location form. The current solution is closed first
 * when MainViewModel asks for replacement, and the close can cancel the whole step. The new
 * archive is saved as a new solution. The result becomes the loaded solution only when none is
 * loaded; otherwise it is disposed here and opened in another process. Afterwards the dashboard
 * closes and the name is checked again.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using Scripting.Controllers;
using System;

namespace BelroTra.Dashboard.ViewModels
{
	class NewSolutionSection : NewSolutionBaseSection
	{
		#region Constructors
		
		public NewSolutionSection(MainViewModel mvm) : base(mvm, "New Solution") { }

		#endregion

		#region Functions

		public void CreateSolution()
		{
			// Callers must check HasErrors first; creating with invalid input throws.
			if (this.HasErrors)
				throw new InvalidOperationException();

			// A declined close of the current solution cancels creation before anything is
			// written.
			if (this.MVM.ReplaceCurrentSolution && !this.CloseCurrentSolution())
				return;

			var archive = new SolutionArchive(this.Location, this.SolutionName);
            ControllerDesc selectedController = ControllerBlueprint.GetControllerDesc();
            var solution = SolutionDocument.Create(archive, this.MVM.Options, selectedController, this.SolutionName);

			archive.Save(solution, createNewSolution: true);

			// Solution is still set here when replacement was not requested, so the new one opens
			// through BelroTraComponent.Start.
			if (this.MVM.Solution == null)
			{
				this.MVM.Solution = solution;
			}
			else
			{
				solution.Dispose();
				Installer.BelroTraComponent.Start(archive.Info.SolutionFile.AbsolutePath, false, false);
			}

			this.MVM.DashboardOpen = false;
			// Rechecking now flags the name as already existing in the folder just written.
			this.RevalidateSolutionName();
		}
		#endregion
	}
}
