// Stand-in for the WindowsAPICodePack package's CommonFileDialog: only the members BelroTra calls.
using System.Collections.ObjectModel;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs;

/// <summary>
/// The settings both file dialogs share. <see cref="ShowDialog"/> shows the matching WPF dialog
/// (Microsoft.Win32) with these settings and keeps the chosen path in <see cref="FileName"/>.
/// </summary>
public abstract class CommonFileDialog : IDisposable
{
  private bool disposed_;

  public string? Title { get; set; }

  /// <summary>The folder the dialog opens in.</summary>
  public string? InitialDirectory { get; set; }

  /// <summary>The folder used when no folder was used recently.</summary>
  public string? DefaultDirectory { get; set; }

  /// <summary>
  /// The WPF dialogs always show the places pane, so this setting is kept but changes nothing.
  /// </summary>
  public bool ShowPlacesList { get; set; } = true;

  public bool EnsureFileExists { get; set; }

  public bool EnsurePathExists { get; set; }

  public bool EnsureValidNames { get; set; }

  public bool AddToMostRecentlyUsedList { get; set; } = true;

  public Collection<CommonFileDialogFilter> Filters { get; } = new();

  /// <summary>The chosen path after <see cref="ShowDialog"/> returned Ok; empty otherwise.</summary>
  public string FileName { get; private set; } = string.Empty;

  public CommonFileDialogResult ShowDialog()
  {
    ObjectDisposedException.ThrowIf(disposed_, this);

    var dialog = CreateDialog();
    if (Title != null)
      dialog.Title = Title;
    if (!string.IsNullOrEmpty(InitialDirectory))
      dialog.InitialDirectory = InitialDirectory;
    if (!string.IsNullOrEmpty(DefaultDirectory))
      dialog.DefaultDirectory = DefaultDirectory;
    dialog.ValidateNames = EnsureValidNames;
    dialog.AddToRecent = AddToMostRecentlyUsedList;

    if (dialog is FileDialog fileDialog)
    {
      fileDialog.CheckFileExists = EnsureFileExists;
      fileDialog.CheckPathExists = EnsurePathExists;
      if (Filters.Count != 0)
        fileDialog.Filter = string.Join("|", Filters.Select(filter => filter.ToWpfFilter()));
    }

    if (dialog.ShowDialog() == true)
    {
      FileName = GetChosenPath(dialog);
      return CommonFileDialogResult.Ok;
    }

    FileName = string.Empty;
    return CommonFileDialogResult.Cancel;
  }

  /// <summary>Builds the WPF dialog and applies the settings only the derived dialog has.</summary>
  private protected abstract CommonItemDialog CreateDialog();

  private protected virtual string GetChosenPath(CommonItemDialog dialog) => ((FileDialog)dialog).FileName;

  public void Dispose()
  {
    disposed_ = true;
    GC.SuppressFinalize(this);
  }
}
