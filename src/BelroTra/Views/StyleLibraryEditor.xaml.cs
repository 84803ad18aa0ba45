/*
 * Routes the style library editor's button clicks and list selections to the StyleLibrary view
 * model held in DataContext. Most handlers do nothing when DataContext is not a StyleLibrary. The
 * two selection handlers instead take the newly added item and ask its Solution to bring it to
 * front. Button styles and visual states form two levels, so visual state actions work only on the
 * selected button style's VisualStateContainer. The view keeps no state of its own; every action
 * is delegated to the view model.
 */
using BelroTra.ViewModels.Theming;
using VisualState = BelroTra.ViewModels.Theming.VisualState;
using BelroTra.Views.ControlTypes;
using BelroTra.Views.Forms;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views;
/// <summary>
/// Interaction logic for StyleLibraryEditor.xaml
/// </summary>
[ServiceClass(typeof(IViewModelView), ClientType = typeof(StyleLibrary))]
partial class StyleLibraryEditor : UserControlEx, IViewModelView
{
    public StyleLibraryEditor()
    {
        InitializeComponent();
    }
    private void UpdateTheme_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if ((DataContext is not StyleLibrary styleLibrary)) return;
        styleLibrary.UpdateTheme();
    }
    /// <summary>
    /// async void because it awaits the modal form; the theme is created only after the form
    /// returns true.
    /// </summary>
    private async void NewTheme_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((DataContext is not StyleLibrary selectedLibrary)) return;

        var form = new NewThemeForm();
        var factory = new NewThemeBlueprint();
        if (!await form.ShowFormAsync(factory)) return;

        // factory.Key is the key entered in the form; NameValidator checks it against the theme
        // library for duplicates while the form is open.
        selectedLibrary.CreateAndUseNewTheme(factory.Key);
    }
    private void ResetLibrary_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        styleLibrary.ResetLibrary();
    }
    /// <summary>
    /// Unlike the handlers above, this one and the two below mark the event handled only after the
    /// action runs, so with no StyleLibrary the click keeps bubbling.
    /// </summary>
    private void ResetFontButton_Click(object sender, RoutedEventArgs e)
    {
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        styleLibrary.ResetAllStylesFont();
        e.Handled = true;
    }
    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        // Apply and Cancel below are paired: one commits deferred style updates and the other
        // discards them.
        styleLibrary.ApplyDeferredUpdates();
        e.Handled = true;
    }
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        styleLibrary.CancelDeferredUpdates();
        e.Handled = true;
    }

    private void ButtonStyles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        e.Handled = true;
        // A selection change that only removes items, such as clearing the list, has nothing to
        // bring forward.
        if (e.AddedItems.Count == 0) return;
        // The cast assumes the list holds only ButtonStyle items; any other item type throws here.
        var selectedItem = (ButtonStyle)e.AddedItems[0];
        // Skipping already selected items means BringToFront runs only when the view model does
        // not yet mark the item selected.
        if (selectedItem.IsSelected) return;
        selectedItem.Solution.BringToFront(selectedItem, true);
    }
    private void AddButtonStyle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        // The new button style is created through its container, with true passed to CreateChild.
        styleLibrary.ButtonStyleContainer.CreateChild(true);
    }
    private void CloneButtonStyle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        var selectedButtonStyle = styleLibrary.ButtonStyleContainer.SelectedChild;
        if (selectedButtonStyle is null) return;

        // The clone is then brought to front so it becomes the selected button style.
        ButtonStyle clone = ButtonStyleFactory.Clone(selectedButtonStyle);
        clone.Solution.BringToFront(clone, true);
    }
    private void VisualStates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        e.Handled = true;
        if (e.AddedItems.Count == 0) return;
        var selectedItem = (VisualState)e.AddedItems[0];
        if (selectedItem.IsSelected) return;
        selectedItem.Solution.BringToFront(selectedItem, true);
    }
    private void AddVisualState_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        var selectedButtonStyle = styleLibrary.ButtonStyleContainer.SelectedChild;
        // A visual state can only be added when a button style is selected; otherwise nothing
        // happens.
        if (selectedButtonStyle is null) return;
        selectedButtonStyle.VisualStateContainer.CreateChild(true);
    }
    private void CloneVisualState_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        var selectedButtonStyle = styleLibrary.ButtonStyleContainer.SelectedChild;
        if (selectedButtonStyle is null) return;

        var selectedVisualState = selectedButtonStyle.VisualStateContainer.SelectedChild;
        // Both a selected button style and a selected visual state in it are needed before
        // cloning.
        if (selectedVisualState is null) return;

        VisualState clone = ButtonStyleFactory.Clone(selectedVisualState);
        clone.Solution.BringToFront(clone, true);
    }
    /// <summary>
    /// Moves the selected visual state of the selected button style one place up; the first state
    /// stays where it is.
    /// </summary>
    private void MoveUpVisualState_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((DataContext is not StyleLibrary styleLibrary)) return;
        // The null-conditional chain makes the click do nothing when no style or no state is
        // selected.
        styleLibrary.ButtonStyleContainer.SelectedChild?.VisualStateContainer.SelectedChild?.MoveUp();
    }
}
