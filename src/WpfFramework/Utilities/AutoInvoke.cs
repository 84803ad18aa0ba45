using System;

namespace WpfFramework.Utilities;

/// <summary>Calls a given Action on <see cref="IDisposable.Dispose"/>.</summary>
internal sealed class AutoInvoke : IOperationScope, IDisposable {
  public AutoInvoke(Action action) {
    action_ = action;
  }

  /// <summary>
  /// Dispose runs the action every time it is called, not just once.
  /// </summary>
  void IDisposable.Dispose() {
    action_();
  }

  readonly Action action_;
}
