using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using C1.LiveLinq.Metadata;

namespace C1.LiveLinq.LiveViews
{
	/// <summary><strong>WINFORMS &amp; WPF</strong> Live view on a set of data, backed by a query or a source collection.</summary>
	/// <remarks>
	/// 	<para>The view is a collection of rows. This enables you to treat a view like an <c>IList</c> or an actual collection. You cannot, however, directly alter the contents of the view.</para>
	/// 	<para>A view is to be consumed as either a bindable data source or as an <c>IList</c>. However, it can also be used as a regular .NET sequence.</para>
	/// </remarks>
	public abstract class View : IList, IDisposable, INotifyCollectionChanged, INotifyPropertyChanged, IBatchUpdate, IValidatable, IListSource, ITypedList, IItemProperties, ICollectionView, IEditableCollectionView
	{
		/// <summary>
		/// Raw CollectionChanged subscribers; the add accessor enables row handlers and item
		/// ordinals before anything is appended here.
		/// </summary>
		internal NotifyCollectionChangedEventHandler collectionChangedHandler;
		private ReadOnlyCollection<ItemPropertyInfo> itemPropertyInfos;
		internal static int creationCount;
		internal int suspendCount;
		/// <summary>
		/// filterPredicate is the caller's item-level predicate; wrappedFilter is the row-level
		/// predicate actually installed on Rows, kept so the getter can detect that Rows' filter
		/// was replaced elsewhere.
		/// </summary>
		private Predicate<object> filterPredicate, wrappedFilter;
		private ObservableCollection<GroupDescription> groupDescriptions;

		internal abstract ViewRowCollection GetRowCollection();

		internal abstract void AttachRowHandlers(bool value = true);

		internal abstract IList GetList();

		internal abstract View<object> CreateDynamicView();

		internal abstract void AddHandler(Delegate handler);

		internal abstract void RemoveHandler(Delegate handler);

		/// <summary>Returns an <see cref='System.IDisposable'/> that may be used to detach a data binding handler from the view.</summary>
		/// <param name="handler">Handler to call for each change to the view.</param>
		/// <returns>An IDisposable that may be used to cancel the subscription.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public abstract IDisposable Bind(Action<SourceChangeEventArgs<object>> handler);

		internal abstract void EnableItemOrdinals();

		/// <summary>Returns a non-generic collection view for the view.</summary>
		/// <returns>The collection view.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public abstract ICollectionView CreateCollectionView();

		internal abstract ReadOnlyObservableCollection<object> GetGroupDescriptions();

		/// <summary>Gets the underlying <see cref="ViewImpl"/> of this view.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ViewImpl RootOp { get; private set; }

		/// <summary>
		/// Gets the collection of rows comprising the contents of the view.
		/// </summary>
		public ViewRowCollection Rows
		{
			get { return GetRowCollection(); }
		}

		/// <summary>
		/// Gets the type of object that is wrapped by the rows of the view.
		/// </summary>
		/// <returns>The type of object that is wrapped by the rows of the view.</returns>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public Type ItemType
		{
			get { return RootOp.ItemType; }
		}

		internal bool IsUpdateTarget
		{
			get { return RootOp.IsUpdateTarget; }
		}

		internal string GetImplTypeName()
		{
			return RootOp.GetType().Name;
		}

		internal void ExpectLoaded()
		{
			RootOp.OnExpectedToBeLoaded();
		}

		/// <summary>Gets ordering properties of the view.</summary>
		public ViewOrder Order
		{
			// The view's order is the weakest of its own operation and its argument views; the
			// enum values are ordered so that a smaller value means less order is kept.
			get
			{
				switch (RootOp.Order)
				{
					case ViewOrder.NotPreserved:
						return ViewOrder.NotPreserved;
					case ViewOrder.PartiallyPreserved:
						var argOrder = GetArgViewOrder();
						// A partially preserving operation can never promise more than partial
						// order, even if its arguments are fully ordered.
						return argOrder != null ? MinOrder(argOrder.Value, ViewOrder.PartiallyPreserved) : ViewOrder.PartiallyPreserved;
					case ViewOrder.Preserved:
						var argOrder2 = GetArgViewOrder();
						// With no argument views, a preserving operation keeps its own order.
						return argOrder2 ?? RootOp.Order;
				}
				return ViewOrder.NotPreserved;
			}
		}

