/*
 * Wraps a DataView so LINQ to Live Datasets queries can index and observe a data table. The
 * constructor weakly subscribes to the view's ListChanged and to the table's RowDeleting and
 * RowChanging events. OnTableChanged turns each view change into a SourceChangeEventArgs, taking
 * the row for deletes from what the table handlers captured. OnChanged then either hands the
 * change to the ChangeBuffer while a batch is deferred, or raises PropertyChanged, Changed and
 * ListChanged. A per-row listener reports edits to a pending AddNew row, and the list, binding and
 * typed-list members mostly delegate to the view or its table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Listeners.Weak;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Metadata;
using System.Diagnostics;
using C1.LiveLinq.LiveViews;
using System.Runtime.CompilerServices;

namespace C1.LiveLinq.AdoNet
{
	/// <summary>
	/// Defines an indexed data table, which can be used instead of a <see cref="DataTable"/> in all the LINQ to the Live Datasets
	/// queries.
	/// </summary>
	[DebuggerDisplay(@"\{Count = {Count} \}")]
	public class IndexedDataTable<TRow> : 
			IObservableSource<TRow>,
			IIndexedSource<TRow>,
			IList<TRow>, IList,
			IUpdateScope,
			ITypedList,
			INotifyPropertyChanged,
			IBindingList,
			ICancelAddNew
		where TRow : DataRow
	{
		/// <summary>
		/// Every enumeration, count, position lookup and binding call reads through this view, so
		/// its order defines the ordinals reported in change events.
		/// </summary>
		private DataView _underlyingView;
		/// <summary>
		/// Ordinal of the last reported change, cached by OnChangedCore so FastIndexOf can skip a
		/// linear scan when the same position is asked for again.
		/// </summary>
		private int _ordinal;
		private readonly EventWeakListenerManager _listenerManager = new EventWeakListenerManager();
		/// <summary>
		/// Weak listeners let the table hold these handlers without keeping this wrapper alive.
		/// RowDeleting is captured so the following ItemDeleted can name the removed row, which the
		/// view no longer holds.
		/// </summary>
		private static readonly EventWeakListener.Factory<DataTable, DataRowChangeEventArgs> _deletedRowFactory = Prepare<DataRowChangeEventArgs>("RowDeleting");
		/// <summary>
		/// RowChanging is watched only to catch the rollback of added rows; see OnRowChanging.
		/// </summary>
		private static readonly EventWeakListener.Factory<DataTable, DataRowChangeEventArgs> _rollbackRowFactory = Prepare<DataRowChangeEventArgs>("RowChanging");
		/// <summary>
		/// Raises PropertyChanged for each watched row; kept in step with the view by
		/// CatchupWithTable and by the add and delete branches of OnTableChanged.
		/// </summary>
		private readonly DataRowPropertyChangeListener<TRow> _rowStateNotifier = new DataRowPropertyChangeListener<TRow>();
		private EventHandler<SourceChangeEventArgs<TRow>> _changed;
		/// <summary>
		/// Row captured by OnDeletedRow or OnRowChanging, used and cleared by the next ItemDeleted.
		/// </summary>
		private TRow _deletedRow;
		/// <summary>
		/// A still-detached row added through AddNew: its first ItemAdded is reported, a repeat
		/// ItemAdded for it is not, and an ItemDeleted past the end reports it as removed.
		/// </summary>
		private TRow _lastPhantomDataRow;
		/// <summary>
		/// View item properties, cached on first use and used only to map row descriptors onto the
		/// view's own for sorting and searching.
		/// </summary>
		private PropertyDescriptorCollection _clrProperties;
		/// <summary>
		/// Row properties, built on first use and then reused as they are.
		/// </summary>
		private PropertyDescriptorCollection _columnProperties;
		private PropertyChangedEventHandler _propertyChanged;
		private ListChangedEventHandler _listChanged;
		/// <summary>
		/// Constructed with OnChanged as its callback; BeginUpdate and EndUpdate step it with ++
		/// and --, and OnChanged defers to it while it reports IsDeferred.
		/// </summary>
		private ChangeBuffer<TRow> _updateCount;

		private DataView AssociatedView
		{
			get { return _underlyingView; }
			set { _underlyingView = value; }
		}

		/// <summary>
		/// Gets the underlying <see cref="DataTable"/>.
		/// </summary>
		public DataTable Table
		{
			get { return AssociatedView.Table; }
		}

		/// <summary>
		/// Gets the <see cref="IndexCollection{TRow}"/>, representing all the indexes currently built over this instance. Indexes are built automatically
		/// as needed.
		/// </summary>
		/// <value>The indexes.</value>
		public IndexCollection<TRow> Indexes { get; private set; }

		ScannerCollection<TRow> IIndexedSource<TRow>.Indexes
		{
			get { return Indexes; }
		}

		/// <summary>
		/// Constructs a new instance of <see cref="IndexedDataTable{TRow}"/> over specified <see cref="DataTable"/>. No indexes are built
		/// until they are requested by LINQ to Live Datasets queries.
		/// </summary>
		/// <param name="table">The underlying data table.</param>
		internal IndexedDataTable(DataView table)
		{
			Argument.NotNull(table, "table");

			AssociatedView = table;

			Indexes = new IndexCollection<TRow>(this);
			_updateCount = new ChangeBuffer<TRow>(OnChanged);

			// The view's ListChanged drives all change reporting; the two table events only supply
			// the row for deletes.
			_listenerManager.StartListening(table, EventWeakListener.BindingListChanged, OnTableChanged);
			_listenerManager.StartListening(Table, _deletedRowFactory, OnDeletedRow);
			_listenerManager.StartListening(Table, _rollbackRowFactory, OnRowChanging);

			// Rows already in the view are watched before any change arrives.
			CatchupWithTable();

			_rowStateNotifier.PropertyChanged += (s, e) =>
			{
				// Only a pending AddNew row is reported at once; a table row is reported by the
				// view's ItemChanged when its edit ends, so a cancelled edit is never reported.
				var row = (TRow)s;
				if (row.RowState == DataRowState.Detached)
					OnChanged(row, SourceChangeType.Modify, IndexOf(row));
			};

			// A detached last row is a pending AddNew row created before this wrapper existed;
			// recording it means the ItemAdded for that row is not reported.
			if (table.Count > 0 && table[table.Count - 1].Row.RowState == DataRowState.Detached)
				_lastPhantomDataRow = (TRow)table[table.Count - 1].Row;
		}

		/// <summary>
		/// Retrieves an enumerator for this indexed collection.
		/// </summary>
		public IEnumerator<TRow> GetEnumerator()
		{
			// Yields rows in view order, so a sorted view changes the order seen here.
			foreach (DataRowView rowView in AssociatedView)
			{
				yield return (TRow)rowView.Row;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		int IndexOf(TRow row)
		{
			// Linear scan over the view, returning -1 when the row is absent; with 10,000 rows a
			// lookup may compare up to 10,000 entries.
			for (int i = 0; i < AssociatedView.Count; i++)
			{
				if (AssociatedView[i].Row == row)
					return i;
			}
			return -1;
		}

		int FastIndexOf(TRow row)
		{
			// Reuses the cached ordinal when the table row at that position is the same row;
			// otherwise it falls back to IndexOf and caches that result, including -1.
			if (_ordinal >= 0 && _ordinal < Count && row == Table.Rows[_ordinal])
				return _ordinal;

			_ordinal = IndexOf(row);
			return _ordinal;
		}

		private static EventWeakListener.Factory<DataTable, TArgs> Prepare<TArgs>(string eventName)
			where TArgs : EventArgs
		{
			return EventWeakListener.Prepare<DataTable, TArgs>(eventName);
		}

		void CatchupWithTable()
		{
			// Clears first so rows that left during a Reset stop being watched.
			_rowStateNotifier.Clear();
			foreach (DataRowView rowView in AssociatedView)
			{
				_rowStateNotifier.StartListening((TRow)rowView.Row);
			}
		}

		/// <summary>
		/// Ordinals always come from the view, so there is nothing to enable.
		/// </summary>
		void IObservableSource<TRow>.EnableItemOrdinals() { }

		bool IObservableSource<TRow>.SupportsItemOrdinals
		{
			get { return true; }
		}

		/// <summary>
		/// Occurs when the list of indexable items is changed.
		/// </summary>
		event EventHandler<SourceChangeEventArgs<TRow>> IObservableSource<TRow>.Changed
		{
			// The synchronized accessors lock on this instance while the handler chain is
			// replaced.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_changed += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_changed -= value;
			}
		}

		bool HasListeners
		{
			// ListChanged subscribers count too, so binding clients get events even when no
			// LiveLinq subscriber exists.
			get { return _changed != null || _listChanged != null; }
		}

		private void OnChanged(TRow row, SourceChangeType changeType, int position)
		{
			OnChanged(new SourceChangeEventArgs<TRow>(row, changeType, position));
		}

		private void OnChanged(SourceChangeEventArgs<TRow> e)
		{
			// While a batch is open the buffer receives the change instead of the subscribers.
			if (_updateCount.IsDeferred)
			{
				_updateCount.Apply(e);
			}
			else
			{
				OnChangedCore(e);
			}
		}

		private void OnChangedCore(SourceChangeEventArgs<TRow> e)
		{
			// PropertyChanged is raised first, then Changed, then ListChanged; an ordinal of -1
			// leaves the cached position unchanged.
			BindingHelper.RaiseNotifyPropertyChanged(_propertyChanged, this, e);
			if (e.Ordinal != -1)
				_ordinal = e.Ordinal;

			// Copied to a local so an unsubscribe on another thread cannot null it between the
			// check and the call.
			var evt = _changed;
			if (evt != null)
				evt(this, e);

			if (_listChanged != null)
				_listChanged(this, ListChangedAdapter.ToListChangedEventArgs(e));
		}

		private void OnDeletedRow(object sender, DataRowChangeEventArgs e)
		{
			_deletedRow = (TRow)e.Row;
		}

		private void OnRowChanging(object sender, DataRowChangeEventArgs e)
		{
			// RejectChanges removes an added row without RowDeleting. The row is kept for the
			// view's event that follows.
			if (e.Action == DataRowAction.Rollback && e.Row.RowState == DataRowState.Added)
				_deletedRow = (TRow)e.Row;
		}

		private void OnTableChanged(object sender, ListChangedEventArgs e)
		{
			TRow row = default(TRow);

			SourceChangeType changeType;
			// Only add, change, move, delete and reset are reported; every other kind, such as
			// property descriptor changes, returns early.
			switch (e.ListChangedType)
			{
				default:
					return;
				case ListChangedType.ItemAdded:
					changeType = SourceChangeType.Add;

					// A repeat ItemAdded for the recorded phantom row clears the record and is not
					// reported.
					row = (TRow)AssociatedView[e.NewIndex].Row;
					if (row == _lastPhantomDataRow)
					{
						_lastPhantomDataRow = null;
						return;
					}
					else
					{
						// A newly added row is watched from now on; if it is still detached, it
						// becomes the phantom row.
						_rowStateNotifier.StartListening(row);
						if (row.RowState == DataRowState.Detached)
							_lastPhantomDataRow = row;
					}

					break;
				case ListChangedType.ItemChanged:
				case ListChangedType.ItemMoved:
					// An ended edit or a rolled-back row.
					row = (TRow)AssociatedView[e.NewIndex].Row;
					changeType = SourceChangeType.Modify;
					break;
				case ListChangedType.ItemDeleted:
					changeType = SourceChangeType.Remove;

					// The captured row is used first. Otherwise an index past the end means the
					// phantom AddNew row went away: with 5 committed rows, a cancelled AddNew
					// gives ItemDeleted with NewIndex 5, which is not below Count 5.
					if (_deletedRow != null)
					{
						row = _deletedRow;
						_deletedRow = null;
					}
					else if (e.NewIndex >= Count)
					{
						row = _lastPhantomDataRow;
						_lastPhantomDataRow = null;
					}
					// The row stays null when neither source applies, and the Remove is then
					// reported with no row.
					if (row != null)
						_rowStateNotifier.StopListening(row);
					break;
				case ListChangedType.Reset:
					changeType = SourceChangeType.Reset;
						
					// Resynchronizes the row listeners with the whole view.
					CatchupWithTable();
					break;
			}

			// With no subscribers only the row listener is kept up to date. For Reset, row stays null.
			if (HasListeners)
				OnChanged(row, changeType, e.NewIndex);
		}

		void ICollection<TRow>.Add(TRow item)
		{
			// Goes to the table, so the view reports it through ListChanged like any other add.
			Table.Rows.Add(item);
		}

		void ICollection<TRow>.Clear()
		{
			Table.Rows.Clear();
		}

		bool ICollection<TRow>.Contains(TRow item)
		{
			return IndexOf(item) >= 0;
		}

		void ICollection<TRow>.CopyTo(TRow[] array, int arrayIndex)
		{
			this.CopyToArray(array, arrayIndex);
		}

		bool ICollection<TRow>.Remove(TRow item)
		{
			int index = IndexOf(item);
			if (index < 0)
				return false;

			// Deletes at a view position, the same position IndexOf returned.
			AssociatedView.Delete(index);
			return true;
		}

		/// <summary>
		/// Gets the number of rows in this collection.
		/// </summary>
		public int Count
		{
			get
			{
				return AssociatedView.Count;
			}
		}

		bool ICollection<TRow>.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		int IList<TRow>.IndexOf(TRow item)
		{
			return IndexOf(item);
		}

		void IList<TRow>.Insert(int index, TRow item)
		{
			// The index is a position in the table's Rows, not in the view, so under a sort the
			// row may show up elsewhere.
			Table.Rows.InsertAt(item, index);
		}

		void IList<TRow>.RemoveAt(int index)
		{
			// The index is a view position, so a sorted view decides which row is deleted.
			AssociatedView.Delete(index);
		}

		/// <summary>
		/// Gets the row at the specified position.
		/// </summary>
		public TRow this[int ordinal]
		{
			get
			{
				return (TRow)AssociatedView[ordinal].Row;
			}
		}

		TRow IList<TRow>.this[int ordinal]
		{
			get
			{
				return (TRow)AssociatedView[ordinal].Row;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		void ICollection.CopyTo(Array array, int index)
		{
			this.CopyToArray(array, index);
		}

		object ICollection.SyncRoot
		{
			get { return ((ICollection)AssociatedView).SyncRoot; }
		}

		bool ICollection.IsSynchronized
		{
			get { return false; }
		}

		int IList.Add(object value)
		{
			((IList<TRow>)this).Add((TRow)value);
			// Reports Count - 1, the last view slot, as the new position.
			return Count - 1;
		}

		bool IList.Contains(object value)
		{
			return value is TRow && ((ICollection<TRow>)this).Contains((TRow)value);
		}

		void IList.Clear()
		{
			((ICollection<TRow>)this).Clear();
		}

		int IList.IndexOf(object value)
		{
			if (!(value is TRow))
				return -1;

			return IndexOf((TRow)value);
		}

		void IList.Insert(int index, object value)
		{
			((IList<TRow>)this).Insert(index, (TRow)value);
		}

		void IList.Remove(object value)
		{
			((IList<TRow>)this).Remove((TRow)value);
		}

		void IList.RemoveAt(int index)
		{
			((IList<TRow>)this).RemoveAt(index);
		}

		object IList.this[int index]
		{
			get { return this[index]; }
			// Routes to the IList<TRow> setter, which always throws NotSupportedException.
			set { ((IList<TRow>)this)[index] = (TRow)value; }
		}

		bool IList.IsReadOnly
		{
			get { return false; }
		}

		bool IList.IsFixedSize
		{
			get { return false; }
		}

		string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
		{
			return ((ITypedList)AssociatedView).GetListName(listAccessors);
		}

		private PropertyDescriptorCollection ViewProperties
		{
			get { return _clrProperties ?? (_clrProperties = ((ITypedList)AssociatedView).GetItemProperties(null)); }
		}

		private PropertyDescriptorCollection RowProperties
		{
			get
			{
				if (_columnProperties == null)
				{
					// Table columns come first; CLR members of TRow and its base types down to
					// DataRow are added only under unused names. For example, a typed row with a
					// column Name and a property Name keeps only the column descriptor.
					var properties = new List<PropertyDescriptor>(Table.Columns.Count);
					var names = new HashSet<string>();

					foreach (DataColumn c in Table.Columns)
					{
						properties.Add(new DataColumnDescriptor(c));
						names.Add(c.ColumnName);
					}

					for (var t = typeof(TRow); t != typeof(DataRow); t = t.BaseType)
					{
						foreach (var p in PropertyDescriptorExtensions.GetClrPropertiesAndFields(t, true))
						{
							if (names.Add(p.Name))
								properties.Add(p);
						}
					}

					_columnProperties = new PropertyDescriptorCollection(properties.ToArray());
				}
				return _columnProperties;
			}
		}

		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
		{
			// Nested list accessors get no child properties.
			if (listAccessors != null && listAccessors.Length > 0)
				return PropertyDescriptorCollection.Empty;

			return RowProperties;
		}

		event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_propertyChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_propertyChanged -= value;
			}
		}

		object IBindingList.AddNew()
		{
			// Returns the DataRow rather than its DataRowView, matching the TRow items this list
			// exposes.
			return AssociatedView.AddNew().Row;
		}

		/// <summary>
		/// Binding clients pass descriptors from RowProperties; the view needs its own, so they are
		/// matched by name, and null passes through.
		/// </summary>
		private PropertyDescriptor FindViewProperty(PropertyDescriptor propertyDescriptor)
		{
			if (propertyDescriptor == null)
				return null;

			return ViewProperties[propertyDescriptor.Name];
		}

		void IBindingList.AddIndex(PropertyDescriptor property)
		{
			((IBindingList)AssociatedView).AddIndex(FindViewProperty(property));
		}

		void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
		{
			((IBindingList)AssociatedView).ApplySort(FindViewProperty(property), direction);
		}

		int IBindingList.Find(PropertyDescriptor property, object key)
		{
			return ((IBindingList)AssociatedView).Find(FindViewProperty(property), key);
		}

		void IBindingList.RemoveIndex(PropertyDescriptor property)
		{
			((IBindingList)AssociatedView).RemoveIndex(FindViewProperty(property));
		}

		void IBindingList.RemoveSort()
		{
			((IBindingList)AssociatedView).RemoveSort();
		}

		bool IBindingList.AllowNew
		{
			get { return AssociatedView.AllowNew; }
		}

		bool IBindingList.AllowEdit
		{
			get { return AssociatedView.AllowEdit; }
		}

		bool IBindingList.AllowRemove
		{
			get { return AssociatedView.AllowDelete; }
		}

		bool IBindingList.SupportsChangeNotification
		{
			get { return true; }
		}

		bool IBindingList.SupportsSearching
		{
			get { return true; }
		}

		bool IBindingList.SupportsSorting
		{
			get { return true; }
		}

		bool IBindingList.IsSorted
		{
			get { return ((IBindingList)AssociatedView).IsSorted; }
		}

		PropertyDescriptor IBindingList.SortProperty
		{
			get
			{
				var viewDescriptor = ((IBindingList)AssociatedView).SortProperty;
				if (viewDescriptor == null)
					return null;

				// Maps the view's sort descriptor back to the row descriptor of the same name.
				return RowProperties[viewDescriptor.Name];
			}
		}

		ListSortDirection IBindingList.SortDirection
		{
			get { return ((IBindingList)AssociatedView).SortDirection; }
		}

		event ListChangedEventHandler IBindingList.ListChanged
		{
			add
			{
				_listChanged += value;
			}
			remove
			{
				_listChanged -= value;
			}
		}

		void ICancelAddNew.CancelNew(int itemIndex)
		{
			// CancelEdit and EndEdit act on the view item, which raises the ListChanged events
			// handled by OnTableChanged.
			AssociatedView[itemIndex].CancelEdit();
		}

		void ICancelAddNew.EndNew(int itemIndex)
		{
			AssociatedView[itemIndex].EndEdit();
		}

		bool IObservableSource<TRow>.IsDeletedStateAvailable
		{
			get { return false; }
		}

		Func<TRow> IObservableSource<TRow>.CreateNew
		{
			get { return CreateRow; }
		}

		private void CopyToArray(Array array, int index)
		{
			foreach (DataRowView rowView in AssociatedView)
			{
				array.SetValue(rowView.Row, index++);
			}
		}

		private TRow CreateRow()
		{
			// NewRow creates a detached row; it is not added to the table.
			return (TRow)Table.NewRow();
		}

		/// <summary>
		/// Starts batch edit operation on this indexed data table.
		/// </summary>
		public void BeginUpdate()
		{
			// Steps the buffer through its ++ operator; OnChanged reads back from IsDeferred
			// whether events are held.
			_updateCount++;
		}

		/// <summary>
		/// Ends a batch edit operation on this indexed data table.
		/// </summary>
		public void EndUpdate()
		{
			_updateCount--;
		}
	}
}
