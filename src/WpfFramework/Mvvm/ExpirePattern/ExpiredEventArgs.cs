/*
 * Carries the object that expired to handlers of the Expired event.
 */
using System;

namespace WpfFramework.Mvvm.ExpirePattern
{
    internal class ExpiredEventArgs : EventArgs
    {
        public ExpiredEventArgs(ISupportExpire expiredObject)
        {
            ExpiredObject = expiredObject;
        }

        public ISupportExpire ExpiredObject { get; }
    }
}