		/// <summary>
		/// Returns null for a leaf view without arguments; for a binary operation the result is the
		/// lesser order of the two argument views.
		/// </summary>
		private ViewOrder? GetArgViewOrder()
		{
			if (RootOp.ArgView1 == null)
				return null;
			if (RootOp.ArgView2 == null)
				// Unary op
				return RootOp.ArgView1.View.Order;
			// Binary op
			return MinOrder(RootOp.ArgView1.View.Wrapper.Order, RootOp.ArgView2.View.Wrapper.Order);
		}

		private ViewOrder MinOrder(ViewOrder a, ViewOrder b)
		{
			return a < b ? a : b;
		}

		internal ViewType RootType
		{
			get { return RootOp.Type; }
		}

		#region Property Changed Notification

		/// <summary>Occurs when a property value changes.</summary>
		[CLSCompliant(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public PropertyChangedEventHandler _propertyChanged = delegate { };

		#endregion

        /// <summary>
        /// New views make the first item current after a reset unless a caller turns this off.
        /// </summary>
        internal View(ViewImpl viewOp)
        {
            RootOp = viewOp;
            MoveToFirstOnReset = true;
        }

		#region independent IEnumerable

		IEnumerator IEnumerable.GetEnumerator()
		{
            return Rows.AsEnumerable().Select(r => r.ValueInternal).GetEnumerator();
		}

		#endregion

		#region explicit ICollection

		/// <summary>
		/// Checks run in order: null array, negative index, then space. With zero rows the method
		/// returns before the upper-bound check, so an index equal to the array length is accepted
		/// for an empty view.
		/// </summary>
		void ICollection.CopyTo(Array array, int index)
		{
            Argument.NotNull(array, "array");
			Argument.NotLess(index, 0, "index");
			// Example: an array of 10 with index 8 leaves room for 2 items, so a view of 3 rows
			// throws.
			if (array.Length - index < Count)
                throw new OverflowException(EMCommon.Argument_ArrayIsTooSmall);

			if (Count == 0)
				return;

            // An empty array with a non-negative index has already passed the space check only
            // when Count is 0, which returned above.
            if (array.Length > 0)
                Argument.NotGreater(index, array.Length - 1, "index");

            foreach (ViewRow t in Rows)
                array.SetValue(t.ValueInternal, index++);
        }

		public int Count
		{
			get { return Rows.Count; }
		}

		object ICollection.SyncRoot
		{
			get { return ((ICollection) Rows).SyncRoot; }
		}

		bool ICollection.IsSynchronized
		{
			get { return ((ICollection) Rows).IsSynchronized; }
		}

		#endregion

		#region explicit IList

		int IList.Add(object value)
		{
			throw CreateNotSupportedException();
		}

        bool IList.Contains(object value)
        {
            return FindRow(value) != null;
        }

        int IList.IndexOf(object value)
        {
            // Compares wrapped item values with Equals, so the position of the first equal item is
            // returned, not a row reference.
            return Rows.IndexOf(r => Equals(r.ValueInternal, value));
        }

		void IList.Insert(int index, object value)
		{
			throw CreateNotSupportedException();
		}

		/// <summary>
		/// FindRow yields null when no row holds an equal item; the null is passed on to Rows
		/// unchanged.
		/// </summary>
		void IList.Remove(object value)
		{
			((IList) Rows).Remove(FindRow(value));
		}

		void IList.RemoveAt(int index)
		{
			Rows.RemoveAt(index);
		}

		object IList.this[int index]
		{
            get
			{
				return Rows[index].ValueInternal;
			}
            set
			{
				throw CreateNotSupportedException();
			}
		}

		bool IList.IsFixedSize
		{
			get { return ((IList) Rows).IsFixedSize; }
		}

		void IList.Clear()
		{
			Rows.Clear();
		}

		internal static Exception CreateNotSupportedException()
		{
			return new NotSupportedException();
		}

		public bool IsReadOnly
		{
			get { return ((IList) Rows).IsReadOnly; }
		}

		#endregion

		#region explicit INotifyCollectionChanged

		event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				// Subscribing turns on row-level handlers and item ordinals before the handler is
				// stored, so the first notification it receives already carries valid indexes.
				AttachRowHandlers(false);
				EnableItemOrdinals();
				collectionChangedHandler += value;
				// Registration with the implementation is skipped while a batch is open
				// (suspendCount above zero), so handlers added inside a batch are only kept in the
				// local delegate field.
				ProcessSubscriptionChange(value, true);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				collectionChangedHandler -= value;
				ProcessSubscriptionChange(value, false);
			}
		}

