// Stand-in for the WindowsAPICodePack package's CommonFileDialogResult: only the members BelroTra calls.
namespace Microsoft.WindowsAPICodePack.Dialogs;

public enum CommonFileDialogResult
{
  None = 0,
  Ok = 1,
  Cancel = 2,
}
