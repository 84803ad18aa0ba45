// Stand-in for the WindowsAPICodePack package's CommonFileDialogResult: only the members BelroTra calls.
namespace Microsoft.WindowsAPICodePack.Dialogs;

public enum CommonFileDialogResult
{
  Ok = 1,
  Cancel = 2,
}
