/*
 * Code-behind for the main window, reading the solution through the MainViewModel in DataContext.
 * When that view model first arrives, the saved size or maximized state is applied. On closing,
 * the window state goes back into the options, the options are flushed, and the user is asked to
 * save a dirty solution. Toolbar clicks are forwarded to the solution; the selected controller is
 * built into a binary and exported to a path chosen in a save dialog. Custom minimize,
 * maximize/restore and close buttons drive WindowState.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.MetaCompiler;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace BelroTra;


public partial class MainWindow : Window
{
    /// <summary>
    /// Set once saved geometry has been applied, so later DataContext changes never resize the
    /// window again.
    /// </summary>
    private bool resized_;

    public MainWindow()
    {
        InitializeComponent();
    }


    /// <summary>
    /// Hard cast: throws if DataContext is not a MainViewModel; the result is null while no
    /// solution is loaded, which every caller checks.
    /// </summary>
    private SolutionDocument? Solution => ((MainViewModel) DataContext).Solution;


    private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Values other than a MainViewModel are ignored without setting the flag, so a later
        // MainViewModel can still apply the geometry.
        if (resized_ ||
            e.NewValue is not MainViewModel viewModel) return;

        resized_ = true;

        var options = viewModel.Options; 

        if (options.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
        else
        {
            var height = options.WindowHeight;
            var width = options.WindowWidth;

            // NaN in either dimension leaves the size declared in XAML in place.
            if (!double.IsNaN(height) && !double.IsNaN(width))
            {
                Height = height;
                Width = width;
            }
        }
    }


    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Save is bound at load time so Ctrl+S and other Save sources go through the dirty check
        // below.
        var command = new CommandBinding(ApplicationCommands.Save, SaveCmdExecuted, SaveCmdCanExecute);

        CommandBindings.Add(command);

        // Syncs the custom buttons with a maximized state that may already have been applied in
        // Window_DataContextChanged.
        RefreshMaximizeRestoreButton();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        var viewModel = (MainViewModel) DataContext;
        var options = viewModel.Options;

        // While maximized only the flag is stored, so the previously saved normal size is kept for
        // the next restore.
        if (WindowState == WindowState.Maximized)
        {
            options.WindowMaximized = true;
        }
        else
        {
            options.WindowMaximized = false;

            options.WindowHeight = Height;
            options.WindowWidth = Width;
        }

        // Options are flushed before the save prompt, so geometry persists even if the user then
        // cancels closing.
        options.Flush();

        var solution = viewModel.Solution;

        // With no solution or no unsaved changes, the window closes without a prompt.
        if (solution is not { IsDirty: true }) return;

        string caption = "BelroTra™.NET";

        var result = MessageBox.Show("Solution contains unsaved changes, save?", caption,
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            solution.Archive.Save(solution);

            // If the solution is still dirty after saving, closing is cancelled so the changes are
            // not lost.
            if (solution.IsDirty) e.Cancel = true;
        }
        else if (result == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
        }
    }



    private void SaveCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var solution = Solution;

        // Save stays disabled while nothing is loaded or nothing has changed.
        e.CanExecute = solution is { IsDirty: true };
    }

    private void SaveCmdExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        var solution = Solution;

        if (solution is not { IsDirty: true }) return;

        solution.Archive.Save(solution);
    }


    private void LaunchIRCaptureButtonClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        Installer.IRCaptureComponent.LaunchStatic();
    }

    private void OnRewindButtonClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        Solution?.RewindActiveDocument();
    }

    private void OnFastForwardButtonClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        Solution?.FastForwardActiveDocument();
    }


    private void AddController_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        
        // The returned task is not awaited, so the handler returns before the child exists.
        Solution?.ControllerContainer.CreateChildAsync();
    }

    private void AddDevice_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        
        Solution?.DeviceContainer.CreateChildAsync();
    }


    private void ExportBinaryButtonClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        var solution = Solution;

        if (solution is null) return;

        // Only the selected controller is exported; with no selection the click does nothing.
        var controller = solution.ControllerContainer.SelectedChild;

        if (controller is null) return;

        var binary = new ControllerBinary(controller);

        // The build runs before the dialog, so a path is only requested for a binary that
        // compiled.
        if (binary.Build())
        {
            string? target = GetBinaryPath(solution);
            if (target is null) return;

            binary.Export(target);
        }
        else
        {
            MessageBox.Show("Unexpected error compiling solution.",
                "BelroTra™.NET", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string? GetBinaryPath(SolutionDocument solution)
    {
        // Location is a Uri; its AbsolutePath is used as both the initial and the default folder
        // of the dialog.
        string? path = solution.Archive.Info.Location.AbsolutePath;

        using var dialog = new CommonSaveFileDialog
        {
            Title = "Save Controller Binary As",
            InitialDirectory = path,
            DefaultDirectory = path,
            OverwritePrompt = true,
            EnsureFileExists = false,
            EnsurePathExists = true,
            EnsureValidNames = true,
            ShowPlacesList = true,
            AddToMostRecentlyUsedList = false
        };

        dialog.Filters.Add(new CommonFileDialogFilter("BelroTra® Binary Files", "*.nbin"));

        // Null means the dialog was dismissed, which the caller treats as a silent cancel.
        return dialog.ShowDialog() == CommonFileDialogResult.Ok ? dialog.FileName : null;
    }


    private void StatusRecord_Click(object sender, RoutedEventArgs e)
    {
        if (Solution is not { } solution) return;

        // Assumes the sender is a Button whose DataContext is a StatusRecord; any other source
        // makes these casts throw.
        var button = (Button) sender;
        var record = (StatusRecord) button.DataContext;

        solution.BringToFront(record.Node);
    }


    /// <summary>
    /// Runs for every state change, including ones made by the system, so the custom buttons never
    /// show a stale state.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        
        RefreshMaximizeRestoreButton();
    }

    private void RefreshMaximizeRestoreButton()
    {
        if (WindowState == WindowState.Maximized)
        {
            MaximizeButton.Visibility = Visibility.Collapsed;
            RestoreButton.Visibility = Visibility.Visible;
        }
        else
        {
            MaximizeButton.Visibility = Visibility.Visible;
            RestoreButton.Visibility = Visibility.Collapsed;
        }
    }

    private void OnMinimizeButtonClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Toggles: maximized goes to normal, and normal or minimized goes to maximized.
    /// </summary>
    private void OnMaximizeRestoreButtonClick(object sender, RoutedEventArgs e) =>
        WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;

    private void OnCloseButtonClick(object sender, RoutedEventArgs e) => Close();
}
