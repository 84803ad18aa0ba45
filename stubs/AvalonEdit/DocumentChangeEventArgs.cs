// Stand-in for the AvalonEdit package's DocumentChangeEventArgs: only the members BelroTra calls.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// One change of a document: <see cref="RemovalLength"/> characters at <see cref="Offset"/> were
/// replaced by <see cref="InsertionLength"/> new ones.
/// </summary>
public class DocumentChangeEventArgs : EventArgs
{
  public DocumentChangeEventArgs(int offset, int removalLength, int insertionLength)
  {
    ArgumentOutOfRangeException.ThrowIfNegative(offset);
    ArgumentOutOfRangeException.ThrowIfNegative(removalLength);
    ArgumentOutOfRangeException.ThrowIfNegative(insertionLength);
    Offset = offset;
    RemovalLength = removalLength;
    InsertionLength = insertionLength;
  }

  public int Offset { get; }

  public int RemovalLength { get; }

  public int InsertionLength { get; }
}
