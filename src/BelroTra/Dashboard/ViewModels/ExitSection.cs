/*
 * Ends the process with exit code 0, and the section is usable whatever the licence state.
 * Selecting it exits at once unless the loaded solution is dirty. SaveAndExit saves a dirty
 * solution first and exits only if that save cleared the dirty flag.
 */
using System;

namespace BelroTra.Dashboard.ViewModels
{
	class ExitSection : SectionBase
	{
		#region Constructor

		public ExitSection(MainViewModel mvm) : base(mvm, "Exit", isEnabled: true, ignoreLicenceActivated: true) { }

		#endregion

		#region SectionBase

		protected override void OnSelected()
		{
			var solution = MVM.Solution;

			if (solution == null || !solution.IsDirty)
				Exit();
		}

		#endregion

		#region FUnctions

		public static void Exit() => Environment.Exit(0);

		internal void SaveAndExit()
		{
			var solution = MVM.Solution;

			// With no solution loaded, SaveAndExit does nothing.
			if (solution == null)
				return;

			if (solution.IsDirty)
			{
				solution.Archive.Save(solution);

				if (solution.IsDirty)
					return;
			}

			Exit();
		}

		#endregion
	}
}
