/*
 * Presents the rows of a view operator through generic and non-generic list, binding-list and
 * collection-view interfaces. Almost every member forwards to the abstract _rows collection view.
 * Most reading members first call EnsureMaintained, so the view is brought up to date before _rows
 * is read. Event subscriptions are counted on the view operator through IncreaseListenerCount and
 * DecreaseListenerCount. IBindingList and ICancelAddNew calls go to a binding-list adapter created
 * on first use. Adding, inserting and setting by index throw NotSupportedException, while Remove,
 * RemoveAt and Clear forward to _rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using C1.LiveLinq.Indexing;

using C1.LiveLinq.Utils;
using System.Threading;
using C1.LiveLinq.Utils.DataBinding;
using C1.LiveLinq.Metadata;
using System.Collections.Concurrent;
using System.Windows.Data;

namespace C1.LiveLinq.LiveViews {
	// A non-generic collection of ViewRow objects.
	[DebuggerDisplay("Count = {Count}")]
	[DebuggerTypeProxy(typeof(ViewDebugProxy))]
	public abstract class ViewRowCollection:
		IObservableSource<ViewRow>,
		System.Collections.Generic.IEnumerable<ViewRow>,
		System.Collections.Generic.ICollection<ViewRow>,
		System.Collections.Generic.IList<ViewRow>,
		System.Collections.IList,
		System.Collections.ICollection,
		System.Collections.Specialized.INotifyCollectionChanged,
		System.ComponentModel.IBindingList,
		System.ComponentModel.ITypedList,
		System.ComponentModel.IBindingListView,
		System.ComponentModel.ICancelAddNew,
		System.ComponentModel.IEditableCollectionView,
		System.ComponentModel.ICollectionView,
		System.ComponentModel.IItemProperties,
		System.ComponentModel.INotifyPropertyChanged,
		Indexing.IIndexedSource<ViewRow> {

		/// <summary>
		/// The view operator whose rows are shown; assigned once, in the constructor, through
		/// Implementation.
		/// </summary>
		private ViewImpl view;
		/// <summary>
		/// When true, IsOrdered is false even for an Order operator, so Validate compares rows as a
		/// set rather than as a sequence.
		/// </summary>
		internal bool Unordered = false;
		/// <summary>
		/// Created on first read of BindingListAdapter.
		/// </summary>
		private CollectionViewBindingList bindingList;
		/// <summary>
		/// Created on first read of SyncRoot.
		/// </summary>
		private object syncLock;
		/// <summary>
		/// Set to true by GetItemProperties when no properties were found and the collection is
		/// empty; this class only ever sets it to true.
		/// </summary>
		internal bool NoItemProperties = false;
		/// <summary>
		/// Cache for IItemProperties.ItemProperties; filled on its first read.
		/// </summary>
		private ReadOnlyCollection<ItemPropertyInfo> itemPropertyInfos;
		
		/// <summary>
		/// Called by EnsureRow when the view holds a row that _rows lacks.
		/// </summary>
		internal abstract void Rebuild();
		public abstract Indexing.IndexCollection<ViewRow> Indexes { get; }
		/// <summary>
		/// The collection view holding the visible rows; nearly every member of this class
		/// delegates to it.
		/// </summary>
		internal abstract C1CollectionView<ViewRow> _rows { get; }

		internal ViewImpl Implementation {
			get { return view; }
			private set { view = value; }
		}

		internal View Wrapper { get { return Implementation.Wrapper; } }
		internal ViewRowCollection(ViewImpl sourceAdapter) {
			// Ordinals are enabled on the source only when it supports them, and before it is
			// stored.
			if (sourceAdapter.SupportsItemOrdinals) sourceAdapter.EnableItemOrdinals();
			Implementation = sourceAdapter;
		}

		internal PropertyDescriptorCollection Descriptors {
			get { return Implementation.Properties; }
		}

		/// <summary>
		/// Builds a new array of wrappers on every read.
		/// </summary>
		public ViewRowPropertyInfo[] Properties { get { return Implementation.PublicProperties.Select(p => new ViewRowPropertyInfo(p)).ToArray(); } }

		/// <summary>
		/// Runs the anonymous-type check and the load hook, then maintenance, before enumerating
		/// _rows.
		/// </summary>
		public IEnumerator<ViewRow> GetEnumerator() {
			Implementation.CheckAnonymousTypesUsage();
			Implementation.OnExpectedToBeLoaded();
			EnsureMaintained();
			return _rows.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return ((System.Collections.Generic.IEnumerable<ViewRow>)this).GetEnumerator();
		}

		/// <summary>
		/// Most reading members call this before touching _rows. Refresh, Filter, RemoveAt and
		/// Clear do not.
		/// </summary>
		internal void EnsureMaintained() {
			Implementation.Maintain(false);
		}

		/// <summary>
		/// Called when the row was added through another view of the same data: the view is
		/// brought up to date, and the rows are read again if the view holds the row but they
		/// do not yet.
		/// </summary>
		internal void EnsureRow(ViewRow row) {
			EnsureMaintained();
			if (!_rows.Contains(row) && Implementation.Contains(row))
				Rebuild();
		}

		[Conditional("DEBUG")]
		internal void DebugValidate() { this.Validate(); }

		internal bool IsOrdered {
			get { return Implementation.Type == ViewOperatorType.Order && !Unordered; }
		}

		/// <summary>
		/// Checks that _rows holds no detached row and equals the view's rows that pass the filter.
		/// For example, with view rows A, B, C and a filter rejecting B, _rows must be A, C: in
		/// that order when IsOrdered, and in any order otherwise.
		/// </summary>
		internal void Validate() {
			EnsureMaintained();
			// The indexer of _rows is warmed up before the rows are read and compared.
			ResetRows();
			
			var rows = _rows;
			Ensure.That(rows.All(r => r.State != ViewRowState.Detached));
			
			var shouldBe = from r in Implementation.AsRowSequence()
						   where MatchesFilter(r)
						   select r;

			if (IsOrdered)
				Ensure.That(rows.SequenceEqual(shouldBe));
			else
				Ensure.That(rows.SetEquals(shouldBe));
		}

		private void ResetRows() {
			_rows.WarmUpIndexer();
		}

		/// <summary>
		/// Used by the CollectionChanged add accessor. The handler is counted even when null, but
		/// row ordinals are enabled only for a non-null handler.
		/// </summary>
		private void TrackCollectionChangedListener(Delegate addedHandlerOrNull) {
			AddListener(addedHandlerOrNull);

			if (addedHandlerOrNull != null)
				EnableRowOrdinals();
		}

		internal void AddListener(Delegate listener) {
			Implementation.IncreaseListenerCount(listener);
		}

		internal void RemoveListener(Delegate listener) {
			Implementation.DecreaseListenerCount(listener);
		}

		/// <summary>
		/// A null handler is ignored on add. A non-null handler is counted twice, here and again in
		/// SourceChanged's add; removal likewise calls RemoveListener twice.
		/// </summary>
		public event EventHandler<SourceChangeEventArgs<ViewRow>> Changed {
			// Synchronized locks on this instance, so adding and removing handlers are serialized
			// per collection.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				if (value == null) return;

				AddListener(value);
				SourceChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				SourceChanged -= value;
				RemoveListener(value);
			}
		}

		public event EventHandler<ViewRowAddingEventArgs> ViewRowAdding;

		/// <summary>
		/// Raised by CreateRow after the view operator has created the new row and before that row
		/// is returned.
		/// </summary>
		internal void OnViewRowAdding(ViewRow row) {
			var handler = this.ViewRowAdding;
			if (handler != null)
				handler(this, new ViewRowAddingEventArgs(row));
		}

		void IObservableSource<ViewRow>.EnableItemOrdinals() {
			EnableRowOrdinals();
		}

		/// <summary>
		/// Forwards to _rows, so ordinals are kept on the collection view rather than on the view
		/// operator.
		/// </summary>
		private void EnableRowOrdinals() {
			((IObservableSource<ViewRow>)_rows).EnableItemOrdinals();
		}

		bool IObservableSource<ViewRow>.SupportsItemOrdinals {
			// Always true, because EnableItemOrdinals is handled by _rows.
			get { return true; }
		}

		bool IObservableSource<ViewRow>.IsDeletedStateAvailable {
			get { return Implementation.IsDeletedStateAvailable; }
		}

		System.Func<ViewRow> IObservableSource<ViewRow>.CreateNew {
			// Returns null, so this source offers no factory for new rows.
			get { return null; }
		}

		ScannerCollection<ViewRow> Indexing.IIndexedSource<ViewRow>.Indexes {
			get { return Indexes; }
		}

#region Binding
		/// <summary>
		/// A property name that the row does not have yields null instead of throwing.
		/// </summary>
		private CollectionViewBindingList BindingListAdapter {
			get {
				if (bindingList == null) {
					Func<object, string, object> getPropertyValue = (item, prop) => {
						var row = (ViewRow)item;
						var property = row.Properties[prop];
						if (property == null) 
							return null;
						
						return property.GetValue(row);
					};

					bindingList = new CollectionViewBindingList(this, getPropertyValue, this);
				}
				return bindingList;
			}
		}


		//Impl IBindingList interface

		object System.ComponentModel.IBindingList.AddNew() { return BindingListAdapter.AddNew(); }

		void System.ComponentModel.ICancelAddNew.CancelNew(int itemIndex) { BindingListAdapter.CancelNew(itemIndex); }
		void System.ComponentModel.ICancelAddNew.EndNew(int itemIndex) { BindingListAdapter.EndNew(itemIndex); }

		bool System.ComponentModel.IBindingList.SupportsChangeNotification {
			get { return BindingListAdapter.SupportsChangeNotification; }
		}

		/// <summary>
		/// Handlers go to the adapter, not to _rows, and are not counted as listeners.
		/// </summary>
		event ListChangedEventHandler System.ComponentModel.IBindingList.ListChanged {
			add { BindingListAdapter.ListChanged += value; }
			remove { BindingListAdapter.ListChanged -= value; }
		}


		bool System.ComponentModel.IBindingList.SupportsSearching {
			get { return BindingListAdapter.SupportsSearching; }
		}

		int System.ComponentModel.IBindingList.Find(PropertyDescriptor property, object key) {
			return BindingListAdapter.Find(property, key);
		}

		void System.ComponentModel.IBindingList.AddIndex(PropertyDescriptor property) {
			BindingListAdapter.AddIndex(property);
		}

		void System.ComponentModel.IBindingList.RemoveIndex(PropertyDescriptor property) {
			BindingListAdapter.RemoveIndex(property);
		}

		bool System.ComponentModel.IBindingList.SupportsSorting {
			get { return BindingListAdapter.SupportsSorting; }
		}
		bool System.ComponentModel.IBindingListView.SupportsAdvancedSorting {
			get { return BindingListAdapter.SupportsAdvancedSorting; }
		}
		bool System.ComponentModel.IBindingList.IsSorted {
			get { return BindingListAdapter.IsSorted; }
		}

		PropertyDescriptor System.ComponentModel.IBindingList.SortProperty {
			get { return BindingListAdapter.SortProperty; }
		}

		ListSortDirection System.ComponentModel.IBindingList.SortDirection {
			get { return BindingListAdapter.SortDirection; }
		}

		ListSortDescriptionCollection System.ComponentModel.IBindingListView.SortDescriptions {
			get { return BindingListAdapter.SortDescriptions; }
		}

		void System.ComponentModel.IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction) {
			BindingListAdapter.ApplySort(property, direction);
		}

		void System.ComponentModel.IBindingListView.ApplySort(ListSortDescriptionCollection sorts) {
			BindingListAdapter.ApplySort(sorts);
		}

		void System.ComponentModel.IBindingList.RemoveSort() {
			BindingListAdapter.RemoveSort();
		}

		bool System.ComponentModel.IBindingListView.SupportsFiltering {
			get { return BindingListAdapter.SupportsFiltering; }
		}

		string System.ComponentModel.IBindingListView.Filter {
			get {
				return BindingListAdapter.Filter;
			}
			set {
				BindingListAdapter.Filter = value;
			}
		}

		void System.ComponentModel.IBindingListView.RemoveFilter() {
			BindingListAdapter.RemoveFilter();
		}

		/// <summary>
		/// Counts the handler and subscribes it to _rows.Changed, so the change events come from
		/// the collection view.
		/// </summary>
		internal event EventHandler<SourceChangeEventArgs<ViewRow>> SourceChanged {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				AddListener(value);
				_rows.Changed += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				RemoveListener(value);
				_rows.Changed -= value;
			}
		}

		//Impl ICollectionView

		bool ICollectionView.CanFilter {
			get { return _rows.CanFilter; }
		}

		/// <summary>
		/// The same predicate is applied by MatchesFilter through PassesFilter, so Validate and the
		/// bound UI agree on which rows are visible.
		/// </summary>
		System.Predicate<object> ICollectionView.Filter {
			get {
				return _rows.Filter;
			}
			set {
				_rows.Filter = value;
			}
		}

		internal bool MatchesFilter(ViewRow row) {
			return _rows.PassesFilter(row);
		}

		bool ICollectionView.CanSort {
			get { return _rows.CanSort; }
		}

		public SortDescriptionCollection SortDescriptions {
			get { return _rows.SortDescriptions; }
		}

		bool ICollectionView.CanGroup {
			get { return _rows.CanGroup; }
		}

		public ObservableCollection<GroupDescription> GroupDescriptions {
			get { return _rows.GroupDescriptions; }
		}

		public System.Collections.ObjectModel.ReadOnlyObservableCollection<object> Groups {
			get {
				// Groups are read only after maintenance, so they reflect the current rows.
				EnsureMaintained();
				return _rows.Groups;
			}
		}

		int ICollectionView.CurrentPosition {
			get {
				EnsureMaintained();
				return _rows.CurrentPosition;
			}
		}

		object ICollectionView.CurrentItem {
			get {
				EnsureMaintained();
				return _rows.CurrentItem;
			}
		}

		/// <summary>
		/// Current-item handlers are counted on the view operator directly, not through
		/// AddListener.
		/// </summary>
		event CurrentChangingEventHandler ICollectionView.CurrentChanging {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_rows.CurrentChanging += value;
				Implementation.IncreaseListenerCount(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_rows.CurrentChanging -= value;
				Implementation.DecreaseListenerCount(value);
			}
		}

		event EventHandler ICollectionView.CurrentChanged {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_rows.CurrentChanged += value;
				Implementation.IncreaseListenerCount(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_rows.CurrentChanged -= value;
				Implementation.DecreaseListenerCount(value);
			}
		}

		bool ICollectionView.IsCurrentAfterLast {
			get {
				EnsureMaintained();
				return _rows.IsCurrentAfterLast;
			}
		}

		bool ICollectionView.IsCurrentBeforeFirst {
			get {
				EnsureMaintained();
				return _rows.IsCurrentBeforeFirst;
			}
		}

		bool ICollectionView.MoveCurrentToPosition(int position) {
			EnsureMaintained();
			return _rows.MoveCurrentToPosition(position);
		}

		bool ICollectionView.MoveCurrentTo(object item) {
			EnsureMaintained();
			return _rows.MoveCurrentTo(item);
		}

		bool ICollectionView.MoveCurrentToFirst() {
			EnsureMaintained();
			return _rows.MoveCurrentToFirst();
		}

		bool ICollectionView.MoveCurrentToLast() {
			EnsureMaintained();
			return _rows.MoveCurrentToLast();
		}

		bool ICollectionView.MoveCurrentToNext() {
			EnsureMaintained();
			return _rows.MoveCurrentToNext();
		}

		bool ICollectionView.MoveCurrentToPrevious() {
			EnsureMaintained();
			return _rows.MoveCurrentToPrevious();
		}

		bool ICollectionView.Contains(object item) {
			EnsureMaintained();
			return _rows.Contains(item as ViewRow);
		}

		void ICollectionView.Refresh() {
			// Refresh and DeferRefresh forward without calling EnsureMaintained first.
			_rows.Refresh();
		}

		public IDisposable DeferRefresh() {
			return _rows.DeferRefresh();
		}

		System.Globalization.CultureInfo ICollectionView.Culture {
			get {
				return _rows.Culture;
			}
			set {
				_rows.Culture = value;
			}
		}
		 
		System.Collections.IEnumerable ICollectionView.SourceCollection {
			get { return _rows.SourceCollection; }
		}

		bool ICollectionView.IsEmpty {
			get {
				EnsureMaintained();
				return _rows.IsEmpty;
			}
		}

		//Impl IEditableCollectionView

		bool IEditableCollectionView.CanAddNew {
			get { return _rows.CanAddNew; }
		}

		bool IEditableCollectionView.IsAddingNew {
			get { return _rows.IsAddingNew; }
		}

		NewItemPlaceholderPosition IEditableCollectionView.NewItemPlaceholderPosition {
			get {
				return _rows.NewItemPlaceholderPosition;
			}
			set {
				_rows.NewItemPlaceholderPosition = value;
			}
		}

		object IEditableCollectionView.CurrentAddItem {
			get { return _rows.CurrentAddItem; }
		}

		/// <summary>
		/// Goes to the collection view's AddNew, unlike CreateRow, which asks the view operator and
		/// raises ViewRowAdding.
		/// </summary>
		object IEditableCollectionView.AddNew() {
			return _rows.AddNew();
		}

		void IEditableCollectionView.CommitNew() {
			_rows.CommitNew();
		}

		void IEditableCollectionView.CancelNew() {
			_rows.CancelNew();
		}

		bool IEditableCollectionView.CanCancelEdit {
			get { return _rows.CanCancelEdit; }
		}

		bool IEditableCollectionView.IsEditingItem {
			get { return _rows.IsEditingItem; }
		}

		object IEditableCollectionView.CurrentEditItem {
			get { return _rows.CurrentEditItem; }
		}

		void IEditableCollectionView.EditItem(object item) {
			_rows.EditItem(item);
		}

		void IEditableCollectionView.CommitEdit() {
			_rows.CommitEdit();
		}

		void IEditableCollectionView.CancelEdit() {
			_rows.CancelEdit();
		}

		bool IEditableCollectionView.CanRemove {
			get { return _rows.CanRemove; }
		}

		void IEditableCollectionView.Remove(object item) {
			// An item that is not a ViewRow makes the cast throw InvalidCastException.
			_rows.Remove((ViewRow)item);
		}
#endregion

#region Not-supported ICollection<ViewRow>
		/// <summary>
		/// Returns int only so that IList.Add can return its result; it always throws.
		/// </summary>
		private static int ThrowAddNotSupported() {
			throw new NotSupportedException();
		}
		private static void ThrowInsertNotSupported() {
			throw new NotSupportedException();
		}
		private static void ThrowSetNotSupported() {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Collections report themselves as writable because Remove, RemoveAt and Clear work, even
		/// though Add, Insert and setting by index throw.
		/// </summary>
		private static bool IsNeverReadOnly {
			get { return false; }
		}

		void ICollection<ViewRow>.Add(ViewRow item) { ThrowAddNotSupported(); }
#endregion

#region ICollection<ViewRow>
		public bool Contains(ViewRow row) {
			// A null row returns false without maintaining the view.
			if (row == null) return false;

			EnsureMaintained();
			return _rows.Contains(row);
		}

		void ICollection<ViewRow>.CopyTo(ViewRow[] array, int arrayIndex) {
			EnsureMaintained();
			_rows.CopyTo(array, arrayIndex);
		}

		public int Count { 
			get {
				Implementation.CheckAnonymousTypesUsage();
				Implementation.OnExpectedToBeLoaded();

				EnsureMaintained();
				return _rows.Count;
			}
		}

		bool ICollection<ViewRow>.IsReadOnly {
			get { return IsNeverReadOnly; }
		}

		bool ICollection<ViewRow>.Remove(ViewRow item) { return this.Remove(item); }

		void ICollection<ViewRow>.Clear() { this.Clear(); }
		#endregion

#region ICollection
		void System.Collections.ICollection.CopyTo(Array array, int index) {
			EnsureMaintained();
			((ICollection)_rows).CopyTo(array, index);
		}

		bool System.Collections.ICollection.IsSynchronized {
			get { return false; }
		}

		object System.Collections.ICollection.SyncRoot {
			get {
				if (syncLock == null) {
					// CompareExchange keeps the first object stored, so concurrent first reads all
					// get the same lock object.
					Interlocked.CompareExchange(ref syncLock, new object(), null);
				}
				return syncLock;
			}
		}
#endregion

#region IList<ViewRow>
		public int IndexOf(ViewRow row) {
			// A null row returns -1 without maintaining the view.
			if (row == null) return -1;

			EnsureMaintained();
			return _rows.IndexOf(row);
		}

		/// <summary>
		/// Finds the first row whose ValueInternal equals value by object.Equals; a null value
		/// returns -1 without maintaining the view.
		/// </summary>
		internal int IndexOfValue(object value) {
			var item = value;
			if (item == null) return -1;

			EnsureMaintained();
			return _rows.IndexOf(r => object.Equals(r.ValueInternal, item));
		}

		void System.Collections.Generic.IList<ViewRow>.Insert(int index, ViewRow item) { ThrowInsertNotSupported(); }

		/// <summary>
		/// Range checking is left to _rows.
		/// </summary>
		public ViewRow this[int ordinal] { 
			get {
				Implementation.CheckAnonymousTypesUsage();

				EnsureMaintained();
				return _rows[ordinal];
			}
		}

		ViewRow System.Collections.Generic.IList<ViewRow>.this[int ordinal] {
			get { return this[ordinal]; }
			set { ThrowSetNotSupported(); }
		}
#endregion

#region IList
		int System.Collections.IList.Add(object value) { return ThrowAddNotSupported(); }

		/// <summary>
		/// A value that is not a ViewRow becomes null and so yields false.
		/// </summary>
		bool System.Collections.IList.Contains(object value) { return Contains(value as ViewRow); }

		/// <summary>
		/// A value that is not a ViewRow becomes null and so yields -1.
		/// </summary>
		int System.Collections.IList.IndexOf(object value) { return IndexOf(value as ViewRow); }

		void System.Collections.IList.Insert(int index, object item) { ThrowInsertNotSupported(); }

		bool System.Collections.IList.IsFixedSize {
			get { return false; }
		}

		bool System.Collections.IList.IsReadOnly {
			get { return IsNeverReadOnly; }
		}

		object System.Collections.IList.this[int ordinal] {
			get { return this[ordinal]; }
			set { ThrowSetNotSupported(); }
		}

		void System.Collections.IList.RemoveAt(int index) { this.RemoveAt(index); }

		void System.Collections.Generic.IList<ViewRow>.RemoveAt(int index) { this.RemoveAt(index); }

		/// <summary>
		/// A value that is not a ViewRow is passed on as null.
		/// </summary>
		void System.Collections.IList.Remove(object value) { this.Remove(value as ViewRow); }

		void System.Collections.IList.Clear() { this.Clear(); }
#endregion

#region ITypedList
		string System.ComponentModel.ITypedList.GetListName(PropertyDescriptor[] listAccessors) {
			// For an item type named Customer, the list name is "CustomerView".
			return Implementation.ItemType.Name + "View";
		}

		/// <summary>
		/// Tries sources in order: the public properties when there are no accessors; the view
		/// operator's nested-collection properties for a single accessor; then, if rows exist, the
		/// ITypedList found on the first row; and finally reflection over the item type.
		/// </summary>
		public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors) {
			if (listAccessors == null || listAccessors.Length == 0) {
				return Implementation.PublicProperties.GetExposedProperties();
			}
			else if (listAccessors.Length == 1 && listAccessors[0] != null) {
				var optimization = Implementation.GetPropertiesOfNestedCollections(PropertyPath.From(listAccessors[0]));
				if (optimization != null) {
					return new PropertyDescriptorCollection(optimization.ToArray())
						.GetExposedProperties();
				}
			}

			// Special case: get the properties from an item instance when the accessed value is itself a typed list.
			if (Count > 0) {
				// The first accessor's component type decides whether it is read from the ViewRow
				// itself or from the row's underlying value.
				var first_prop = listAccessors[0];
				var item = typeof(ViewRow).IsAssignableFrom(first_prop.ComponentType) 
					? this[0]
					: (object)this[0].ValueInternal;
				if (first_prop.GetValue(item) is ITypedList itemReference)
				{
					// The remaining accessors are passed on, or null when there was only one.
					var props = listAccessors.Length == 1 ? null : listAccessors.Skip(1).ToArray();
					return itemReference.GetItemProperties(props)
						.GetExposedProperties();
				}
			}

			var result = GetItemPropertiesFor(Implementation.ItemType, listAccessors);
			// Flags the case where neither reflection nor any row could supply properties.
			if (result.Count == 0 && Count == 0) {
				NoItemProperties = true;
			}
			return result
				.GetExposedProperties();
		}

		/// <summary>
		/// Walks the accessors recursively. For accessors Orders, Lines on a Customer type, Orders
		/// is found, its element type is taken, and the search repeats on that type with Lines. An
		/// unknown name or a non-sequence property gives an empty collection.
		/// </summary>
		private PropertyDescriptorCollection GetItemPropertiesFor(Type itemType, PropertyDescriptor[] listAccessors) {
			var itemProps = TypeDescriptor.GetProperties(itemType);
			if (listAccessors == null || listAccessors.Length == 0)
				return itemProps;

			var firstAccessor = itemProps.Find(listAccessors[0].Name, ignoreCase: false);
			if (firstAccessor != null) {
				var itemType2 = firstAccessor.PropertyType.GetSequenceElementType();
				if (itemType2 != null) {
					return GetItemPropertiesFor(itemType2, listAccessors.Skip(1).ToArray());
				}
			}

			return PropertyDescriptorCollection.Empty;
		}
#endregion

#region IItemProperties
		ReadOnlyCollection<ItemPropertyInfo> IItemProperties.ItemProperties {
			get {
				// Computed once from GetItemProperties(null) and kept; later changes to the
				// properties are not reflected.
				return itemPropertyInfos ?? 
					(itemPropertyInfos = 
						BindingHelper.ToItemPropertyInfos(GetItemProperties(null)));
			}
		}
#endregion


#region INotifyPropertyChanged
		event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_rows.PropertyChanged += value;
				AddListener(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_rows.PropertyChanged -= value;
				RemoveListener(value);
			}
		}
#endregion

#region INotifyCollectionChanged
		event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_rows.CollectionChanged += value;
				// Subscribing also enables row ordinals; unsubscribing only lowers the listener
				// count.
				TrackCollectionChangedListener(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_rows.CollectionChanged -= value;
				RemoveListener(value);
			}
		}
#endregion


		public bool AllowNew {
			get { return Implementation.CanAddNew; }
		}

		/// <summary>
		/// Throws NotSupportedException when the view operator cannot add. Otherwise the operator
		/// creates the row, ViewRowAdding is raised, and the row is returned.
		/// </summary>
		public ViewRow CreateRow() {
			if (!AllowNew) throw new NotSupportedException();

			var new_row = Implementation.AddNew();
			OnViewRowAdding(new_row);
			return new_row;
		}

		public bool AllowEdit {
			get { 
				return Implementation.CanEdit;
			}
		}

		public bool AllowRemove {
			get {
				return Implementation.CanDelete;
			}
		}

		public bool Remove(ViewRow row) {
			// Maintains the view before removing; RemoveAt and Clear forward to _rows directly.
			EnsureMaintained();
			return _rows.Remove(row);
		}

		public void RemoveAt(int ordinal) {
			_rows.RemoveAt(ordinal);
		}


		public bool AllowClear {
			get { return Implementation.CanClear; }
		}

		public void Clear() {
			_rows.Clear();
		}

		
	}
}
