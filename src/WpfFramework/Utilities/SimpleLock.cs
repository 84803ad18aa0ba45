/*
 * Counts nested locks and notifies an optional callback with true when the count leaves zero and
 * with false when it returns to zero. Lock hands back the lock itself as the scope, and each Lock
 * or GuardAndLock call must be matched by one Dispose of that scope.
 */
using System;

namespace WpfFramework.Utilities {
  internal sealed class SimpleLock: ISimpleLock, IOperationScope, IDisposable {
    public delegate void Callback(Boolean isLocked);
    private readonly Callback? callback_;
    private Int32 lockCount_;

    public SimpleLock() {
      callback_= null;
    }

    public SimpleLock(Callback callback) {
      callback_ = callback;
    }

    public Boolean IsLocked => (lockCount_ != 0);

    public void Guard() {
      if(IsLocked)
        throw new InvalidOperationException();
    }

    public IOperationScope Lock() {
      if(lockCount_++ == 0) {
        callback_?.Invoke(true);
      }
      return this;
    }
    public IOperationScope GuardAndLock() {
      if(lockCount_++ != 0)
        throw new InvalidOperationException();
      callback_?.Invoke(true);
      return this;
    }
    void IDisposable.Dispose() {
      if(--lockCount_ == 0) {
        callback_?.Invoke(false);
      }
    }
  }
}
