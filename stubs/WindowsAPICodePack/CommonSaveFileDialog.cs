// Stand-in for the WindowsAPICodePack package's CommonSaveFileDialog: only the members BelroTra calls.
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs;

/// <summary>Chooses a file to save to (WPF SaveFileDialog).</summary>
public sealed class CommonSaveFileDialog : CommonFileDialog
{
  /// <summary>Asks before an existing file is chosen.</summary>
  public bool OverwritePrompt { get; set; } = true;

  private protected override CommonItemDialog CreateDialog() =>
    new SaveFileDialog { OverwritePrompt = OverwritePrompt };
}
