/*
 * A log entry stamped with local time at construction, with optional components joined by
 * backslashes, so "Io" and "Net" print as "[Io\Net]" between time and text.
 */
using System;

namespace WpfFramework.Utilities;

internal sealed class AppLogMessage {
  public AppLogMessage(string text) {
    Time = DateTime.Now;
    Text = text;
  }

  public AppLogMessage(string text, params string[] components)
      : this(text) {
    Component = string.Join('\\', components);
  }

  public DateTime Time {
    get;
  }

  public string? Component {
    get;
  }

  public string Text {
    get;
  }

  public override string ToString() => Component is null
      ? $"{Time:s} {Text}"
      : $"{Time:s} [{Component}] {Text}";
}
