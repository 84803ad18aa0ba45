/*
 * Shows the wait cursor on the UI thread in two modes that share static state. Enable sets the
 * cursor until the dispatcher next goes idle. Each EnableAndLock scope keeps it until the last
 * open scope is disposed, which then queues the idle-time restore. Every entry point throws when
 * called off the dispatcher thread.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace WpfFramework.Utilities {
  internal static class WaitCursor {
    private static DispatcherOperation? restoreOperation_ = null;
    private static Int32 lockCount_ = 0;

    public static void Enable() {
      Dispatcher dispatcher = Application.Current.Dispatcher;
      if (!dispatcher.CheckAccess()) {
        throw new InvalidOperationException();
      }
      // While a lock is held or a restore is already queued, the cursor is already the wait
      // cursor, so nothing is done.
      if (lockCount_ == 0 && restoreOperation_ == null) {
        Mouse.OverrideCursor = Cursors.Wait;
        restoreOperation_ = dispatcher.BeginInvoke(RestoreCursor, DispatcherPriority.ApplicationIdle);
      }
    }

    private static void RestoreCursor() {
      Mouse.OverrideCursor = null;
      restoreOperation_ = null;
    }

    public static IDisposable EnableAndLock() {
      return new WaitCursorLock();
    }

    private class WaitCursorLock: IDisposable {
      private Boolean disposed_;
      public WaitCursorLock() {
        Dispatcher dispatcher = Application.Current.Dispatcher;
        if(!dispatcher.CheckAccess()) {
          throw new InvalidOperationException();
        }
        if(++lockCount_ == 1) {
          // The first lock either sets the cursor or, if a restore from Enable is pending, aborts
          // it so the cursor stays until the lock ends.
          if(restoreOperation_ == null) {
            Mouse.OverrideCursor = Cursors.Wait;
          }
          else {
            restoreOperation_.Abort();
            restoreOperation_ = null;
          }
        }
      }
      ~WaitCursorLock() {
        InternalDispose();
      }
      public void Dispose() {
        InternalDispose();
        GC.SuppressFinalize(this);
      }
      private void InternalDispose() {
        if(disposed_) {
          return;
        }
        disposed_ = true;
        Dispatcher dispatcher = Application.Current.Dispatcher;
        if(!dispatcher.CheckAccess()) {
          throw new InvalidOperationException();
        }
        if(--lockCount_ == 0) {
          restoreOperation_ = dispatcher.BeginInvoke(RestoreCursor, DispatcherPriority.ApplicationIdle);
        }
      }
    }
  }
}
