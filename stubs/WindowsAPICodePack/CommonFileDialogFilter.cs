// Stand-in for the WindowsAPICodePack package's CommonFileDialogFilter: only the members BelroTra calls.
namespace Microsoft.WindowsAPICodePack.Dialogs;

/// <summary>
/// A named file filter. The extension list is separated by ',' or ';'; each entry may be written
/// "*.ext", ".ext" or "ext".
/// </summary>
public sealed class CommonFileDialogFilter
{
  private readonly string displayName_;
  private readonly string[] extensions_;

  public CommonFileDialogFilter(string displayName, string extensionList)
  {
    ArgumentNullException.ThrowIfNull(displayName);
    ArgumentNullException.ThrowIfNull(extensionList);

    displayName_ = displayName;
    extensions_ = extensionList
      .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Select(ext => ext.TrimStart('*').TrimStart('.'))
      .Where(ext => ext.Length != 0)
      .ToArray();
  }

  /// <summary>The filter as one "Name|*.ext;*.ext2" entry of a WPF Filter string.</summary>
  internal string ToWpfFilter()
  {
    var patterns = extensions_.Length == 0 ? "*.*" : string.Join(";", extensions_.Select(ext => "*." + ext));
    return displayName_ + "|" + patterns;
  }
}
