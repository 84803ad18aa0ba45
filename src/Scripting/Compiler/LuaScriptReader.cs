/*
 * Wraps a TextReader so callers can look one character ahead with Peek before consuming it with
 * Read, while Offset counts Read calls made before end of stream is recorded.
 */
using System.IO;

namespace Scripting.Compiler;

internal sealed class LuaScriptReader {
  public LuaScriptReader(TextReader textReader) {
    textReader_ = textReader;
  }

  public int Peek() {
    if (endOfStream_)
      return -1;
    if (lastPeek_ != -1)
      return lastPeek_;
    return lastPeek_ = textReader_.Read();
  }

  public int Read() {
    if (endOfStream_)
      return -1;
    // After a peek, Read returns the cached character and refills the lookahead at once.
    if (lastPeek_ != -1) {
      int result = lastPeek_;
      lastPeek_ = textReader_.Read();
      ++offset_;
      return result;
    }
    int c = textReader_.Read();
    endOfStream_ = (c == -1);
    ++offset_;
    return c;
  }

  public int Offset => offset_;

  readonly TextReader textReader_;
  bool endOfStream_;
  int offset_;
  int lastPeek_ = -1;
}
