/*
 * Closes the current solution from the dashboard, and is enabled only while a solution is loaded.
 * Selecting the section closes a clean solution at once and leaves a dirty one open. CloseSolution
 * drops the solution without saving, and SaveAndCloseSolution saves it first. After closing, the
 * dashboard moves to New Solution when there are no recent solutions and to Open Solution
 * otherwise.
 */
using BelroTra.Dashboard.Views;
using BelroTra.ViewModels;

namespace BelroTra.Dashboard.ViewModels
{
	class CloseSolutionSection : SectionBase
	{
		#region Constructors

		public CloseSolutionSection(MainViewModel mvm) : base(mvm, "Close Solution", mvm.Solution != null) { }

		#endregion

		#region SectionBase

		public override void OnSolutionChanged(SolutionDocument? solution, SolutionDocument? previousSolution)
		{
			IsEnabled = solution != null;
		}

		protected override void OnSelected()
		{
			SolutionDocument solution = MVM.Solution;

			// A solution with unsaved changes is not closed on selection, so its changes are not
			// lost; one of the explicit methods must be called.
			if (solution == null || solution.IsDirty)
				return;

			this.OnSolutionClosed();
		}
		#endregion

		#region Functions

		public void CloseSolution()
		{
			if (this.MVM.Solution == null)
				return;

			this.OnSolutionClosed();
		}

		internal void SaveAndCloseSolution()
		{
			SolutionDocument? solution = this.MVM.Solution;

			if (solution == null)
				return;

			if(solution.IsDirty)
			{
				solution.Archive.Save(solution);

				// If the save did not clear the dirty flag, the solution stays open instead of
				// being discarded.
				if (solution.IsDirty)
					return;
			}

			this.OnSolutionClosed();
		}

		private void OnSolutionClosed()
		{
			this.MVM.Solution = null;

			if (Options.RecentSolutions.Count == 0)
				this.MVM.SelectedSection = MVM.NewSolutionSection;
			else
				this.MVM.SelectedSection = MVM.OpenSolutionSection;
		}
		#endregion
	}
}
