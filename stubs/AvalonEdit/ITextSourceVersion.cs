// Stand-in for the AvalonEdit package's ITextSourceVersion: only the members BelroTra calls.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>One version of a document's text.</summary>
public interface ITextSourceVersion
{
  /// <summary>
  /// Negative when this version is older than <paramref name="other"/>, zero when they are the same
  /// version, positive when this one is newer. Throws <see cref="ArgumentException"/> when
  /// <paramref name="other"/> belongs to another document.
  /// </summary>
  int CompareAge(ITextSourceVersion other);
}
