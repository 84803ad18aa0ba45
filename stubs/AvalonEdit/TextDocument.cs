// Stand-in for the AvalonEdit package's TextDocument: only the members BelroTra calls.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// An editable text. Every change produces a new <see cref="Version"/>, raises <see cref="Changed"/>
/// at once and <see cref="TextChanged"/> after it, or at the outermost <see cref="EndUpdate"/> when
/// the change was made inside an update group.
/// </summary>
public sealed class TextDocument
{
  private string text_;
  private TextVersion version_;
  private int updateDepth_;
  private bool changedInUpdate_;

  public TextDocument() : this(string.Empty)
  {
  }

  public TextDocument(string text)
  {
    text_ = text ?? throw new ArgumentNullException(nameof(text));
    version_ = new TextVersion(this, 0);
  }

  /// <summary>Raised after each change, with the changed range.</summary>
  public event EventHandler<DocumentChangeEventArgs>? Changed;

  /// <summary>Raised once the text has changed and no update group is open any more.</summary>
  public event EventHandler? TextChanged;

  public int TextLength => text_.Length;

  public string Text => text_;

  /// <summary>The version of the current text; a new one is made after every change.</summary>
  public ITextSourceVersion Version => version_;

  public char GetCharAt(int offset)
  {
    if ((uint)offset >= (uint)text_.Length)
      throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset is outside the document.");
    return text_[offset];
  }

  public void BeginUpdate()
  {
    ++updateDepth_;
  }

  public void EndUpdate()
  {
    if (updateDepth_ == 0)
      throw new InvalidOperationException("EndUpdate without a matching BeginUpdate.");

    --updateDepth_;
    if (updateDepth_ == 0 && changedInUpdate_)
    {
      changedInUpdate_ = false;
      TextChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  /// <summary>Replaces <paramref name="length"/> characters at <paramref name="offset"/> with <paramref name="text"/>.</summary>
  public void Replace(int offset, int length, string text)
  {
    if (offset < 0 || offset > text_.Length)
      throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset is outside the document.");
    if (length < 0 || length > text_.Length - offset)
      throw new ArgumentOutOfRangeException(nameof(length), length, "Length reaches past the end of the document.");
    ArgumentNullException.ThrowIfNull(text);

    text_ = string.Concat(text_.AsSpan(0, offset), text, text_.AsSpan(offset + length));
    version_ = new TextVersion(this, version_.Number + 1);

    Changed?.Invoke(this, new DocumentChangeEventArgs(offset, length, text.Length));

    if (updateDepth_ == 0)
      TextChanged?.Invoke(this, EventArgs.Empty);
    else
      changedInUpdate_ = true;
  }

  private sealed class TextVersion : ITextSourceVersion
  {
    private readonly TextDocument owner_;

    public TextVersion(TextDocument owner, int number)
    {
      owner_ = owner;
      Number = number;
    }

    public int Number { get; }

    public int CompareAge(ITextSourceVersion other)
    {
      if (other is not TextVersion otherVersion || !ReferenceEquals(otherVersion.owner_, owner_))
        throw new ArgumentException("The versions belong to different documents.", nameof(other));
      return Number.CompareTo(otherVersion.Number);
    }
  }
}
