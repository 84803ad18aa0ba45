// Stand-in for the AvalonEdit package's TextSegmentCollection<T>: only the members BelroTra calls.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// A set of segments that follow the edits of a document through <see cref="UpdateOffsets"/>.
/// Segments are held by reference.
/// </summary>
public sealed class TextSegmentCollection<T> where T : TextSegment
{
  private readonly HashSet<T> segments_ = new(ReferenceEqualityComparer.Instance);

  public void Add(T item)
  {
    ArgumentNullException.ThrowIfNull(item);
    segments_.Add(item);
  }

  /// <summary>Returns false when the segment was not in the collection.</summary>
  public bool Remove(T item) => item != null && segments_.Remove(item);

  /// <summary>
  /// Moves the segments for one change: segments after the change shift by the difference in
  /// length, segments that overlap the change shrink or grow with it, segments before it stay.
  /// A segment lying wholly inside the removed text is collapsed to an empty segment at the change
  /// offset and dropped from the collection.
  /// </summary>
  public void UpdateOffsets(DocumentChangeEventArgs e)
  {
    ArgumentNullException.ThrowIfNull(e);

    var offset = e.Offset;
    var removalEnd = offset + e.RemovalLength;
    var delta = e.InsertionLength - e.RemovalLength;

    segments_.RemoveWhere(segment =>
    {
      var start = segment.StartOffset;
      var end = segment.EndOffset;

      if (e.RemovalLength > 0 && start >= offset && end <= removalEnd)
      {
        segment.StartOffset = offset;
        segment.Length = 0;
        return true;
      }

      // Text inserted right at a segment's end is not taken into the segment.
      if (end <= offset)
        return false;

      // A start inside the removed text moves to the change offset, so the segment takes in the
      // replacing text; an end inside it moves past the inserted text. Text inserted right at a
      // segment's start pushes the segment along.
      var newStart = start < offset ? start : start >= removalEnd ? start + delta : offset;
      var newEnd = end >= removalEnd ? end + delta : offset + e.InsertionLength;

      segment.StartOffset = newStart;
      segment.Length = newEnd - newStart;
      return false;
    });
  }
}
