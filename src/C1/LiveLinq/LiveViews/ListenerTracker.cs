/*
 * Tracks whether anything is listening to a view, either directly through a list of handle objects
 * or indirectly through a count of subscribed trackers that currently report listeners. Every
 * change runs inside ChangeListeners. ChangeListeners takes the write lock, compares HasListeners
 * before and after, and raises ListenersChanged only when the value flips. Subscribe links two
 * trackers: this tracker hooks the other's ListenersChanged and ListenersBecomingTrue events, so
 * changes in the other tracker adjust this count, and the becoming-true signal travels upward
 * before any count changes. After MarkDisposed, adds throw, while removals and further
 * notifications are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Utils;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;

namespace C1.LiveLinq.LiveViews
{
    /// <summary>
    /// Keeps track of whether a view has listeners for changes.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class ListenerTracker : IEnumerable<object>
    {
        /// <summary>
        /// Recursion is allowed because HasListeners takes the read lock while ChangeListeners
        /// already holds the write lock, and because Subscribe enters the write lock from inside
        /// its upgradeable read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _s_l = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private event EventHandler _hasListenersChanged;
        private event EventHandler _hasListenersBecomingTrue;
        /// <summary>
        /// Direct listener handles; the same handle may appear more than once, and each removal
        /// takes out one occurrence.
        /// </summary>
        private readonly LinkedList<object> _handles = new LinkedList<object>();

        internal event EventHandler ListenersChanged { add { _hasListenersChanged += value; } remove { _hasListenersChanged -= value; } }
        protected void OnHasListenersChanged(EventArgs e)
        {
            // Copying the delegate to a local means the null check and the call use the same value
            // even if a handler is removed in between.
            EventHandler h = _hasListenersChanged;
            if (h != null) h(this, e);
        }
        internal event EventHandler ListenersBecomingTrue { add { _hasListenersBecomingTrue += value; } remove { _hasListenersBecomingTrue -= value; } }
        protected void OnHasListenersBecomingTrue(EventArgs e)
        {
            EventHandler h = _hasListenersBecomingTrue;
            if (h != null) h(this, e);
        }

        /// <summary>
        /// Counts the subscribed trackers that currently have listeners; the tracker argument does
        /// not change how the count moves, and Decrement does not stop at zero.
        /// </summary>
        private class ListenerCounter
        {
            private int _listenerCount = 0;
            public virtual int Count { get { return _listenerCount; } private set { _listenerCount = value; } }

            internal virtual void Increment( ListenerTracker view) { ++Count; }

            internal virtual void Decrement( ListenerTracker view) { --Count; }

            internal virtual void Reset() { Count = 0; }
        }

        private ListenerCounter _viewTracker;

        public ListenerTracker()
        {
            _viewTracker = new ListenerCounter();
        }

        /// <summary>
        /// Calls to this method are compiled only when DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        internal void DebugTrace(object id)
        {
        }

        /// <summary>
        /// True unless there is exactly one handle and the subscribed count is zero; for example,
        /// one handle with count 0 gives false, while two handles, or one handle with count 1, give
        /// true.
        /// </summary>
        internal bool HasOtherListeners( object existingListeners)
        {
            return _viewTracker.Count != 0 || _handles.Count != 1;
        }

        internal bool HasListeners
        {
            get
            {
                _s_l.EnterReadLock();
                try
                {
                    return _handles.Count > 0 || _viewTracker.Count > 0;
                }
                finally
                {
                    _s_l.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Reads the state before taking the write lock and again inside it, then raises
        /// ListenersChanged after releasing the lock. For example, adding the first handle to an
        /// empty tracker turns false into true and raises the event once, and adding a second
        /// handle raises nothing.
        /// </summary>
        private void ChangeListeners(Action a)
        {
            bool had = HasListeners;
            bool has;
            _s_l.EnterWriteLock();
            try { a(); has = HasListeners; }
            finally { _s_l.ExitWriteLock(); }
            if (has != had)
                OnHasListenersChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Makes this tracker count the given tracker's listeners: the count goes up by one while
        /// the given tracker has listeners and follows it through its events. The returned object
        /// undoes the link.
        /// </summary>
        internal virtual IDisposable Subscribe(ListenerTracker tracker)
        {
            _s_l.EnterUpgradeableReadLock();
            try
            {
                // If the given tracker already has listeners, the upward becoming-true signal is
                // raised before the count rises, which is the same order ApplyListeners uses for
                // direct adds.
                if (tracker.HasListeners) AttachViewTo(tracker, EventArgs.Empty);
                ChangeListeners(delegate() {
                    if (tracker.HasListeners)
                        _viewTracker.Increment(tracker);
                    // From here on, each flip of the given tracker moves the count by one through
                    // DetachViewFrom, and its becoming-true signal reaches AttachViewTo.
                    tracker.ListenersChanged += DetachViewFrom;
                    tracker.ListenersBecomingTrue += AttachViewTo;
                });
            }
            finally { _s_l.ExitUpgradeableReadLock(); }
            // On dispose, both handlers are unhooked. The count drops by one only if the given
            // tracker still has listeners, mirroring the increment; after MarkDisposed the count
            // was already reset, so nothing is subtracted.
            return Disposable.Create(delegate() { ChangeListeners(delegate() { this.RemoveAttachViewTo(tracker); if (tracker.HasListeners && !_finallyForgotten) _viewTracker.Decrement(tracker); }); });
        }

        /// <summary>
        /// Unhooks both handlers under this tracker's write lock; if the caller does not hold the
        /// lock, it takes the lock first and calls itself again.
        /// </summary>
        private void RemoveAttachViewTo(ListenerTracker tracker)
        {
            if (_s_l.IsWriteLockHeld) {
                tracker.ListenersChanged -= DetachViewFrom;
                tracker.ListenersBecomingTrue -= AttachViewTo;
            } else {
                _s_l.EnterWriteLock();
                try { RemoveAttachViewTo(tracker); }
                finally { _s_l.ExitWriteLock(); }
            }
        }

        /// <summary>
        /// Handles a subscribed tracker's becoming-true signal. If this tracker has no listeners
        /// yet, it passes the signal on to its own subscribers, so the whole chain hears it before
        /// any count changes. After disposal, it unhooks itself instead.
        /// </summary>
        private void AttachViewTo(object sender, EventArgs e)
        {
            ListenerTracker tracker = (ListenerTracker)sender;
            if ( _finallyForgotten) { RemoveAttachViewTo(tracker); return; }
            if (!HasListeners)
                OnHasListenersBecomingTrue(e);
        }

        /// <summary>
        /// Handles a subscribed tracker's flip. The sender's new state decides the direction: plus
        /// one when it now has listeners, minus one when it no longer does. This runs inside
        /// ChangeListeners so that a resulting flip of this tracker is reported too.
        /// </summary>
        private void DetachViewFrom(object sender, EventArgs e)
        {
            ListenerTracker view = (ListenerTracker)sender;
            if ( _finallyForgotten) { RemoveAttachViewTo(view); return; }
            ChangeListeners(delegate()
            {
                if (view.HasListeners)
                    _viewTracker.Increment(view);
                else
                    _viewTracker.Decrement(view);
            });
        }

        /// <summary>
        /// Set once by MarkDisposed and never cleared.
        /// </summary>
        private bool _finallyForgotten;

        /// <summary>
        /// A second call returns at once. Resetting the count and clearing the handles inside
        /// ChangeListeners raises ListenersChanged once, if the tracker had listeners.
        /// </summary>
        internal void MarkDisposed()
        {
            if ( _finallyForgotten) return;
            _finallyForgotten = true;
            ChangeListeners(delegate()
            {
                _viewTracker.Reset();
                _handles.Clear();
            });
        }

        internal bool ContainsListener(object type)
        {
            _s_l.EnterReadLock();
            try
            {
                return _handles.Contains(type);
            }
            finally
            {
                _s_l.ExitReadLock();
            }
        }

        /// <summary>
        /// Counts only direct handles, not subscribed trackers.
        /// </summary>
        internal int ListenerCount { get { return _handles.Count; } }

        /// if addNotRemove is true, then checkRemove is ignored
        internal virtual void ApplyListeners(ICollection handles, bool addNotRemove, bool checkRemove)
        {
            // After disposal, adding throws ObjectDisposedException while removing does nothing.
            if (_finallyForgotten)
            {
                if (addNotRemove) throw new ObjectDisposedException(this.GetType().Name);
                return;
            }
            // An empty collection changes nothing and raises no event.
            if (handles.Count == 0) return;
            // The becoming-true signal is raised before the handles go in and outside the write
            // lock, so subscribers hear it while this tracker still reports no listeners.
            if (addNotRemove && !this.HasListeners)
                OnHasListenersBecomingTrue(EventArgs.Empty);
            ChangeListeners(delegate()
            {
                foreach (object h in handles)
                {
                    // Adding appends each handle even if it is already present; removing takes out
                    // the first matching occurrence, and a handle not in the list is skipped.
                    if (addNotRemove)
                        _handles.AddLast(h);
                    else
                    {
                        _handles.Remove(h);
                    }
                }
            });
        }

        /// <summary>
        /// Supplies true for checkRemove on the single-handle and tracker-copy paths.
        /// </summary>
        private void ApplyListeners( ICollection handles, bool addNotRemove)
        {
            ApplyListeners(handles, addNotRemove, true);
        }

        internal void AddListeners(Array handles)
        {
            ApplyListeners(handles, true);
        }

        internal void RemoveListeners(Array handles)
        {
            RemoveListenersWithCheck( handles, true);
        }

        internal void RemoveListenersWithCheck(Array handles, bool checkRemove)
        {
            ApplyListeners(handles, false, checkRemove);
        }

        internal void AddListener(object handle)
        {
            ApplyListeners(new object[] { handle }, true);
        }

        internal void RemoveListener(object handle)
        {
            ApplyListeners(new object[] { handle }, false);
        }

        /// <summary>
        /// Adds the handle unless this tracker already has it.
        /// </summary>
        internal void EnsureRegistered(object handle)
        {
            if (!ContainsListener(handle))
                AddListener(handle);
        }

        /// <summary>
        /// Holds the source tracker's read lock while its handle list is enumerated, so that list
        /// cannot change during the copy; each source handle is added or removed once.
        /// </summary>
        internal void ApplyListenersFrom(ListenerTracker tracker, bool addNotRemove)
        {
            tracker._s_l.EnterReadLock();
            try
            {
                ApplyListeners(tracker._handles, addNotRemove);
            }
            finally
            {
                tracker._s_l.ExitReadLock();
            }
        }

        internal void AddListenersFrom(ListenerTracker tracker)
        {
            ApplyListenersFrom(tracker, true);
        }


        internal void RemoveListenersFrom(ListenerTracker tracker)
        {
            ApplyListenersFrom(tracker, false);
        }

        /// <summary>
        /// Enumerates the live handle list without taking the lock.
        /// </summary>
        public IEnumerator<object> GetEnumerator()
        {
            return _handles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
