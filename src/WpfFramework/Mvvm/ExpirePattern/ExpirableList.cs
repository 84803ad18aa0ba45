/*
 * Keeps a notifying set of expirable items and expires each item when it leaves the set. Export
 * and ExportAt are the exception: they remove the item while exportLock_ is held, and
 * OnPostItemRemove skips the expiry while exportLock_.IsLocked is true. ExpireContents expires
 * every item still in the set without removing any.
 */
using WpfFramework.Mvvm.Collections;
using WpfFramework.Utilities;

namespace WpfFramework.Mvvm.ExpirePattern
{
    internal sealed class ExpirableList<T> : NotifyingSet<T>
        where T : class, ISupportExpire
    {
        private readonly SimpleLock exportLock_ = new();

        public ExpirableList() : base() { }

        public void Export(T item)
        {
            using (exportLock_.Lock())
            {
                Remove(item);
            }
        }

        public T ExportAt(int index)
        {
            var result = this[index];
            using (exportLock_.Lock())
            {
                RemoveAt(index);
                return result;
            }
        }

        public void ExpireContents()
        {
            foreach (var item in Items)
            {
                if (!item.HasExpired)
                {
                    item.Expire();
                }
            }
        }

        protected override void OnPostItemRemove(T item)
        {
            if (!exportLock_.IsLocked && !item.HasExpired)
            {
                item.Expire();
            }
        }
    }
}
