/*
 * Tracks a current position within an IList<T> and keeps it on the same item as the list changes,
 * in the manner of a collection view's currency. OnSourceChanged is called with each change after
 * the list has already been updated. It either shifts the position or, when the current item is
 * removed, moves it and remembers that item so that re-adding it restores currency. Every position
 * change goes through MoveCurrentToRelevantPosition, which raises PropertyChanged and
 * CurrentChanged, and DeferNotifications can hold CurrentChanged back.
 */
namespace C1.LiveLinq
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using C1.LiveLinq.Utils;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class CurrencyManager<T> : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the item that was current when it was removed. If a later Add brings back an equal
        /// item, currency returns to it. The field is cleared by an explicit move or once the item
        /// is restored.
        /// </summary>
        private T _removedCurrentItem;
        /// <summary>
        /// While notifications are deferred, calls to OnCurrentChanged only set the pending flag,
        /// so any number of changes produce a single event on dispose.
        /// </summary>
        private bool _deferCurrentChanged;
        private bool _currentChangedPending;

        public CurrencyManager(IList<T> list)
        {
            _list = list;
        }

        private protected IList<T> _list;
        /// <summary>
        /// A value of -1 means before first, so a new manager starts with no current item.
        /// </summary>
        private int _currentPosition = -1;

        /// <summary>
        /// An empty list always forces position -1. When the position is not on an item, changes
        /// leave it where it is. After last is not checked for a removal: the list has already lost
        /// the items, so a current last item would look after last; the Remove case handles it.
        /// </summary>
        internal void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_list.Count == 0)
            {
                this.CurrentPosition = -1;
                return;
            }
            if (this.IsCurrentBeforeFirst || (this.IsCurrentAfterLast && e.Action != NotifyCollectionChangedAction.Remove))
            {
                return;
            }
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        Func<object, bool> isCurrent = x => LiveLinqExtensions.Equals(x, _removedCurrentItem);
                        // If the current item removed earlier is among the added items, the
                        // position follows that item to its index in the updated list.
                        // CurrentChanged is forced even when that index is unchanged.
                        if (_removedCurrentItem != null && e.NewItems.Cast<object>().Any(isCurrent))
                        {
                            int currentItemIndex = Sequence.IndexOf(_list.Cast<object>(), isCurrent);
                            MoveCurrentToRelevantPosition(currentItemIndex, forceCurrentChanged: true);
                            _removedCurrentItem = default(T);
                            return; // CurrentChanged is raised above
                        }
                        else if (e.NewStartingIndex <= this.CurrentPosition)
                        {
                            // Inserting at or before the current index pushes the current item
                            // down: with current 4, adding two items at 2 gives 6.
                            this.CurrentPosition += e.NewItems.Count;
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    {
                        // oldEndingIndex is inclusive: removing 3 items from index 2 covers 2 to
                        // 4.
                        int oldStartingIndex = e.OldStartingIndex, oldEndingIndex = e.OldStartingIndex + e.OldItems.Count - 1;
                        if (this.CurrentPosition >= oldStartingIndex && this.CurrentPosition <= oldEndingIndex)
                        {
                            // Remembers which removed item was current, then moves to the item
                            // that took its place, or to the new last item when the removed block
                            // was at the end. Example: a list of 5 loses items 3 and 4 while
                            // current is 4, so the position becomes Min(3, 2) = 2.
                            _removedCurrentItem = e.OldItems.Cast<T>().ElementAtOrDefault(CurrentPosition - oldStartingIndex);
                            MoveCurrentToRelevantPosition(Math.Min(e.OldStartingIndex, _list.Count - 1), forceCurrentChanged: true);
                            return; // CurrentChanged is raised above
                        }
                        else if (oldEndingIndex < this.CurrentPosition)
                        {
                            // A removal wholly before the current item shifts it up by the removed
                            // count: with current 6, removing 2 items at 1 gives 4.
                            this.CurrentPosition -= e.OldItems.Count;
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Move:
                    {
                        // When OldItems is null, NewItems supplies the size of the moved block.
                        int oldStartingIndex = e.OldStartingIndex, oldEndingIndex = e.OldStartingIndex + (e.OldItems ?? e.NewItems).Count - 1;
                        int newStartingIndex = e.NewStartingIndex;
                        if (this.CurrentPosition >= oldStartingIndex && this.CurrentPosition <= oldEndingIndex)
                        {
                            // The current item is inside the moved block, so it moves by the same
                            // distance: with current 3, moving block 2 to 3 to index 6 gives 7.
                            this.CurrentPosition += (e.NewStartingIndex - e.OldStartingIndex);
                        }
                        else if (oldEndingIndex < this.CurrentPosition && newStartingIndex + (e.OldItems ?? e.NewItems).Count > this.CurrentPosition)
                        {
                            // The block moved from before the current item to past it, so the
                            // current item slides up by the block size: with current 5, moving
                            // block 1 to 2 to index 4 gives 3.
                            this.CurrentPosition -= (e.OldItems ?? e.NewItems).Count;
                        }
                        else if (oldEndingIndex > this.CurrentPosition && newStartingIndex <= this.CurrentPosition)
                        {
                            // The block moved from after the current item to at or before it, so
                            // the current item slides down by the block size: with current 2,
                            // moving block 4 to 5 to index 1 gives 4.
                            this.CurrentPosition += (e.OldItems ?? e.NewItems).Count;
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Reset:
                    // A Reset loses track of the item, so currency goes to the first item and
                    // CurrentChanged is forced.
                    MoveCurrentToRelevantPosition(_list.Count > 0 ? 0 : -1, forceCurrentChanged: true);
                    break;
            }
        }

        public int CurrentPosition
        {
            get { return _currentPosition; }
            // The setter raises no CurrentChanging and does not clear _removedCurrentItem.
            // CurrentChanged is raised only if the item at the new position differs.
            set { MoveCurrentToRelevantPosition(value, forceCurrentChanged: false); }
        }

        private void MoveCurrentToRelevantPosition(int currentPosition, bool forceCurrentChanged)
        {
            // The old item is read before the field changes. The != test on object compares
            // references, so moving between two positions that hold the same reference raises only
            // the position change.
            object oldCurrentItem = this.CurrentItem;

            if (_currentPosition != currentPosition)
            {
                _currentPosition = currentPosition;
                this.OnPropertyChanged("CurrentPosition");
            }

            if (forceCurrentChanged || oldCurrentItem != this.CurrentItem)
            {
                this.OnCurrentChanged();
            }
        }

        private bool RaiseCurrentChanging()
        {
            CurrentChangingEventArgs e = new CurrentChangingEventArgs(true);
            this.OnCurrentChanging(e);
            return !e.Cancel;
        }

        public bool MoveCurrentToPosition(int position)
        {
            if (this.CurrentPosition != position)
            {
                // Both -1 (before first) and Count (after last) are accepted. Any other
                // out-of-range position, or any position except -1 on an empty list, is refused
                // without raising events.
                if (_list.Count == 0 && position != -1)
                {
                    return false;
                }
                if (position < -1 || position > _list.Count)
                {
                    return false;
                }
                if (this.RaiseCurrentChanging())
                {
                    _removedCurrentItem = default(T);
                    this.MoveCurrentToRelevantPosition(position, forceCurrentChanged: true);
                }
            }
            // The result says whether the position is now on an item, not whether a move happened:
            // MoveCurrentToNext from the last item moves to Count and returns false.
            return this.IsCurrentInView;
        }

        public object CurrentItem
        {
            get
            {
                if (this.CurrentPosition >= 0 && this.CurrentPosition < _list.Count)
                {
                    return _list[this.CurrentPosition];
                }
                return null;
            }
        }

        private bool IsCurrentInView
        {
            get { return this.CurrentPosition >= 0 && this.CurrentPosition < _list.Count; }
        }

        public event CurrentChangingEventHandler CurrentChanging;
        internal virtual void OnCurrentChanging(CurrentChangingEventArgs args)
        {
            CurrentChangingEventHandler currentChanging = this.CurrentChanging;
            if (currentChanging != null)
            {
                currentChanging(this, args);
            }
        }

        public event EventHandler CurrentChanged;
        internal virtual void OnCurrentChanged()
        {
            if (_deferCurrentChanged)
            {
                _currentChangedPending = true;
                return;
            }
            EventHandler currentChanged = this.CurrentChanged;
            if (currentChanged != null)
            {
                // Handlers may unsubscribe from CurrentChanged while the event is being raised,
                // so each delegate is checked to still be subscribed before it is invoked.
                foreach (EventHandler d in currentChanged.GetInvocationList())
                {
                    currentChanged = this.CurrentChanged;
                    if (currentChanged == null)
                        break;
                    if (currentChanged.GetInvocationList().Contains(d))
                    {
                        d(this, EventArgs.Empty);
                    }
                }
            }
            // The CurrentItem property change follows the CurrentChanged handlers and, like them,
            // is skipped while deferred.
            this.OnPropertyChanged("CurrentItem");
        }

        /// <summary>
        /// Defers CurrentChanged notifications until the returned object is disposed.
        /// </summary>
        internal IDisposable DeferNotifications()
        {
            // The flag is a single bool, so disposing any of several nested deferrals ends the
            // deferral for all of them.
            _deferCurrentChanged = true;
            return Disposable.Create(() =>
            {
                _deferCurrentChanged = false;
                if (_currentChangedPending)
                {
                    _currentChangedPending = false;
                    this.OnCurrentChanged();
                }
            });
        }

        public bool IsCurrentAfterLast
        {
            // An empty list counts as both after last and before first. Otherwise, after last
            // means the position is at or beyond Count.
            get { return _list.Count == 0 || !(this.CurrentPosition < _list.Count); }
        }

        public bool IsCurrentBeforeFirst
        {
            get { return _list.Count == 0 || this.CurrentPosition < 0; }
        }

        public virtual bool MoveCurrentTo(object item)
        {
            // An item not in the list gives -1, so the manager moves before first and the call
            // returns false.
            int position = _list.IndexOf((T)item);
            return MoveCurrentToPosition(position);
        }

        public bool MoveCurrentToFirst()
        {
            return this.MoveCurrentToPosition(0);
        }

        public bool MoveCurrentToLast()
        {
            return this.MoveCurrentToPosition(_list.Count - 1);
        }

        public bool MoveCurrentToNext()
        {
            // Next from the last item moves to Count (after last), and previous from 0 moves to
            // -1.
            return this.MoveCurrentToPosition(this.CurrentPosition + 1);
        }

        public bool MoveCurrentToPrevious()
        {
            return this.MoveCurrentToPosition(this.CurrentPosition - 1);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