		#endregion

		#region explicit INotifyPropertyChanged

		event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				AttachRowHandlers(false);
				_propertyChanged += value;
				ProcessSubscriptionChange(value, true);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_propertyChanged -= value;
				ProcessSubscriptionChange(value, false);
			}
		}

		/// <summary>Notifies listeners about a property change.</summary>
		/// <param name="propertyName">Name of the property that was changed.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void OnPropertyChanged(string propertyName)
		{
			_propertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

        /// <summary>Gets/sets binding mode used for resolving item properties.</summary>
        /// <remarks>
        /// During the time in which <see cref="Application.Current"/> is set <see cref="LiveViews.DataBindingMode.WPF"/> will be used unless <see cref="LiveViews.DataBindingMode.WinForms"/> is explicitly assigned.
        /// Otherwise default is <see cref="LiveViews.DataBindingMode.WinForms"/>.</remarks>
        public DataBindingMode DataBindingMode { get; set; }

		/// <summary>
		/// Kept in a separate method so the WPF check runs inside the caller's try block.
		/// </summary>
		static bool CreateArgument()
		{
			return Application.Current != null;
		}

		/// <summary>
		/// Undefined resolves to WPF only while a WPF Application exists, otherwise WinForms. Any
		/// exception from the probe leaves WinForms in place.
		/// </summary>
		internal DataBindingMode ResolveBindingMode()
		{
			var mode = DataBindingMode;
			if (mode == DataBindingMode.Undefined)
			{
				// Detect if WPF is used
				mode = DataBindingMode.WinForms;
				try
				{
					if (CreateArgument())
						mode = DataBindingMode.WPF;
				}
				catch
				{
				}
			}

			return mode;
		}

		#region explicit IListSource

		IList IListSource.GetList()
		{
            ExpectLoaded();
            return GetList();
		}

		bool IListSource.ContainsListCollection
		{
			get { return false; }
		}

		#endregion

		#region explicit ITypedList

		/// <summary>
		/// Enhanced items are view rows, so each descriptor is wrapped to read from the row's
		/// target. Without accessors, only public item properties are exposed, scoped to a
		/// transaction on the operation tree; nested accessors are resolved by Rows.
		/// </summary>
		System.ComponentModel.PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
		{
            if (RootOp.ItemsAreEnhanced)
                // The items of the view are view rows -- wrappers that know the target item on which the property should be fetched.
				return PropertyDescriptorExtensions.SelectNonNullCollection(Rows.GetItemProperties(listAccessors), p => new ViewRowDescriptor(p));

            if (listAccessors == null || listAccessors.Length == 0)
                return PropertyDescriptorExtensions.WithTransactionScope(
                    PropertyDescriptorExtensions.GetExposedProperties(new System.ComponentModel.PropertyDescriptorCollection(PropertyDescriptorExtensions.PublicOnly(RootOp.ItemProperties).ToArray())),
                    RootOp.CreateOpTreeTransaction());
            return Rows.GetItemProperties(listAccessors);
        }

        string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
        {
            return ItemType.Name + "View";
        }

        ReadOnlyCollection<ItemPropertyInfo> IItemProperties.ItemProperties
        {
			get
			{
				ITypedList self = this;
				// Built once from the top-level typed-list properties and cached for the view's
				// lifetime.
				return itemPropertyInfos ?? (itemPropertyInfos = BindingHelper.ToItemPropertyInfos(self.GetItemProperties(null)));
			}
        }

        #endregion

		/// <summary>Adds a type to the list of types that are allowed to appear in an operation result without indexing.</summary>
		/// <param name="type">The type that may appear in an operation result without indexing.</param>
		public static void AllowInResult(Type type)
		{
			Argument.NotNull(type, "type");
			LiveViewEnhancer.IndexingFreeTypes.Add(type);
		}

		#region View methods

		/// <summary>
		/// Returns a <c>View&lt;object&gt;</c> view on the same data as the current view.
		/// </summary>
		/// <returns>A <c>View&lt;object&gt;</c> view on the same data as the current view.</returns>
		public View<object> AsDynamic()
		{
            return CreateDynamicView();
		}

		/// <summary>Gets the transaction that is in effect for the current view.</summary>
		public ITransaction Transaction
		{
			get { return RootOp.Transaction; }
		}

		/// <summary>
		/// Sets the transaction that is in effect to the provided value.
		/// </summary>
		/// <param name="transaction">New transaction. May be null in which case the transaction of the underlying  source is used.</param>
		/// <param name="allowPropertyPaths">Value indicating whether to preserve the old implementation graph  and hence effectively allow use of property paths that previously were created  in a transaction-less context.</param>
		public void SetTransaction(ITransaction transaction, bool allowPropertyPaths = false)
		{
			RootOp.SetTransaction(transaction, allowPropertyPaths);
			OnPropertyChanged("Transaction");
		}
		
		#endregion

		#region IBatchUpdate Members

		/// <summary>
		/// Batches nest: each BeginBatch must be paired with one EndBatch, and only a count of zero
		/// lets subscription changes through.
		/// </summary>
		void IBatchUpdate.BeginBatch()
		{
			suspendCount++;
		}

		void IBatchUpdate.EndBatch()
		{
			suspendCount--;
		}

		/// <summary>
		/// Forwards a subscription change to the implementation unless a batch is active. Add and
		/// remove during one batch are both skipped, so they stay balanced.
		/// </summary>
		internal void ProcessSubscriptionChange(Delegate handler, bool add)
		{
			if (suspendCount > 0)
				return;
			if (add)
				AddHandler(handler);
			else
				RemoveHandler(handler);
		}

        /// <summary>Gets or sets whether the first item is to be made current when the view is reset.</summary>
        public bool MoveToFirstOnReset { get; set; }

        /// <summary>
        /// Moves to the first row when the current position has run off either end, for example
        /// after a reset; on an empty view the move leaves it before the first row.
        /// </summary>
        internal void EnsureCurrentIsValid()
        {
            ICollectionView collectionView = this;
            if (collectionView.IsCurrentAfterLast || collectionView.IsCurrentBeforeFirst)
                collectionView.MoveCurrentToFirst();
        }

		#endregion

		/// <summary>Gets or sets a value indicating whether maintenance is deferred.</summary>
		/// <value>The maintenance mode.</value>
		public virtual ViewMaintenanceMode MaintenanceMode
		{
			get { return RootOp.MaintenanceMode; }
			set { RootOp.MaintenanceMode = value; }
		}

		/// <summary>
		/// Gets a value indicating whether maintenance of the view is currently being deferred.
		/// </summary>
		/// <value><c>true</c> if maintenance is being deferred; otherwise, <c>false</c>.</value>
		public virtual bool DeferredMaintenance
		{
			get { return RootOp.DeferredMaintenance; }
		}

		/// <summary>
		/// Rebuilds the view together with the views it is based on.
		/// </summary>
		public virtual void Rebuild()
		{
            ExpectLoaded();
            RootOp.RebuildRecursive();
		}

		/// <summary>
		/// Recomputes the view's result and generates appropriate change events.
		/// </summary>
		public virtual void Maintain()
		{
            ExpectLoaded();
            RootOp.Maintain( false);
		}

		/// <summary>
		/// Purges all groups in the view that contains zero items.
		/// </summary>
		public virtual void PurgeEmptyGroups()
		{
			RootOp.PurgeEmptyGroups();
		}

		void IValidatable.Validate()
		{
            // Validation includes item validation; the overload with true is for callers that only
            // need the operation tree and rows checked.
            ValidateAnyway(false);
		}

        internal void ValidateAnyway()
        {
            ValidateAnyway(false);
        }

        /// <summary>
        /// Validates the operation tree first, then the row collection built from it.
        /// </summary>
        internal virtual void ValidateAnyway(bool suppressItemValidation)
        {
            RootOp.ValidateAnyway( suppressItemValidation);
            Rows.Validate();
        }

		internal bool SharesRowsWith(View view)
		{
			return RootOp.HasRowsOf(view.RootOp);
		}

        void IDisposable.Dispose()
        {
            Dispose();
        }

        internal virtual void Dispose()
        {
            RootOp.Dispose();
        }
        
        private ViewRow FindRow(object value)
        {
            object v = value;
            return Rows.FirstOrDefault(r => Equals(r.ValueInternal, v));
        }

        internal virtual void HookMoveToFirstOnReset()
        {
        }

		/// <summary>
		/// Defers maintenance of the view until the returned object is disposed.
		/// </summary>
		/// <returns>An object that implements IDisposable and ends the deferral when disposed.</returns>
		public IDisposable DeferMaintenance()
		{
			return RootOp.DeferMaintenance();
		}

		#region Collection view factory

		/// <summary>Returns a collection view adapter of the view.</summary>
		/// <returns>Collection view adapter of the view.</returns>
		public ICollectionViewFactory AsCollectionViewFactory()
		{
			return Utils.DataBinding.CollectionViewFactory.Create(this);
		}

		#endregion
		#region ICollectionView Members

		private ICollectionView CollectionViewRows
		{
			get { return Rows; }
		}

		private IEditableCollectionView EditableRows
		{
			get { return Rows; }
		}

		bool ICollectionView.CanFilter
		{
			get { return CollectionViewRows.CanFilter; }
		}

		Predicate<object> ICollectionView.Filter
		{
			get
			{
				// If Rows now carries a filter other than the one installed here, the cached
				// item-level predicate no longer describes it, so both fields are dropped and null
				// is returned.
				if (this.wrappedFilter != CollectionViewRows.Filter)
					filterPredicate = wrappedFilter = null;
				return filterPredicate;
			}
			set
			{
				filterPredicate = value;
				if (filterPredicate == null)
					wrappedFilter = null;
				else
					wrappedFilter = (r => filterPredicate(((ViewRow) r).ValueInternal));

				CollectionViewRows.Filter = wrappedFilter;
			}
		}

		bool ICollectionView.CanSort
		{
			get { return CollectionViewRows.CanSort; }
		}

		SortDescriptionCollection ICollectionView.SortDescriptions
		{
			get { return CollectionViewRows.SortDescriptions; }
		}

		bool ICollectionView.CanGroup
		{
			get
			{
				// Grouping is always offered here because descriptions are wrapped and forwarded
				// to Rows.
				return true;
			}
		}

		ObservableCollection<GroupDescription> ICollectionView.GroupDescriptions
		{
			get
			{
				if (groupDescriptions == null)
				{
					groupDescriptions = new ObservableCollection<GroupDescription>();
					// Mirrors every change of the public item-level group descriptions onto Rows
					// as wrappers. Index positions are kept for insertions so group levels stay in
					// the same order on both sides.
					groupDescriptions.CollectionChanged += (s, e) =>
					{
						switch (e.Action)
						{
							// A Replace carries both NewItems and OldItems, so the new wrappers
							// are inserted first and then the old ones removed by their inner
							// description.
							case NotifyCollectionChangedAction.Add:
							case NotifyCollectionChangedAction.Remove:
							case NotifyCollectionChangedAction.Replace:
								if (e.NewItems != null)
								{
									int i = e.NewStartingIndex;
									foreach (GroupDescription gd in e.NewItems)
										CollectionViewRows.GroupDescriptions.Insert(i++, new GroupDescriptionWrapper { innerDescription = gd });
								}
								if (e.OldItems != null)
									CollectionViewRows.GroupDescriptions.RemoveAll(rgd => e.OldItems.Contains(((GroupDescriptionWrapper)rgd).innerDescription));
								break;
							// Reset and Move rebuild the Rows list from scratch in the current
							// order of the public collection.
							default:
								CollectionViewRows.GroupDescriptions.Clear();
								foreach (GroupDescription gd in groupDescriptions)
									CollectionViewRows.GroupDescriptions.Add(new GroupDescriptionWrapper { innerDescription = gd });
								break;
						}
					};
				}
				return groupDescriptions;
			}
		}

		ReadOnlyObservableCollection<object> ICollectionView.Groups
		{
			get { return GetGroupDescriptions(); }
		}

		public object CurrentItem
		{
			// Public access to the current item value; it goes through the explicit interface
			// member so both return the same unwrapped item.
			get { return ((ICollectionView) this).CurrentItem; }
		}

		object ICollectionView.CurrentItem
		{
			get
			{
				ViewRow currentItem = (ViewRow)CollectionViewRows.CurrentItem;
				if (currentItem == null)
					return null;

				return currentItem.ValueInternal;
			}
		}

		int ICollectionView.CurrentPosition
		{
			get { return CollectionViewRows.CurrentPosition; }
		}

		event CurrentChangingEventHandler ICollectionView.CurrentChanging
		{
			add { CollectionViewRows.CurrentChanging += value; }
			remove { CollectionViewRows.CurrentChanging -= value; }
		}

		event EventHandler ICollectionView.CurrentChanged
		{
			add { CollectionViewRows.CurrentChanged += value; }
			remove { CollectionViewRows.CurrentChanged -= value; }
		}

		bool ICollectionView.IsCurrentAfterLast
		{
			get { return CollectionViewRows.IsCurrentAfterLast; }
		}

		bool ICollectionView.IsCurrentBeforeFirst
		{
			get { return CollectionViewRows.IsCurrentBeforeFirst; }
		}

		/// <summary>
		/// The item is mapped to the first row with an equal value; if none matches, null is
		/// passed, which Rows treats as a move with no target.
		/// </summary>
		bool ICollectionView.MoveCurrentTo(object item)
		{
			object v = item;
			return CollectionViewRows.MoveCurrentTo(Rows.FirstOrDefault(r => Equals(r.ValueInternal, v)));
		}

		bool ICollectionView.MoveCurrentToFirst()
		{
			return CollectionViewRows.MoveCurrentToFirst();
		}

		bool ICollectionView.MoveCurrentToLast()
		{
			return CollectionViewRows.MoveCurrentToLast();
		}

		bool ICollectionView.MoveCurrentToNext()
		{
			return CollectionViewRows.MoveCurrentToNext();
		}

		bool ICollectionView.MoveCurrentToPosition(int position)
		{
			return CollectionViewRows.MoveCurrentToPosition(position);
		}

		bool ICollectionView.MoveCurrentToPrevious()
		{
			return CollectionViewRows.MoveCurrentToPrevious();
		}

		#endregion
		#region IEditableCollectionView Members

		object IEditableCollectionView.AddNew()
		{
			// The new row is created by Rows; callers receive the wrapped item, not the row.
			return ((ViewRow) EditableRows.AddNew()).ValueInternal;
		}

		bool IEditableCollectionView.CanAddNew
		{
			get { return EditableRows.CanAddNew; }
		}

		void IEditableCollectionView.CancelNew()
		{
			EditableRows.CancelNew();
		}

		void IEditableCollectionView.CommitNew()
		{
			EditableRows.CommitNew();
		}

		object IEditableCollectionView.CurrentAddItem
		{
			get
			{
				ViewRow currentAddItem = (ViewRow)EditableRows.CurrentAddItem;
				if (currentAddItem == null)
					return null;
				return currentAddItem.ValueInternal;
			}
		}

		bool IEditableCollectionView.IsAddingNew
		{
			get { return EditableRows.IsAddingNew; }
		}

		NewItemPlaceholderPosition IEditableCollectionView.NewItemPlaceholderPosition
		{
			get
			{
				return EditableRows.NewItemPlaceholderPosition;
			}
			set
			{
				EditableRows.NewItemPlaceholderPosition = value;
			}
		}

		bool IEditableCollectionView.CanCancelEdit
		{
			get { return EditableRows.CanCancelEdit; }
		}

		void IEditableCollectionView.CancelEdit()
		{
			EditableRows.CancelEdit();
		}

		void IEditableCollectionView.CommitEdit()
		{
            EditableRows.CommitEdit();
		}

		object IEditableCollectionView.CurrentEditItem
		{
			get
			{
				ViewRow currentEditItem = (ViewRow)EditableRows.CurrentEditItem;
				if (currentEditItem == null)
					return null;
				return currentEditItem.ValueInternal;
			}
		}

		/// <summary>
		/// Items not found in the view are ignored rather than raising an error; the same rule
		/// applies to Remove below.
		/// </summary>
		void IEditableCollectionView.EditItem(object item)
		{
			ViewRow it = FindRow(item);
			if (it != null)
				EditableRows.EditItem(it);
		}

		bool IEditableCollectionView.IsEditingItem
		{
			get { return EditableRows.IsEditingItem; }
		}

		bool IEditableCollectionView.CanRemove
		{
			get { return EditableRows.CanRemove; }
		}

		void IEditableCollectionView.Remove(object item)
		{
			ViewRow it = FindRow(item);
			if (it != null)
				EditableRows.Remove(it);
		}

		void IEditableCollectionView.RemoveAt(int index)
		{
			EditableRows.RemoveAt(index);
		}

		#endregion

		bool ICollectionView.Contains(object item)
		{
			return ((IList) this).Contains(item);
		}

		System.Globalization.CultureInfo ICollectionView.Culture
		{
			get
			{
				return CollectionViewRows.Culture;
			}
			set
			{
				CollectionViewRows.Culture = value;
			}
		}

		bool ICollectionView.IsEmpty
		{
			get { return CollectionViewRows.IsEmpty; }
		}

		#region ICollectionView Members

		IDisposable ICollectionView.DeferRefresh()
		{
			return DeferRefresh();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public virtual IDisposable DeferRefresh()
		{
			// Row-level refresh is deferred before maintenance, and the returned object releases
			// them in reverse order: maintenance ends first, then the deferred refresh runs on the
			// maintained data.
			var t1 = CollectionViewRows.DeferRefresh();
			var t2 = DeferMaintenance();
			return Utils.Disposable.Create(() => { t2.Dispose(); t1.Dispose(); });
		}

		void ICollectionView.Refresh()
		{
			CollectionViewRows.Refresh();
		}

		System.Collections.IEnumerable ICollectionView.SourceCollection
		{
			get
			{
				// Exposes the source as item values rather than rows, decorated with this view so
				// consumers can trace it back.
				return new Utils.DataBinding.SourceCollectionDecorator.EnumerableSource(CollectionViewRows.SourceCollection.Cast<ViewRow>().Select(r => r.ValueInternal), this);
			}
		}

		#endregion

		private class ViewRowDescriptor : PropertyDescriptorDecorator
		{
			public ViewRowDescriptor(PropertyDescriptor orig)
				: base(orig)
			{
			}

			/// <summary>
			/// Only row items can supply a target; any other object yields null.
			/// </summary>
			public override object GetTarget(object item)
			{
				return item is IViewRowItem ? ((IViewRowItem) item).GetRow() : null;
			}
		}

		/// <summary>
		/// Lets a caller's group description work on rows by unwrapping the row to its item before
		/// naming the group. Objects that are not rows pass through unchanged.
		/// </summary>
		private class GroupDescriptionWrapper : GroupDescription
		{
			internal GroupDescription innerDescription;

			public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture)
			{
				var vr = item as ViewRow;
				if (vr != null)
					item = vr.ValueInternal;

				return innerDescription.GroupNameFromItem(item, level, culture);
			}

			public override bool NamesMatch(object name, object groupName)
			{
				return innerDescription.NamesMatch(name, groupName);
			}
		}
	}
}
