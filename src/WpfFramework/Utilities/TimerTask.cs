/*
 * Runs an action once after a delay unless Cancel is called first. Create starts the wait at once,
 * and the continuation resumes on the captured context, so a task created on the UI thread runs
 * its action there.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WpfFramework.Utilities {
  internal sealed class TimerTask {
    private CancellationTokenSource? cts_;

    private TimerTask() { }

    public static TimerTask Create(Action action, TimeSpan delay) {
      TimerTask timerTask = new();
      timerTask.RunAsync(action, delay);
      return timerTask;
    }

    private async void RunAsync(Action action, TimeSpan delay) {
      CancellationTokenSource cts = (cts_ = new CancellationTokenSource());
      CancellationToken token = cts.Token;
      // ContinueWith absorbs the cancellation exception, so a cancelled delay ends normally and
      // the token check below skips the action.
      await Task.Delay(delay, token).ContinueWith((t) => { }, TaskScheduler.Current).ConfigureAwait(true);
      cts_ = null;
      cts.Dispose();
      if (token.IsCancellationRequested == false) {
        action();
      }
    }

    public void Cancel() {
      if (cts_ != null && cts_.IsCancellationRequested == false) {
        cts_.Cancel();
      }
    }
  }
}
