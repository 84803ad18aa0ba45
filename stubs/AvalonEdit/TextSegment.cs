// Stand-in for the AvalonEdit package's TextSegment: only the members BelroTra calls.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A range of a document, from <see cref="StartOffset"/> up to (not including) <see cref="EndOffset"/>.</summary>
public class TextSegment
{
  private int startOffset_;
  private int length_;

  /// <summary>Moving the start keeps the length.</summary>
  public int StartOffset
  {
    get => startOffset_;
    set
    {
      ArgumentOutOfRangeException.ThrowIfNegative(value);
      startOffset_ = value;
    }
  }

  public int Length
  {
    get => length_;
    set
    {
      ArgumentOutOfRangeException.ThrowIfNegative(value);
      length_ = value;
    }
  }

  public int EndOffset => startOffset_ + length_;
}
