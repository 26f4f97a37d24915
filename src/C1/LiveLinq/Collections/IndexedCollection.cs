using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using C1.LiveLinq;
using C1.LiveLinq.Threading;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.Collections
{
	/// <summary>
	/// A generic collection of items that offers an observable and query-able API.
	/// </summary>
	/// <typeparam name="T">
	/// The type of item that the collection contains.
	/// </typeparam>
	public class IndexedCollection<T> : Collection<T>, IBindingList, IBindingListView, SortableView<T>, IListSource2<T>, IObservableSource<T>, IOrdinalProvider<T>, IIndexedSource<T>, IValidatable
	{
		// The bindable representation, if any.
		private SortableListView<T> observabilitySorts;

		// Handlers of the ListChanged event.
		private ListChangedEventHandler listChanged;
        
		// Last known ordinal, used as a hint when locating an item.
		private int predecessor;

		/// <summary>
		/// Source of IndexableObject.ordinal stamps; it only grows. An item that is removed and
		/// added again gets a new stamp.
		/// </summary>
		internal int nextOrdinal;

		private IndexCollection<T> scannerCollection;

		/// <summary>
		/// Set once a ListChanged handler is added or ordinals are requested, and never cleared.
		/// While false, property-change notices carry ordinal -1 and skip the IndexOf scan.
		/// </summary>
		private bool OrdinalsEnabled;

		private ChangeBuffer<T> eventsBatch;

		/// <summary>
		/// Created on first sort, find or sort query, so collections that are never bound don't
		/// build a view.
		/// </summary>
		private SortableListView<T> AdapterForBinding
		{
			get
			{
				if (this.observabilitySorts == null)
				{
					this.observabilitySorts = new SortableListView<T>(this);
				}

				return this.observabilitySorts;
			}
		}

		object IBindingList.AddNew()
		{
			// Goes through Add, so the new item gets the same null and attachment checks and Add
			// notice as any other insert.
			var result = ItemFactory<T>.Default.Create();
			this.Add(result);
			return result;
		}

		bool IBindingList.AllowNew
		{
			get
			{
				return ItemFactory<T>.Default != null;
			}
		}

		bool IBindingList.AllowEdit
		{
			get
			{
				return true;
			}
		}

		bool IBindingList.AllowRemove
		{
			get
			{
				return true;
			}
		}

		bool IBindingList.SupportsChangeNotification
		{
			get
			{
				return true;
			}
		}

		event ListChangedEventHandler IBindingList.ListChanged
		{
			// Add and remove lock this instance. RaiseChanged copies the delegate into a local
			// before invoking it, so a concurrent unsubscribe cannot null it mid-call.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				// Binding clients need positions in Modify notices, so subscribing turns ordinals
				// on.
				if (value != null)
				{
					this.EnableOrdinals();
				}
				this.listChanged += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.listChanged -= value;
			}
		}

		bool IBindingList.SupportsSearching
		{
			get
			{
				return true;
			}
		}

		int IBindingList.Find(PropertyDescriptor property, object key)
		{
			return this.AdapterForBinding.FindValueIndex(property, key);
		}

		bool IBindingList.SupportsSorting
		{
			get
			{
				return true;
			}
		}

		bool IBindingListView.SupportsAdvancedSorting
		{
			get
			{
				return true;
			}
		}

		bool IBindingList.IsSorted
		{
			get
			{
				// Reads the field rather than AdapterForBinding, so asking IsSorted never creates
				// the view.
				return this.observabilitySorts != null && ((ListViewBase<T>)this.observabilitySorts).IsSorted;
			}
		}

		PropertyDescriptor IBindingList.SortProperty
		{
			get
			{
				return this.AdapterForBinding.SortProperty;
			}
		}

		ListSortDirection IBindingList.SortDirection
		{
			get
			{
				return this.AdapterForBinding.SortDirection;
			}
		}

		ListSortDescriptionCollection IBindingListView.SortDescriptions
		{
			get
			{
				return this.AdapterForBinding.SortDescriptions;
			}
		}

		void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
		{
			this.AdapterForBinding.SortBy(property, direction);
		}

		void IBindingListView.ApplySort(ListSortDescriptionCollection sorts)
		{
			this.AdapterForBinding.ApplySort(sorts);
		}

		void IBindingList.RemoveSort()
		{
			this.AdapterForBinding.RemoveSort();
		}

		void IListSource2<T>.Refresh()
		{
		}

		void IListSource2<T>.Reset()
		{
			// Goes through OnChanged, so a reset requested inside a batch is folded into it.
			this.OnChanged(SourceChangeEventArgs<T>.Reset);
		}

		bool IBindingListView.SupportsFiltering
		{
			get
			{
				return false;
			}
		}

		string IBindingListView.Filter
		{
			get
			{
				return string.Empty;
			}

			set
			{
				throw new NotSupportedException();
			}
		}

		void IBindingListView.RemoveFilter()
		{
		}

		void IBindingList.AddIndex(PropertyDescriptor property)
		{
		}

		void IBindingList.RemoveIndex(PropertyDescriptor property)
		{
		}

		IList<T> IListSource2<T>.Snapshot
		{
			get
			{
				// Returns the underlying list itself, so later changes show through.
				return this.Items;
			}
		}

		object IListSource2<T>.GetPropertyValue(T item, string prop)
		{
			if (item != null)
			{
				// Looks up the property on the runtime type, so properties declared on derived
				// types are found. A null item or an unknown name yields null.
				var p = item.GetType().GetProperty(prop);

				if (p != null)
				{
					return p.GetValue(item, null);
				}
			}

			return null;
		}
        	
		/// <summary>
		/// Decided once per closed type T. When false, ordinal stamps and attachment checks are
		/// skipped entirely.
		/// </summary>
		internal readonly bool isIndexable = typeof(IndexableObject).IsAssignableFrom(typeof(T));
        
		internal PropertyChangeListener<T> ItemPropertyListener
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets an collection of Ordinal Index objects that is used to find items in the current collection more quickly.
		/// </summary>
		/// <remarks>You can add, remove, or clear Index objects from this collection.</remarks>
		public IndexCollection<T> Indexes
		{
			get
			{
				if (this.scannerCollection == null)
				{
					this.scannerCollection = new IndexCollection<T>(this);
				}

				return this.scannerCollection;
			}
		}

		int IOrdinalProvider<T>.GetOrdinal(T item)
		{
			// The cast throws unless T derives from IndexableObject, so callers must check
			// IsOrdinalAvailable first. The value is the stamp, not the list position.
			return ((IndexableObject)((object)item)).ordinal;
		}

		bool IOrdinalProvider<T>.IsOrdinalAvailable
		{
			get
			{
				return this.isIndexable;
			}
		}
        
		/// <summary>
		/// Initializes a new instance of the <see cref="IndexedCollection{T}"/> that is empty and has the default initial capacity.
		/// </summary>
		public IndexedCollection()
			: this(new List<T>())
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="IndexedCollection{T}"/> from the specified collection.
		/// </summary>
		/// <param name="list">
		/// The initial list of items to store in the collection.
		/// </param>
		public IndexedCollection(IList<T> list)
			: this(list, PropertyChangeListener<T>.CreateDefault())
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="IndexedCollection{T}"/> from the specified collection.
		/// </summary>
		/// <param name="list">
		/// The initial list of items to store in the collection.
		/// </param>
		/// <param name="itemPropertyChangeListener">
		/// A custom listener that decides whether there were any property changes to items in this collection.
		/// </param>
		public IndexedCollection(IList<T> list, PropertyChangeListener<T> itemPropertyChangeListener)
			: base(list)
		{
			Argument.NotNull(itemPropertyChangeListener, "itemPropertyChangeListener");
			// The batch calls back into OnChanged with inEndUpdate set, so the flushed notice
			// passes IsDeferred and is queued normally.
			this.eventsBatch = new ChangeBuffer<T>(this.OnChanged);
			this.ItemPropertyListener = itemPropertyChangeListener;
			// Subscribe before watching the initial items so that no property change is missed.
			this.ItemPropertyListener.PropertyChanged += this.OnPropertyChanged;

			// Items from the initial list are watched but get no ordinal stamp and are not marked
			// attached. Only items inserted later are.
			foreach (T item in list)
			{
				this.ItemPropertyListener.StartListening(item);
			}
		}

		/// <summary>
		/// Adds the elements of the specified collection to the end of the <see cref="Collection{T}"/>.
		/// </summary>
		/// <param name="items">
		/// The collection whose elements should be added to the end of the <see cref="Collection{T}"/>. The collection itself can't be null, but it can contain elements that are null, if type <typeparamref name="T"/> is a reference type.
		/// </param>
		public void AddRange(IEnumerable<T> items)
		{
			Argument.NotNull(items, "items");

			// Each item raises its own Add notice. Wrapping the call in BeginUpdate/EndUpdate
			// turns them into a single Reset.
			foreach (var item in items)
			{
				this.Add(item);
			}
		}

		/// <summary>
		/// Tries the cached position first, so repeated edits of the same item skip the linear
		/// IndexOf. A -1 result is cached too; it fails the bounds test next time and forces a
		/// rescan.
		/// </summary>
		internal int LocateIndex(T item)
		{
			var comparer = EqualityComparer<T>.Default;
			// Check ordinal of item at ordinal location
			if (this.predecessor < 0 || this.predecessor >= this.Count || !comparer.Equals(this.Items[this.predecessor], item))
			{
				this.predecessor = this.Items.IndexOf(item);
			}
			
			// Okay either way
			return this.predecessor;
		}

		ScannerCollection<T> IIndexedSource<T>.Indexes
		{
			get
			{
				return this.Indexes;
			}
		}

		internal void EnableOrdinals()
		{
			this.OrdinalsEnabled = true;
		}

		void IObservableSource<T>.EnableItemOrdinals()
		{
			this.EnableOrdinals();
		}

		bool IObservableSource<T>.SupportsItemOrdinals
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Occurs when this collection has changed.
		/// </summary>
		public event EventHandler<SourceChangeEventArgs<T>> Changed;

		/// <summary>
		/// Raises the <see cref="Changed"/> event.
		/// </summary>
		/// <param name="e">
		/// Specifies what has changed about this collection.
		/// </param>
		protected void OnChanged(SourceChangeEventArgs<T> e)
		{
			// Inside a batch, notices are only folded, and predecessor is not updated.
			if (this.eventsBatch.IsDeferred)
			{
				this.eventsBatch.Apply(e);
				return;
			}

			// Remember the last reported position as the hint for LocateIndex. It may be stale
			// after a remove, but LocateIndex checks equality before trusting it.
			if (e.Ordinal != -1)
			{
				this.predecessor = e.Ordinal;
			}
            
			this.QueueNotification(e);
		}

		/// <summary>
		/// Report the given change event.
		/// </summary>
		/// <param name="e">
		/// Change event to report.
		/// </param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "This argument cannot be validated at the point where the call will actually be made.")]
		
		internal void QueueNotification(SourceChangeEventArgs<T> e)
		{
			// The lambda captures e, so the notice keeps the same args whenever the trampoline
			// runs it.
			Trampoline.Current.EnsureRunning(() => this.RaiseChanged(e));
		}

		internal virtual void RaiseChanged(SourceChangeEventArgs<T> e)
		{

			// Report generic collection changed event.
			var handler = this.Changed;
			
			if (handler != null)
			{
				handler(this, e);
			}

			// Changed always fires before ListChanged for the same notice.
			var listChanged = this.listChanged;
			
			if (listChanged != null)
			{
				listChanged(this, ListChangedAdapter.ToListChangedEventArgs(e));
			}
		}
		
		internal void NotifyItem(T item, SourceChangeType changeType, int ordinal)
		{
			this.RenderChangeEvent(item, changeType, ordinal);
		}

		private void RenderChangeEvent(T item, SourceChangeType changeType, int ordinal)
		{
			this.OnChanged(new SourceChangeEventArgs<T>(item, changeType, ordinal));
		}

		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// With no sender or args there is no item to report, so the whole list is reported as
			// reset.
			if (sender == null || e == null)
			{
				this.RenderChangeEvent(default(T), SourceChangeType.Reset, -1);
				return;
			}
			
			// Throws InvalidCastException if the sender is not a T.
			var item = (T)sender;
			var ordinal = -1;

			if (this.OrdinalsEnabled)
			{
				ordinal = this.LocateIndex(item);
			}
			
			this.NotifyItem(item, SourceChangeType.Modify, ordinal);
		}

		/// <summary>
		/// Inserts an element into the <see cref="Collection{T}"/> at the specified index.
		/// </summary>
		/// <param name="ordinal">
		/// The zero-based index at which <paramref name="item"/> should be inserted.
		/// </param>
		/// <param name="item">
		/// The object to insert at the specified index.
		/// </param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "The base collection takes care of the validation.")]
		protected override void InsertItem(int ordinal, T item)
		{
			// Nulls are rejected. LocateIndex, the casts below and the listener all rely on a
			// non-null item.
			if (item == null)
			{
				throw new ArgumentNullException("item", EMCommon.Collection_AddNull);
			}

			IndexableObject indexableItem = null;
			if (this.isIndexable)
			{
				indexableItem = (IndexableObject)((object)item);
				// The same instance may not be inserted twice, or into two collections at once.
				if (indexableItem.isAttached)
				{
					throw new InvalidOperationException(StringExtensions.InvariantFormat(EMCommon.Collection_DuplicateItem, item));
				}
				// The stamp is taken before base.InsertItem. If that throws, for example on a bad
				// index, the counter has still advanced.
				indexableItem.ordinal = this.nextOrdinal++;
			}
			base.InsertItem(ordinal, item);
			this.ItemPropertyListener.StartListening(item);

			// isAttached is set only after the insert and the listener call succeed, so a failed
			// insert leaves the item free to be added again.
			if (this.isIndexable)
			{
				indexableItem.isAttached = true;
			}
			
			// The notice carries the list position, not the ordinal stamp.
			this.NotifyItem(item, SourceChangeType.Add, ordinal);
		}
		
		/// <summary>
		/// Removes all elements from the <see cref="Collection{T}"/>.
		/// </summary>
		protected override void ClearItems()
		{
			// Detach every item before clearing so each one can be added again later.
			if (this.isIndexable)
			{
				foreach (T item in this)
				{
					((IndexableObject)((object)item)).isAttached = false;
				}
			}

			base.ClearItems();
			this.ItemPropertyListener.Clear();
			// One Reset notice stands for all removed items instead of one Remove per item.
			this.NotifyItem(default(T), SourceChangeType.Reset, -1);
		}
		
		/// <summary>
		/// Removes the element at the specified index of the <see cref="Collection{T}"/>. 
		/// </summary>
		/// <param name="ordinal">
		/// The zero-based index of the element to remove.
		/// </param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "The base collection takes care of the validation.")]
		protected override void RemoveItem(int ordinal)
		{
			// Capture the item before removing it; both the notice and the detach step need it.
			var item = this[ordinal];
			base.RemoveItem(ordinal);
			this.ItemPropertyListener.StopListening(item);
		
			try
			{
				this.NotifyItem(item, SourceChangeType.Remove, ordinal);
			}
			finally
			{
				// Cleared in finally so that a throwing Changed handler cannot leave the removed
				// item unable to be re-added.
				if (this.isIndexable)
				{
					((IndexableObject)((object)item)).isAttached = false;
				}
			}
		}

		/// <summary>
		/// Replaces the element at the specified index.
		/// </summary>
		/// <param name="ordinal">
		/// The zero-based index of the element to replace.
		/// </param>
		/// <param name="newItem">
		/// The new value for the element at the specified index.
		/// </param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "The base collection takes care of the validation.")]
		protected override void SetItem(int ordinal, T newItem)
		{
			if (newItem == null)
			{
				throw new ArgumentNullException("newItem", EMCommon.Collection_AddNull);
			}
			var oldItem = this[ordinal];

			// Only the very same instance (or, for a value type, an equal value) is no change; an
			// item that only Equals the old one replaces it.
			if (typeof(T).IsValueType ? EqualityComparer<T>.Default.Equals(oldItem, newItem) : ReferenceEquals(oldItem, newItem))
			{
				// If we don't do this we generate a bogus Remove/Add change list.
				return;
			}

			IndexableObject oldIndexableItem = null, newIndexableItem = null;
			if (this.isIndexable)
			{
				oldIndexableItem = (IndexableObject)((object)oldItem);
				newIndexableItem = (IndexableObject)((object)newItem);
				// The old item is still attached at this point. It is released only after the base
				// set succeeds.
				if (newIndexableItem.isAttached)
				{
					throw new InvalidOperationException(StringExtensions.InvariantFormat(EMCommon.Collection_DuplicateItem, newItem));
				}
				newIndexableItem.ordinal = this.nextOrdinal++;
			}
			base.SetItem(ordinal, newItem);
			this.ItemPropertyListener.StopListening(oldItem);
			this.ItemPropertyListener.StartListening(newItem);

			if (this.isIndexable)
			{
				oldIndexableItem.isAttached = false;
				newIndexableItem.isAttached = true;
			}

			// A replace is reported as Remove then Add at the same position. Inside a batch, the
			// pair becomes a Reset.
			this.NotifyItem(oldItem, SourceChangeType.Remove, ordinal);
			this.NotifyItem(newItem, SourceChangeType.Add, ordinal);
		}

		/// <summary>
		/// Calls to this, including the one through IValidatable, are left out of builds without
		/// DEBUG.
		/// </summary>
		[Conditional("DEBUG")]
		internal virtual void Validate()
		{
		}

		void IValidatable.Validate()
		{
			this.Validate();
		}

		/// <summary>
		/// When called any changes made to this collection are cached (as an optimization for the number of updates sent to the user interface). When the corresponding call to <see cref="EndUpdate"/> is made the changes are made visible to the user interface.
		/// </summary>
		public void BeginUpdate()
		{
			// Calls nest. Notices are folded until an equal number of EndUpdate calls brings the
			// count back to zero.
			this.eventsBatch++;
		}

		/// <summary>
		/// Ends an update process that was started with a call to <see cref="BeginUpdate"/>.
		/// </summary>
		public void EndUpdate()
		{
			// Reaching zero flushes a single Modify, a Reset, or nothing.
			this.eventsBatch--;
		}

		/// <summary>
		/// Determines whether the deleted state of items of this collection can be determined.
		/// </summary>
		bool IObservableSource<T>.IsDeletedStateAvailable
		{
			get
			{
				return DeletedStateHelper<T>.IsDeletedStateAvailable();
			}
		}

		/// <summary>
		/// Specifies the method used for creating new items.
		/// </summary>
		public Func<T> CreateNew { get; set; }

		Func<T> IObservableSource<T>.CreateNew
		{
			get
			{
				return this.CreateNew;
			}
		}
	}
}
