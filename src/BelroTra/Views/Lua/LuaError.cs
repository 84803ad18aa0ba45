using ICSharpCode.AvalonEdit.Document;

namespace BelroTra.Views.Lua;

/// <summary>
/// An analyser error placed in a script: its segment follows the edits of the script's document.
/// </summary>
class LuaError
{
    public LuaError(Scripting.Compiler.LuaError error)
    {
        Segment = new TextSegment { StartOffset = error.Offset, Length = error.Length };
        Text = error.Text;
    }

    public TextSegment Segment { get; }

    public string Text { get; }

    /// <summary>
    /// True when the analyser reported the same error at the segment's current place.
    /// </summary>
    public bool Equals(Scripting.Compiler.LuaError error)
        => Segment.StartOffset == error.Offset && Segment.Length == error.Length && Text == error.Text;
}
