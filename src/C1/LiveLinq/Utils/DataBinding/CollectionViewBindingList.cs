/*
 * Wraps an ICollectionView so that it can be bound as an IBindingListView that supports cancelling
 * a new row. List reads and edits go to the view cast to IList. Add, commit, cancel and remove go
 * to the view cast to IEditableCollectionView. Sorting and filtering become the view's
 * SortDescriptions and Filter predicate. Each item present at construction gets a property-change
 * listener, and while ListChanged has subscribers, listening follows the view's CollectionChanged.
 * Item property changes are raised as ItemChanged notifications, and collection changes are
 * forwarded with eventSender as the sender.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.Utils.DataBinding
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class CollectionViewBindingList : IBindingListView, ICancelAddNew
    {
        /// <summary>
        /// Tracks property changes of the view's items; the constructor wires its PropertyChanged
        /// handler and starts listening to each current item.
        /// </summary>
        private PropertyChangeListener<object> listener = new ListenerWrapper<object>(new ListSourceAwareListener<object>());
        /// <summary>
        /// Sender given to ListChanged handlers for forwarded collection changes; item property
        /// changes are raised with this wrapper as sender instead.
        /// </summary>
        private object eventSender;
        private ICollectionView collectionView;
        public CollectionViewBindingList(ICollectionView collectionView, Func<object, string, object> getPropertyValue, object eventSender = null)
        {
            this.collectionView = collectionView;
            this.eventSender = eventSender ?? this;
            // getPropertyValue goes only to the PropertyFilter, which evaluates Filter expressions
            // against items.
            this.filter = new PropertyFilter(getPropertyValue);
            // The changed object is looked up in the list, and its current index is reported as an
            // ItemChanged notification.
            this.listener.PropertyChanged += delegate(object s, PropertyChangedEventArgs e)
            {
                // Copied to a local so the delegate cannot turn null between the check and the
                // call.
                var lc = _listChanged;
                if (lc == null)
                {
                    return;
                }
                // A negative index means the object is not in the list, for example because the
                // view filters it out, so nothing is raised.
                var i = this.IndexOf(s);
                if (i < 0)
                {
                    return;
                }
                lc(this, new ListChangedEventArgs(ListChangedType.ItemChanged, i));
            };
            // Only items already in the view are listened to here; later additions are picked up
            // by OnCollectionChanged.
            foreach (var x in this)
            {
                this.listener.StartListening(x);
            }
        }

        #region IBindingListView

        public bool SupportsSearching
        {
            get { return true; }
        }
        public void AddIndex(PropertyDescriptor property)
        {
            // no need to do nothing
            // this interface is very old, and designed around the assumption that
            // the underlying collection doesn't maintain an index at all.
        }
        public void RemoveIndex(PropertyDescriptor property)
        {
            // no need to do nothing
        }
        /// <summary>
        /// Scans the items, comparing key with each item's value of the property through
        /// Object.Equals, so a null key matches items whose value is null.
        /// </summary>
        public int Find(PropertyDescriptor property, object key)
        {
            // don't assume that the collection view is searchable,
            // or that the property descriptor represents a legitimate property in collection items
            return Sequence.IndexOf(this.Cast<object>(), x => Object.Equals(key, property.GetValue(x)));
        }

        /// <summary>
        /// Cast on every use; a view that is not an IEditableCollectionView makes the add, commit,
        /// cancel and remove members throw InvalidCastException.
        /// </summary>
        private IEditableCollectionView EditableView
        {
            get { return (IEditableCollectionView)collectionView; }
        }


        #region IBindingList

        public bool AllowNew
        {
            get { return this.EditableView.CanAddNew; }
        }
        public object AddNew()
        {
            return this.EditableView.AddNew();
        }
        /// <summary>
        /// Commits only when index is the position of the view's pending new item; any other index
        /// is ignored.
        /// </summary>
        public void EndNew(int index)
        {
            if (index == this.IndexOf(this.EditableView.CurrentAddItem))
            {
                this.EditableView.CommitNew();
            }
        }
        /// <summary>
        /// Same guard as EndNew: the pending new item is cancelled only when index is its position.
        /// </summary>
        public void CancelNew(int index)
        {
            if (index == this.IndexOf(this.EditableView.CurrentAddItem))
            {
                this.EditableView.CancelNew();
            }
        }

        public bool AllowEdit
        {
            get { return true; }
        }
        public bool AllowRemove
        {
            get { return this.EditableView.CanRemove; }
        }
        public void Remove(object value)
        {
            this.EditableView.
                Remove(value);
        }
        public void RemoveAt(int index)
        {
            this.EditableView.RemoveAt(index);
        }

        public bool SupportsSorting
        {
            get { return this.collectionView.CanSort; }
        }

        /// <summary>
        /// The single-column sort is routed through the collection overload, so both share its
        /// clearing and deferred refresh.
        /// </summary>
        public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            Argument.NotNull(property, "property");
            ListSortDescriptionCollection LSDC = new ListSortDescriptionCollection(new ListSortDescription[] { new ListSortDescription(property, direction) });
            this.ApplySort(LSDC);
        }

        public bool SupportsAdvancedSorting
        {
            get { return this.collectionView.CanSort; }
        }
        /// <summary>
        /// The change runs inside BindingHelper.PreserveCurrentItem, and DeferRefresh lets the view
        /// re-sort once when disposed rather than after each Clear and Add.
        /// </summary>
        public void ApplySort(ListSortDescriptionCollection sorts)
        {
            using (BindingHelper.PreserveCurrentItem(collectionView))
            {
                using (this.collectionView.DeferRefresh())
                {
                    // Existing sorts are always cleared first, so a null or empty sorts argument
                    // leaves the view unsorted.
                    this.collectionView.SortDescriptions.Clear();
                    if (sorts != null)
                    {
                        // Descriptions without a PropertyDescriptor are dropped, and if none
                        // remain sorts becomes null; for example, two descriptions where the
                        // second has no property yield a one-entry collection.
                        sorts = new ListSortDescriptionCollection(sorts.
                            Cast<ListSortDescription>().
                            Where(d => d.PropertyDescriptor != null).
                            ToArray());
                        if (sorts.Count == 0)
                        {
                            sorts = null;
                        }
                    }
                    if (sorts != null)
                    {
                        foreach (ListSortDescription s in sorts)
                        {
                            // The view sorts by property path, so only the descriptor's Name is
                            // passed on.
                            this.collectionView.SortDescriptions.Add(new SortDescription(s.PropertyDescriptor.Name, s.SortDirection));
                        }
                    }
                    // Stored after filtering, so SortDescriptions returns only the descriptions
                    // actually applied, or null.
                    this.sortSpec = sorts;
                }
            }
        }


        public bool IsSorted
        {
            get { return this.sortSpec != null && this.sortSpec.Count > 0; }
        }


        /// <summary>
        /// Null takes the clearing path of ApplySort and leaves sortSpec null, so IsSorted turns
        /// false.
        /// </summary>
        public void RemoveSort()
        {
            ((IBindingListView)this).ApplySort(null);
        }

        /// <summary>
        /// Reports Ascending when nothing is sorted; otherwise it reports the first description's
        /// direction.
        /// </summary>
        public ListSortDirection SortDirection
        {
            get
            {
                if (this.sortSpec == null || this.sortSpec.Count == 0)
                {
                    return ListSortDirection.Ascending;
                }
                return this.sortSpec[0].SortDirection;
            }
        }
        public PropertyDescriptor SortProperty
        {
            get
            {
                if (this.sortSpec == null || this.sortSpec.Count == 0)
                {
                    return null;
                }
                return this.sortSpec[0].PropertyDescriptor;
            }
        }

        public ListSortDescriptionCollection SortDescriptions
        {
            get { return this.sortSpec; }
        }



        #region implementation of IBindingListView

        public bool SupportsFiltering
        {
            get { return this.collectionView.CanFilter; }
        }

        public void RemoveFilter()
        {
            this.Filter = null;
        }

        private PropertyFilter filter;
        /// <summary>
        /// The expression text lives in the PropertyFilter; a null or empty value removes the
        /// view's filter, any other value installs IsMatch as the view's predicate.
        /// </summary>
        public string Filter
        {
            get { return this.filter.FilterExpression; }
            set
            {
                this.filter.FilterExpression = value;
                if (string.IsNullOrEmpty(value))
                {
                    this.collectionView.Filter = null;
                }
                else
                {
                    this.collectionView.Filter = new Predicate<object>(this.filter.IsMatch);
                }
            }
        }
        #endregion

        #region implementation of IBindingList

        public bool SupportsChangeNotification
        {
            get { return true; }
        }

        /// <summary>
        /// Whether OnCollectionChanged is attached to the view; keeps it attached at most once
        /// however many handlers are added.
        /// </summary>
        private bool isSubscribed;
        /// <summary>
        /// The view's CollectionChanged is subscribed on the first non-null handler and released
        /// when the last handler goes, so item listeners are only kept up to date while someone
        /// listens.
        /// </summary>
        public event ListChangedEventHandler ListChanged
        {
            add
            {
                if (value == null)
                {
                    return;
                }
                ListChangedCore += value;
                if (!this.isSubscribed)
                {
                    this.collectionView.CollectionChanged += this.OnCollectionChanged;
                    this.isSubscribed = true;
                }
            }
            remove
            {
                ListChangedCore -= value;
                // _listChanged is null once the last handler has been removed, which is when the
                // view subscription is dropped.
                if (this._listChanged == null && this.isSubscribed)
                {
                    this.collectionView.CollectionChanged -= this.OnCollectionChanged;
                    this.isSubscribed = false;
                }
            }
        }

        /// <summary>
        /// Private event whose handlers are combined in _listChanged, the delegate read by the
        /// item-change handler and by OnCollectionChanged.
        /// </summary>
        private event ListChangedEventHandler ListChangedCore
        {
            add { this._listChanged += value; }
            remove { this._listChanged -= value; }
        }
        /// <summary>
        /// Add, Remove and Replace stop listening to the old items and start on the new ones, and
        /// Reset drops all listening and re-listens to every current item. Other actions, such as
        /// Move, leave the listeners unchanged. Every change is then forwarded to ListChanged
        /// subscribers.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    if (e.OldItems != null)
                    {
                        foreach (var oldItem in e.OldItems)
                        {
                            this.listener.StopListening(oldItem);
                        }
                    }
                    if (e.NewItems != null)
                    {
                        foreach (var newItem in e.NewItems)
                        {
                            this.listener.StartListening(newItem);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    this.listener.Clear();
                    foreach (var i in this)
                    {
                        this.listener.StartListening(i);
                    }
                    break;

            }

            // Forwarded only after the listeners have been updated for this change.
            BindingHelper.RaiseListChanged(_listChanged, this.eventSender, e);
        }

        #endregion

        #endregion

        #endregion

        #region IList

        /// <summary>
        /// Enumeration, count, indexing and list edits go to the view cast to IList; a view that is
        /// not an IList throws InvalidCastException.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }

        public void CopyTo(Array array, int index)
        {
            this.List.CopyTo(array, index);
        }

        public int Count
        {
            get { return List.Count; }
        }

        public object SyncRoot
        {
            get { return this.List.SyncRoot; }
        }

        public bool IsSynchronized
        {
            get { return this.List.IsSynchronized; }
        }

        public int Add(object value)
        {
            return this.List.Add(value);
        }

        /// <summary>
        /// Unlike the other list members, Contains asks the view itself, not its IList cast.
        /// </summary>
        public bool Contains(object value)
        {
            return this.collectionView.Contains(value);
        }

        public void Clear()
        {
            this.List.Clear();
        }

        public int IndexOf(object value)
        {
            return this.List.IndexOf(value);
        }

        public void Insert(int index, object value)
        {
            this.List.Insert(index, value);
        }

        public object this[int index]
        {
            get
            {
                return this.List[index];
            }
            set
            {
                this.List[index] = value;
            }
        }

        public bool IsReadOnly
        {
            get { return List.IsReadOnly; }
        }

        public bool IsFixedSize
        {
            get { return this.List.IsFixedSize; }
        }

        private IList List
        {
            get { return (IList)collectionView; }
        }

        /// <summary>
        /// Last applied sort after empty descriptions were dropped; null when unsorted.
        /// </summary>
        private ListSortDescriptionCollection sortSpec;


        #endregion


        private ListChangedEventHandler _listChanged;
    }
}
