/*
 * Provides lists that report every change through CollectionChanged and PropertyChanged, a set
 * variant that keeps items unique by pairing the list with a HashSet, an aggregator that joins
 * several source lists into one live list, and a read-only wrapper. NotifyingList and NotifyingSet
 * send all edits through the Collection<T> hooks. Each hook changes storage first, after a Guard
 * check, and then raises notifications inside a SimpleLock scope. ListAggregator copies its
 * sections into a NotifyingList and listens to each section that raises CollectionChanged. It
 * replays each change at an offset worked out from recorded section sizes. Consumers receive that
 * master list through ObservableList, which forwards reads and events and throws on every write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections;
using System.Linq;

using WpfFramework.Utilities;

namespace WpfFramework.Mvvm.Collections
{
    /// <summary>
    /// Adds predicate search, moving and bulk replacement to IList&lt;T&gt;. IndexOf(Predicate) has
    /// a default body that scans from index 0 through the indexer and returns the first match, or
    /// -1 when none. NotifyingSet declares no such method of its own, so it gets this body, but
    /// only when called through this interface.
    /// </summary>
    internal interface IListEx<T> : IList<T>
    {
        public int IndexOf(Predicate<T> predicate)
        {
            for (int i = 0; i < this.Count; ++i)
            {
                if (predicate(this[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        void Move(int oldIndex, int newIndex);

        void AddRange(IEnumerable<T> items);

        void ReplaceContents(IEnumerable<T> items);
    }

    /// <summary>
    /// List whose edits raise CollectionChanged plus PropertyChanged for "Count" and "Item[]". A
    /// List&lt;T&gt; backs the Collection&lt;T&gt; storage.
    /// </summary>
    internal class NotifyingList<T> : Collection<T>, IObservableList<T>, IListEx<T>
    {
        public NotifyingList() : base(new List<T>())
        {
        }

        public NotifyingList(int capacity) : base(new List<T>(capacity))
        {
        }

        // ================================

        public int IndexOf(Predicate<T> predicate)
        {
            // Scans the backing Items in order and returns the first index the predicate accepts;
            // an empty list or no match gives -1.
            for (int i = 0; i < this.Items.Count; ++i)
            {
                if (predicate(this.Items[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        public void Move(int oldIndex, int newIndex)
        {
            // Goes through the virtual MoveItem so a subclass can change how a move is done;
            // listeners get a single Move event rather than a Remove and an Add.
            this.MoveItem(oldIndex, newIndex);
        }

        public virtual void AddRange(IEnumerable<T> items)
        {
            // The start index is read once and each item goes through InsertItem, so n items raise
            // n Add events, each followed by Count and Item[] notices, not one batched event.
            // Example: [x] plus [a, b] inserts a at 1, then b at 2.
            int nextIndex = this.Items.Count;

            foreach (T item in items)
            {
                this.InsertItem(nextIndex++, item);
            }
        }

        public virtual void ReplaceContents(IEnumerable<T> items)
        {
            // Clear raises a Reset only if the list had items, then AddRange raises one Add per
            // new item, so listeners see the list empty for a moment.
            this.Clear();
            this.AddRange(items);
        }

        // ================================

        protected sealed override void ClearItems()
        {
            // Every override calls Guard before touching storage and raises its notifications
            // inside Lock(). A handler that tries to edit the list during a notification therefore
            // reaches Guard while the lock is held.
            this.reentrantLock_.Guard();

            // Clearing an empty list does nothing: no Reset, Count or Item[] notice is raised.
            if (this.Items.Count == 0)
            {
                return;
            }

            base.ClearItems();

            using (this.reentrantLock_.Lock())
            {
                // Reset carries no items, so listeners must re-read the whole list.
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                this.OnCountPropertyChanged();
                this.OnIndexerPropertyChanged();
            }
        }

        protected sealed override void SetItem(int index, T item)
        {
            this.reentrantLock_.Guard();

            // The old item must be read before base.SetItem overwrites the slot, because the
            // Replace event carries both values; a bad index throws here, before anything changes.
            T oldItem = this[index];
    
            base.SetItem(index, item);

            using (this.reentrantLock_.Lock())
            {
                // Replace leaves Count unchanged, so only the indexer notice follows.
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, oldItem, index));
                this.OnIndexerPropertyChanged();
            }
        }

        protected sealed override void InsertItem(int index, T item)
        {
            this.reentrantLock_.Guard();

            base.InsertItem(index, item);

            using (this.reentrantLock_.Lock())
            {
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
                this.OnCountPropertyChanged();
                this.OnIndexerPropertyChanged();
            }
        }

        protected sealed override void RemoveItem(int index)
        {
            this.reentrantLock_.Guard();

            // Captured before removal because the Remove event must report the item that left that
            // index.
            T oldItem = this[index];

            base.RemoveItem(index);

            using (this.reentrantLock_.Lock())
            {
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItem, index));
                this.OnCountPropertyChanged();
                this.OnIndexerPropertyChanged();
            }
        }

        protected virtual void MoveItem(int oldIndex, int newIndex)
        {
            this.reentrantLock_.Guard();

            // base.RemoveItem and base.InsertItem are called directly to skip the notifying
            // overrides, so listeners see one Move and not a Remove plus an Add. newIndex counts
            // positions in the shortened list. Example: [a, b, c] with Move(0, 2) leaves [b, c],
            // then inserts a at 2, giving [b, c, a].
            T item = this[oldIndex];

            base.RemoveItem(oldIndex);
            base.InsertItem(newIndex, item);

            using (this.reentrantLock_.Lock())
            {
                // A move keeps Count, so no Count notice is raised.
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex, oldIndex));
                this.OnIndexerPropertyChanged();
            }
        }


        // ===================================
        // WPF Change notification mechanisms

        public event PropertyChangedEventHandler? PropertyChanged
        {
            add => this.PropertyChanged_ += value;
            remove => this.PropertyChanged_ -= value;
        }

        private void OnCountPropertyChanged()
        {
            this.PropertyChanged_?.Invoke(this, new(nameof(this.Count)));
        }

        private void OnIndexerPropertyChanged()
        {
            // "Item[]" is the name WPF bindings use for indexer changes, so this refreshes
            // bindings to list[index].
            this.PropertyChanged_?.Invoke(this, new("Item[]"));
        }

        /// <summary>
        /// Lets subclasses raise PropertyChanged for their own properties; the name is passed
        /// through as given, null included.
        /// </summary>
        protected void OnPropertyChanged(string? propertyName)
        {
            this.PropertyChanged_?.Invoke(this, new(propertyName));
        }


        /// <summary>
        /// Write-only and set-once. A second assignment throws InvalidOperationException while a
        /// callback is stored, even when the new value is null. Assigning null first leaves room
        /// for a later assignment.
        /// </summary>
        public NotifyCollectionChangedEventHandler? CollectionChangedCallback
        {
            set
            {
                if (this.collectionChangedCallback_ != null)
                {
                    throw new InvalidOperationException();
                }

                this.collectionChangedCallback_ = value;
            }
        }

        public event NotifyCollectionChangedEventHandler? CollectionChanged
        {
            add => this.CollectionChanged_ += value;
            remove => this.CollectionChanged_ -= value;
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // The single callback runs before ordinary CollectionChanged subscribers, so its owner
            // sees each change first.
            this.collectionChangedCallback_?.Invoke(this, e);
            this.CollectionChanged_?.Invoke(this, e);
        }


        private event PropertyChangedEventHandler? PropertyChanged_;

        /// <summary>
        /// Handler set through CollectionChangedCallback, kept apart from the public event's
        /// subscriber list.
        /// </summary>
        private NotifyCollectionChangedEventHandler? collectionChangedCallback_;
        private event NotifyCollectionChangedEventHandler? CollectionChanged_;

        // Needs to be a field, used with ref semantics
        private readonly SimpleLock reentrantLock_ = new();
    }

    /// <summary>
    /// Ordered list that refuses duplicates. The Collection&lt;T&gt; list keeps order and
    /// positions, while set_ holds the same items for membership tests under the chosen comparer.
    /// Subclasses can follow membership through OnPreItemAdd and OnPostItemRemove.
    /// </summary>
    internal class NotifyingSet<T> : Collection<T>, ISet<T>, IObservableList<T>, IListEx<T>
    {
        public NotifyingSet() : base(new List<T>())
        {
            this.set_ = new();
        }

        public NotifyingSet(IEqualityComparer<T> comparer) : base(new List<T>())
        {
            // The comparer decides what counts as a duplicate for inserts, replacements and the
            // set queries.
            this.set_ = new(comparer);
        }

        // ================================

        public void Move(int oldIndex, int newIndex)
        {
            this.MoveItem(oldIndex, newIndex);
        }

        public virtual void AddRange(IEnumerable<T> items)
        {
            int nextIndex = this.Items.Count;

            foreach (T item in items)
            {
                this.InsertItem(nextIndex++, item);
            }
        }

        public virtual void ReplaceContents(IEnumerable<T> items)
        {
            // Clearing calls OnPostItemRemove for each old item before any new item is inserted.
            this.Clear();
            this.AddRange(items);
        }

        // ================================

        protected sealed override void ClearItems()
        {
            this.reentrantLock_.Guard();

            if (this.Items.Count == 0)
            {
                return;
            }

            // The old HashSet is kept so its items can be passed to OnPostItemRemove after the
            // notifications. A fresh set with the same comparer takes its place instead of the old
            // one being emptied.
            HashSet<T> localSet = set_;

            base.ClearItems();

            set_ = new(localSet.Comparer);

            using (this.reentrantLock_.Lock())
            {
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                this.OnCountPropertyChanged();
                this.OnIndexerPropertyChanged();

                // Runs after the Reset, Count and Item[] notices, in HashSet enumeration order
                // rather than list order.
                foreach (T item in localSet)
                {
                    this.OnPostItemRemove(item);
                }
            }
        }

        protected sealed override void SetItem(int index, T item)
        {
            this.reentrantLock_.Guard();

            // Null is refused with InvalidOperationException before any change, here and in
            // InsertItem, although HashSet itself would store null.
            if (item == null)
            {
                throw new InvalidOperationException();
            }

            // No change required...
            if (!set_.Add(item))
            {
                // Reached when set_ already holds an equal item, at this index or any other; the
                // list stays as it was and nothing is raised. On the other path set_.Add has
                // already recorded the new item.
                return;
            }

            // Here OnPreItemAdd runs before the slot is overwritten and outside the lock;
            // InsertItem calls it after insertion, inside the lock.
            this.OnPreItemAdd(item);

            T oldItem = this[index];

            base.SetItem(index, item);

            // The replaced item leaves set_ only once the slot holds the new one, bringing set_
            // back in step with the list. Its OnPostItemRemove runs last, after the Replace and
            // Item[] notices.
            set_.Remove(oldItem);

            using (this.reentrantLock_.Lock())
            {
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, oldItem, index));
                this.OnIndexerPropertyChanged();

                this.OnPostItemRemove(oldItem);
            }
        }

        protected sealed override void InsertItem(int index, T item)
        {
            this.reentrantLock_.Guard();

            if (item == null)
            {
                throw new InvalidOperationException();
            }

            // No change required...
            if (!set_.Add(item))
            {
                // A duplicate insert returns quietly, so Add or UnionWith with an item already
                // present changes nothing and raises nothing.
                return;
            }

            base.InsertItem(index, item);

            using (this.reentrantLock_.Lock())
            {
                // The item is already in place when OnPreItemAdd runs, and that happens before the
                // Add event.
                this.OnPreItemAdd(item);

                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
                this.OnCountPropertyChanged();
                this.OnIndexerPropertyChanged();
            }
        }

        protected sealed override void RemoveItem(int index)
        {
            this.reentrantLock_.Guard();

            T oldItem = this[index];

            base.RemoveItem(index);

            // set_ is updated right after the list so both stay in step. OnPostItemRemove runs
            // only after listeners have seen the Remove event and the Count and Item[] notices.
            set_.Remove(oldItem);

            using (this.reentrantLock_.Lock())
            {
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItem, index));
                this.OnCountPropertyChanged();
                this.OnIndexerPropertyChanged();

                this.OnPostItemRemove(oldItem);
            }
        }

        private void MoveItem(int oldIndex, int newIndex)
        {
            this.reentrantLock_.Guard();

            // Same direct base calls as NotifyingList.MoveItem; set_ is untouched because
            // membership does not change.
            T item = this[oldIndex];

            base.RemoveItem(oldIndex);
            base.InsertItem(newIndex, item);

            using (this.reentrantLock_.Lock())
            {
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex, oldIndex));
                this.OnIndexerPropertyChanged();
            }
        }

        // ================================
        // Derived-class signals/hooks

        protected virtual void OnPreItemAdd(T item)
        {
        }

        /// <summary>
        /// Hook called once for each item that leaves through removal, replacement or Clear, after
        /// listeners were notified; both hooks do nothing by default.
        /// </summary>
        protected virtual void OnPostItemRemove(T item)
        {
        }


        // =======================
        // ISet implementation

        bool ISet<T>.Add(T item)
        {
            // The explicit ISet<T>.Add reports whether the item went in; the public
            // Collection<T>.Add also reaches InsertItem but returns nothing. A null passes this
            // test and is then refused by InsertItem.
            if (set_.Contains(item))
            {
                return false;
            }

            this.InsertItem(this.Items.Count, item);
            return true;
        }

        public void ExceptWith(IEnumerable<T> other)
        {
            // An empty set has nothing to remove; returning early also skips copying other.
            if (this.Items.Count == 0)
            {
                return;
            }

            // A HashSet argument is used as it is, with its own comparer; any other sequence is
            // copied into a HashSet with the default comparer, not set_'s.
            HashSet<T> localSet = (other as HashSet<T>) ?? new(other);

            // Walking from the end means each RemoveItem shifts only items already visited.
            // Example: [a, b, c] except {b}: i=2 keeps c, i=1 removes b, i=0 keeps a, leaving [a,
            // c] with one Remove event at index 1.
            for (int i = this.Items.Count - 1; i >= 0; i--)
            {
                if (localSet.Contains(this.Items[i]))
                {
                    this.RemoveItem(i);
                }
            }
        }

        public void IntersectWith(IEnumerable<T> other)
        {
            if (this.Items.Count == 0)
            {
                return;
            }

            // Other sequences are copied with set_.Comparer so equality follows this set's rule; a
            // HashSet argument keeps its own comparer.
            HashSet<T> localSet = (other as HashSet<T>) ?? new(other, set_.Comparer);

            // Removes from the end every item missing from other; an empty other empties the list
            // one Remove event at a time, with no Reset.
            for (int i = this.Items.Count - 1; i >= 0; --i)
            {
                if (!localSet.Contains(this.Items[i]))
                {
                    this.RemoveItem(i);
                }
            }
        }

        public bool IsProperSubsetOf(IEnumerable<T> other)
        {
            // The comparison queries answer from set_, which mirrors the list's contents, so they
            // never touch list order or raise events.
            return set_.IsProperSubsetOf(other);
        }

        public bool IsProperSupersetOf(IEnumerable<T> other)
        {
            return set_.IsProperSupersetOf(other);
        }

        public bool IsSubsetOf(IEnumerable<T> other)
        {
            return set_.IsSubsetOf(other);
        }

        public bool IsSupersetOf(IEnumerable<T> other)
        {
            return set_.IsSupersetOf(other);
        }

        public bool Overlaps(IEnumerable<T> other)
        {
            return set_.Overlaps(other);
        }

        public bool SetEquals(IEnumerable<T> other)
        {
            return set_.SetEquals(other);
        }

        public void SymmetricExceptWith(IEnumerable<T> other)
        {
            if (this.Items.Count == 0)
            {
                // With nothing to remove, other goes straight to AddRange.
                this.AddRange(other);
                return;
            }

            // Built with set_'s comparer. Items found in both are removed from this
            // collection and from localSet, and whatever remains in localSet is appended. Example:
            // {a, b} against {b, c} removes b and appends c, giving {a, c}.
            HashSet<T> localSet = new(other, set_.Comparer);

            for (int i = this.Items.Count - 1; i >= 0; --i)
            {
                if (localSet.Remove(this.Items[i]))
                {
                    this.RemoveItem(i);
                }
            }

            // Leftover items are appended in localSet's enumeration order, each with its own Add
            // event.
            this.AddRange(localSet);
        }

        public void UnionWith(IEnumerable<T> other)
        {
            foreach (T item in other)
            {
                // The end index is read again for each item, so a duplicate dropped by InsertItem
                // leaves no gap; new items keep other's order.
                this.InsertItem(this.Items.Count, item);
            }
        }

        // ===================================
        // WPF change notification mechanisms

        public event PropertyChangedEventHandler? PropertyChanged
        {
            add => this.PropertyChanged_ += value;
            remove => this.PropertyChanged_ -= value;
        }

        private void OnCountPropertyChanged()
        {
            this.PropertyChanged_?.Invoke(this, new(nameof(this.Count)));
        }

        private void OnIndexerPropertyChanged()
        {
            this.PropertyChanged_?.Invoke(this, new("Item[]"));
        }


        public NotifyCollectionChangedEventHandler? CollectionChangedCallback
        {
            set
            {
                if (this.collectionChangedCallback_ != null)
                {
                    // Set-once, as in NotifyingList: a second assignment throws while a callback
                    // is stored.
                    throw new InvalidOperationException();
                }

                this.collectionChangedCallback_ = value;
            }
        }

        public event NotifyCollectionChangedEventHandler? CollectionChanged
        {
            add => this.CollectionChanged_ += value;
            remove => this.CollectionChanged_ -= value;
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // The owner's callback runs before public subscribers.
            this.collectionChangedCallback_?.Invoke(this, e);
            this.CollectionChanged_?.Invoke(this, e);
        }

        private event PropertyChangedEventHandler? PropertyChanged_;

        /// <summary>
        /// Not readonly because ClearItems swaps in a fresh HashSet; the duplicate checks and set
        /// queries are only right while it holds the same items as the list.
        /// </summary>
        private HashSet<T> set_;

        private NotifyCollectionChangedEventHandler? collectionChangedCallback_;
        private event NotifyCollectionChangedEventHandler? CollectionChanged_;

        // Needs to be a field, used with ref semantics
        private readonly SimpleLock reentrantLock_ = new();
    }
    
    /// <summary>
    /// Joins the given sections in constructor order into one list and keeps it current as the
    /// sections change.
    /// </summary>
    internal class ListAggregator<TItem>
    {
        public ListAggregator(params IList<TItem>[] sections)
        {
            this.masterList_ = new();
            this.sections_ = new();

            foreach (IList<TItem> section in sections)
            {
                // Contents are copied before the wrapper exists, so no consumer sees events for
                // the initial fill.
                this.masterList_.AddRange(section);

                // Stores the size the aggregator will use for offsets; only the change handler
                // updates it.
                this.sections_.Add((section, section.Count));

                // Sections that do not raise CollectionChanged are copied once and never updated.
                if (section is INotifyCollectionChanged incc)
                {
                    incc.CollectionChanged += this.Section_CollectionChanged;
                }
            }

            this.exportedList_ = new ObservableList<TItem>(this.masterList_);
        }

        public IObservableReadOnlyList<TItem> GetList()
        {
            // Returns the same wrapper on every call; consumers see later changes as forwarded
            // master-list events.
            return this.exportedList_;
        }

        public void Disconnect()
        {
            // Unsubscribes from every section, forgets them and clears the master list; that clear
            // raises a Reset to consumers if the list held items.
            foreach (var entry in this.sections_)
            {
                if (entry.Item1 is INotifyCollectionChanged incc)
                {
                    incc.CollectionChanged -= this.Section_CollectionChanged;
                }
            }

            this.sections_.Clear();
            this.masterList_.Clear();
        }

        private void Section_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // The base index sums the recorded sizes of sections before the sender, which is
            // matched by reference. Example: sizes (2, 3, 4) with the third as sender give base 5
            // and sectionIndex 2.
            int masterListBaseIndex = 0;
            int sectionIndex = 0;

            (IList<TItem> section, int sectionOldSize) = this.sections_.Find((entry) =>
            {
                if (sender == entry.Item1)
                {
                    return true;
                }

                masterListBaseIndex += entry.Item2;
                ++sectionIndex;
                return false;
            });

            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // No way (short of keeping a local copy) to retrieve what was cleared just now
                for (int i = masterListBaseIndex + sectionOldSize - 1; i >= masterListBaseIndex; i--)
                {
                    // The old range comes from the recorded size because the section already holds
                    // its new contents. Example: sizes (2, 3), second section reset to [z]:
                    // indices 4, 3, 2 are removed, z is inserted at 2 and size 1 is recorded.
                    this.masterList_.RemoveAt(i);
                }

                if (section.Count != 0)
                {
                    int nextIndex = masterListBaseIndex;
                    foreach (TItem item in section)
                    {
                        // The current contents go back at the section's base; consumers get Remove
                        // and Add events rather than a Reset.
                        this.masterList_.Insert(nextIndex++, item);
                    }
                }

                if (section.Count != sectionOldSize)
                {
                    this.sections_[sectionIndex] = (section, section.Count);
                }
            }
            // Section-level move operations are not really supported, so if a Move event came through it must be within-section.
            else if (e.Action == NotifyCollectionChangedAction.Move)
            {
                // Only single-item moves are replayed; a move keeps the section size, so the
                // recorded entry stays as it is.
                if (e.NewItems!.Count != 1)
                {
                    throw new NotSupportedException();
                }
            
                this.masterList_.Move(masterListBaseIndex + e.OldStartingIndex, masterListBaseIndex + e.NewStartingIndex);
            }
            // Additions to a section need to be forwarded with an offset.
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Example: base 2, NewStartingIndex 1 and items [p, q] put p at master index 3 and
                // q at 4.
                int nextIndex = masterListBaseIndex + e.NewStartingIndex;
                foreach (TItem item in e.NewItems!.Cast<TItem>())
                {
                    this.masterList_.Insert(nextIndex++, item);
                }

                // The recorded size grows by the event's count rather than section.Count, matching
                // what has been replayed so far.
                this.sections_[sectionIndex] = (section, sectionOldSize + e.NewItems!.Count);
            }
            // As with Add, deletions to the middle of sections need to be forwarded.
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                int startIndex = masterListBaseIndex + e.OldStartingIndex;
                int count = e.OldItems!.Count;

                // Removing from the highest index keeps the lower target indices valid; each
                // RemoveAt raises its own Remove event to consumers.
                for (int i = startIndex + count - 1; i >= startIndex; i--)
                {
                    this.masterList_.RemoveAt(i);
                }

                this.sections_[sectionIndex] = (section, sectionOldSize - count);
            }
            // Replaced items are standalone and need no further adjustment.
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                int nextIndex = masterListBaseIndex + e.NewStartingIndex; // implied equal to old starting index

                foreach (TItem item in e.NewItems!.Cast<TItem>())
                {
                    // Indexer assignment goes through NotifyingList.SetItem, one Replace event per
                    // item; section sizes are unchanged.
                    this.masterList_[nextIndex++] = item;
                }
            }
            else
            {
                // Any other action value is refused.
                throw new NotSupportedException();
            }
        }


        /// <summary>
        /// Holds the joined contents of all sections; its own events reach consumers through
        /// exportedList_.
        /// </summary>
        private readonly NotifyingList<TItem> masterList_;

        /// <summary>
        /// Read-only view over masterList_ handed out by GetList.
        /// </summary>
        private readonly IObservableReadOnlyList<TItem> exportedList_;

        // For cross-referencing passthrough-events to determine if any further manipulation is needed.
        // The last element in the Tuple is the size of the section BEFORE the forwarded event was handled to patch up the pass-through event correctly.
        // Note that we don't use the actual section sizes to determine offsets as two sections may forward two reset events at the same time, for example.
        private readonly List<(IList<TItem>, int)> sections_;
    }

    /// <summary>
    /// Joins the editing interface with the observable read-only one; Count and a get-only indexer
    /// are redeclared with new so that code using this interface type reaches a single member for
    /// each.
    /// </summary>
    internal interface IObservableList<T> : IListEx<T>, IObservableReadOnlyList<T>
    {
        new int Count { get; }

        new T this[int index] { get; }
    }

    /// <summary>
    /// Read-only wrapper that keeps a reference to the wrapped list, not a copy, so reads always
    /// show current contents. Every write through IList, IList&lt;T&gt;, ICollection&lt;T&gt; or
    /// IListEx throws InvalidOperationException.
    /// </summary>
    internal sealed class ObservableList<T> : IObservableList<T>
    {
        public ObservableList(IObservableList<T> list)
        {
            this.list_ = list;
        }

        // IReadOnlyList<T> implementation
        public int Count
        {
            get => this.list_.Count;
        }

        // IReadOnlyList<T>/IList<T> implementation
        public T this[int index]
        {
            get => this.list_[index];
        }

        // IList<T> implementation
        public int IndexOf(T item)
        {
            // The cast picks IList<T>.IndexOf(T) on the wrapped list, not the predicate overload.
            return ((IList<T>)this.list_).IndexOf(item);
        }

        // IList implementation
        public int IndexOf(object? item)
        {
            // A null argument never matches the type pattern, so it gives -1 even when T allows
            // null; values of other types give -1 too.
            if (item is T tItem)
            {
                return this.IndexOf(tItem);
            }
            else
            {
                return -1;
            }
        }

        // IList<T> implementation
        public bool Contains(T item)
        {
            return this.list_.Contains(item);
        }

        // IList implementation
        public bool Contains(object? item)
        {
            // As with IndexOf(object), null and values of other types give false.
            if (item is T tItem)
            {
                return this.Contains(tItem);
            }
            else
            {
                return false;
            }
        }

        // IEnumerable implementation
        public IEnumerator<T> GetEnumerator()
        {
            return this.list_.GetEnumerator();
        }

        // IEnumerable implementaion
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.list_.GetEnumerator();
        }

        // IList implementation
        bool IList.IsReadOnly => true;

        // IList implementation
        bool IList.IsFixedSize => false;

        // IList implementation
        int IList.Add(object? value) => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);

        // IList implementation
        void IList.Insert(int index, object? value) => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);

        // IList implementation
        void IList.Remove(object? value) => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);

        // IList implementation
        void IList.RemoveAt(int index) => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);

        // IList implementation
        void IList.Clear() => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);

        // IList implementation
        [AllowNull]
        object? IList.this[int index]
        {
            // IList implementation
            get => this.list_[index];
            // IList implementation
            set => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);
        }

        // IList<T>/IReadOnlyList<T> implementation
        T IList<T>.this[int index]
        {
            get => this.list_[index];
            set => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);
        }

        // IList<T> implementation
        void IList<T>.Insert(int index, T item)
        {
            throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);
        }

        // IList<T> implementation
        void IList<T>.RemoveAt(int index)
        {
            throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);
        }

        // ICollection implementation
        object ICollection.SyncRoot
        {
            // The wrapper itself serves as the sync root.
            get => this;
        }

        // ICollection implementation
        bool ICollection.IsSynchronized => false;

        // ICollection<T> implementation
        bool ICollection<T>.IsReadOnly => true;

        // ICollection implementation
        void ICollection.CopyTo(Array array, int arrayIndex)
        {
            this.list_.CopyTo(array, arrayIndex);
        }

        // ICollection<T> impleentation
        void ICollection<T>.CopyTo(T[] array, int arrayIndex)
        {
            this.list_.CopyTo(array, arrayIndex);
        }

        // ICollection<T> implementation
        void ICollection<T>.Add(T item)
        {
            throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);
        }
        
        // ICollecion<T> implementation
        bool ICollection<T>.Remove(T item)
        {
            throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);
        }

        // ICollection<T> implementation
        void ICollection<T>.Clear()
        {
            throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);
        }

        // IList<T>/ISet<T> implementation
        public int IndexOf(Predicate<T> predicate)
        {
            // Linear scan through the wrapper's reads; first match, or -1.
            for (int i = 0; i < this.list_.Count; ++i)
            {
                if (predicate(this.list_[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The IListEx editing members throw like the other writes.
        /// </summary>
        void IListEx<T>.Move(int oldIndex, int newIndex) => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);

        void IListEx<T>.AddRange(IEnumerable<T> items) => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);

        void IListEx<T>.ReplaceContents(IEnumerable<T> items) => throw new InvalidOperationException(StringTable.INVALID_READ_ONLY_ACCESS);

        public event PropertyChangedEventHandler? PropertyChanged
        {
            add
            {
                // Subscribes to the wrapped list only when the first handler arrives and
                // unsubscribes when the last one leaves, so an unobserved wrapper leaves no
                // handler attached to the list.
                if (this.PropertyChanged_ == null)
                {
                    this.list_.PropertyChanged += this.ForwardPropertyChanged;
                }

                this.PropertyChanged_ += value;
            }

            remove
            {
                this.PropertyChanged_ -= value;

                if (this.PropertyChanged_ == null)
                {
                    this.list_.PropertyChanged -= this.ForwardPropertyChanged;
                }
            }
        }

        private void ForwardPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Re-raised with the wrapper as sender, so handlers see the object they subscribed to;
            // the event args pass through unchanged.
            this.PropertyChanged_?.Invoke(this, e);
        }

        public event NotifyCollectionChangedEventHandler? CollectionChanged
        {
            add
            {
                // Same attach-on-first and detach-on-last rule as PropertyChanged.
                if (this.CollectionChanged_ == null)
                {
                    this.list_.CollectionChanged += this.ForwardCollectionChanged;
                }

                this.CollectionChanged_ += value;
            }

            remove
            {
                this.CollectionChanged_ -= value;

                if (this.CollectionChanged_ == null)
                {
                    this.list_.CollectionChanged -= this.ForwardCollectionChanged;
                }
            }
        }

        private void ForwardCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Forwarded with the wrapper as sender and the original args.
            this.CollectionChanged_?.Invoke(this, e);
        }

        private event PropertyChangedEventHandler? PropertyChanged_;
        private event NotifyCollectionChangedEventHandler? CollectionChanged_;

        /// <summary>
        /// The list all reads and events come from; the wrapper never edits it.
        /// </summary>
        private readonly IObservableList<T> list_;
    }
}
