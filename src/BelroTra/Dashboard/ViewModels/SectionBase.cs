/*
 * Base for dashboard sections that holds the owning main view model, a title, and enabled,
 * highlighted and selected flags with change notification. Being enabled also needs an activated
 * licence unless the section opts out, and OnLicenceActivated replays the enable hook once the
 * licence arrives. Selecting a section makes it the main view model's selected section and runs
 * OnSelected. CloseCurrentSolution offers to save a dirty solution before clearing it.
 */
using System.Windows;
using WpfFramework.Mvvm;
using BelroTra.ViewModels;

namespace BelroTra.Dashboard.ViewModels;

internal abstract class SectionBase : ObservableObject
{
    /// <summary>
    /// When true, IsEnabled ignores licence activation and follows isEnabled_ alone.
    /// </summary>
    private readonly bool ignoreLicenceActivated_;
    private bool isEnabled_;
    private bool isHighlighted_;
    private bool isSelected_;

    protected SectionBase(MainViewModel mvm, string title, bool isEnabled = true)
        : this(mvm, title, isEnabled, false) { }

    protected SectionBase(MainViewModel mvm, string title, bool isEnabled, bool ignoreLicenceActivated)
    {
        ignoreLicenceActivated_ = ignoreLicenceActivated;
        MVM = mvm;
        Title = title;
        isEnabled_ = isEnabled;
    }

    public MainViewModel MVM { get; }
    public OptionsViewModel Options => MVM.Options;

    public string Title { get; }

    public virtual void OnDashboardOpenChanged(bool dashboardOpen) { }
    public virtual void OnSolutionChanged(SolutionDocument solution, SolutionDocument previousSolution) { }
    public virtual void OnIsDirtyChanged(bool isDirty) { }

    public bool IsEnabled
    {
        get => isEnabled_ && (ignoreLicenceActivated_ || MVM.LicenceActivated);
        protected set
        {
            if (value == isEnabled_)
                return;

            isEnabled_ = value;
            // While the licence gate hides the change, the field updates silently, and
            // OnLicenceActivated raises the hook and notification later.
            if (!ignoreLicenceActivated_ && !MVM.LicenceActivated)
                return;

            if (isEnabled_)
                OnIsEnabled();

            RaisePropertyChanged();
        }
    }

    public void OnLicenceActivated()
    {
        // Only sections that have just become enabled need the hook.
        if (ignoreLicenceActivated_ || !isEnabled_)
            return;

        OnIsEnabled();

        RaisePropertyChanged(nameof(IsEnabled));
    }

    protected virtual void OnIsEnabled() { }

    public bool IsHighlighted
    {
        get => isHighlighted_;
        protected set
        {
            if (value == isHighlighted_)
                return;

            isHighlighted_ = value;
            RaisePropertyChanged();
            MVM.UpdateDashboardHighlighted();
        }
    }
    /// <summary>
    /// Sets the field without notifying or calling the main view model.
    /// </summary>
    protected void SetIsHighlightedFromConstructor(bool value) => isHighlighted_ = value;

    public bool IsSelected
    {
        get => isSelected_;
        set
        {
            if (value == isSelected_)
                return;

            isSelected_ = value;
            RaisePropertyChanged();
            if (value)
            {
                // Assigns only when different, so a selection started from the main view model is
                // not reassigned.
                if (MVM.SelectedSection != this)
                    MVM.SelectedSection = this;

                OnSelected();
            }
            else
            {
                if (MVM.SelectedSection == this)
                    MVM.SelectedSection = null;
            }
        }
    }
    protected virtual void OnSelected() { }

    protected bool CloseCurrentSolution()
    {
        var solution = MVM.Solution;
        if (solution is { IsDirty: true })
        {
            var result = MessageBox.Show("Solution contains unsaved changes, save before continuing?", "BelroTra™.NET", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                solution.Archive.Save(solution);
                // A save that leaves the solution dirty counts as failure, so the close is
                // abandoned.
                if (solution.IsDirty)
                    return false;
            }
            else if (result == MessageBoxResult.Cancel)
                return false;
        }

        MVM.Solution = null;

        return true;
    }
}
