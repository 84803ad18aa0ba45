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

  /// <summary>Moving the end keeps the start and changes the length.</summary>
  public int EndOffset
  {
    get => startOffset_ + length_;
    set
    {
      if (value < startOffset_)
        throw new ArgumentOutOfRangeException(nameof(value), value, "The end cannot be before the start.");
      length_ = value - startOffset_;
    }
  }
}
