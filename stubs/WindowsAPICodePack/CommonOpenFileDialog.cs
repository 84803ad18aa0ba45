// Stand-in for the WindowsAPICodePack package's CommonOpenFileDialog: only the members BelroTra calls.
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs;

/// <summary>
/// Picks a file (WPF OpenFileDialog) or, with <see cref="IsFolderPicker"/>, a folder
/// (WPF OpenFolderDialog).
/// </summary>
public sealed class CommonOpenFileDialog : CommonFileDialog
{
  public bool IsFolderPicker { get; set; }

  /// <summary>With several items chosen, <see cref="CommonFileDialog.FileName"/> holds the first.</summary>
  public bool Multiselect { get; set; }

  /// <summary>Extension added to a typed name that has none; "nsln" and ".nsln" both work.</summary>
  public string? DefaultExtension { get; set; }

  /// <summary>
  /// The WPF dialogs have no switch for read-only results, so this setting is kept but changes
  /// nothing.
  /// </summary>
  public bool EnsureReadOnly { get; set; }

  /// <summary>
  /// The WPF dialogs only return file-system items, so this setting is kept but changes nothing.
  /// </summary>
  public bool AllowNonFileSystemItems { get; set; }

  private protected override CommonItemDialog CreateDialog()
  {
    if (IsFolderPicker)
      return new OpenFolderDialog { Multiselect = Multiselect };

    var dialog = new OpenFileDialog { Multiselect = Multiselect };
    if (!string.IsNullOrEmpty(DefaultExtension))
      dialog.DefaultExt = DefaultExtension.TrimStart('.');
    return dialog;
  }

  private protected override string GetChosenPath(CommonItemDialog dialog) =>
    dialog is OpenFolderDialog folderDialog ? folderDialog.FolderName : base.GetChosenPath(dialog);
}
