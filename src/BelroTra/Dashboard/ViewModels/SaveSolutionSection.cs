/*
 * Dashboard entry that saves a dirty solution, closes the dashboard and reselects the previous
 * section.
 */
using BelroTra.ViewModels;

namespace BelroTra.Dashboard.ViewModels;

internal class SaveSolutionSection: SectionBase
{
    public SaveSolutionSection(MainViewModel mvm)
        : base(mvm, "Save Solution", mvm.Solution is { IsDirty: true }) { }

    /// <summary>
    /// Tracks dirtiness, so the stored enabled flag is set only while unsaved changes exist.
    /// </summary>
    public override void OnIsDirtyChanged(bool isDirty) => IsEnabled = isDirty;

    protected override void OnSelected()
    {
        var solution = MVM.Solution;
        if (solution is not { IsDirty: true })
            return;

        solution.Archive.Save(solution);

        MVM.DashboardOpen = false;
        MVM.SelectedSection = MVM.GetPreiousSection();
    }
}
