/*
 * Wraps each item of an observable source in a pinned row and re-raises the row changes of a
 * projection as view changes. With a view order the constructor uses a list projection; without
 * one it uses a dictionary projection. Initialize attaches the projection and subscribes to it,
 * and Dispose unsubscribes. Add, delete and clear go through a SourceUpdater that is created on
 * first use. The kind of updater depends on the innermost list behind the source: an
 * IEditableCollectionView, an IBindingList, or otherwise the projection itself. New items come
 * from an item factory, which defaults to one built over the source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;

namespace C1.LiveLinq.LiveViews.Relation
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public abstract class BaseDataView<T> : ViewImpl<T>
	{
		const bool c_enableTrace = false;

		[CLSCompliant(false)]
		public BaseDataView<T>.SourceUpdater _updater;

		/// <summary>
		/// Follows OriginalList from provider to provider until a provider returns null or the
		/// object is no longer a provider. If the object reached is an IListSource, its GetList
		/// result is used, unless that result is null.
		/// </summary>
		object GetOriginal() {
			object original = _source;
			
			IOriginalListProvider provider = original as IOriginalListProvider;
			
			while(provider != null && provider.OriginalList != null) {
				original = provider.OriginalList;
				
				provider = original as IOriginalListProvider;
			}

			var listSource = original as IListSource;
			if(listSource != null) {
				original = listSource.GetList() ?? original;
			}
			return original;
		}

		#region Item Factory

		ItemFactory<T> _itemFactory;
		public ItemFactory<T> ItemFactory { 
			get { 
				// Built lazily over the source and then kept. A factory installed by
				// UseItemFactory replaces it, whether set before or after this first read.
				return _itemFactory ?? (_itemFactory = new DefaultItemFactory<T> { Source = _source });
			} 
		}

		public override void UseItemFactory(IItemFactoryProvider provider) {
			var factory = provider.Provide<T>();
			// A provider that has no factory for T leaves the current factory, or the lazy
			// default, in place.
			if(factory != null)
				_itemFactory = factory;
		}
		#endregion
		
		#region ViewImpl<T> Overrides

		internal override bool ProducesNewRows { get { return true; } }
		
		protected BaseDataView(IObservableSource<T> source, ViewOrder? order, bool isUpdateTarget) : base(isUpdateTarget) {
			_source = source;
			
			// Both projections turn items into rows through CreateRow and map rows back through
			// Item. Only the list projection receives an order mode, derived from the given view
			// order.
			if(order != null) {
				_rows = new ListProjection<T, ViewRow<T>>(source, CreateRow, x => x.Item, OrderMode.FromViewOrder(order.Value), true);
			} else {
				_rows = new DictionaryProjection<T, ViewRow<T>>(source, CreateRow, x => x.Item, true);
			}
		}

		protected override bool IsBuiltAfterInitialization { get { return true; } }
		
		protected override void Initialize() {
			// From here on, every change in the projection is re-raised through rows_Changed as a
			// view change.
			_rows.Attach();
			_rows.Changed += new EventHandler<SourceChangeEventArgs<ViewRow<T>>>(rows_Changed);
			
			base.Initialize();
		}
		
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			// A new delegate for the same method and target compares equal to the one added in
			// Initialize, so this removes that subscription.
			_rows.Changed -= new EventHandler<SourceChangeEventArgs<ViewRow<T>>>(rows_Changed);
		}
		
		/// <summary>
		/// A typed-list source, such as a data view, supplies its own descriptors. Any other source
		/// falls back to the properties TypeInfo reports for T.
		/// </summary>
		protected override PropertyDescriptorCollection CreateItemPropertyCollection() {
			var tl = _source as ITypedList;
			if(tl != null) {
				return tl.GetItemProperties(null);
			}
			
			return TypeInfo.GetProperties<T>();
		}
		
		/// <summary>
		/// Only an ITypedList source can describe a nested collection; it is asked with the path as
		/// its single list accessor. A null path or a source that is not a typed list yields null.
		/// </summary>
		protected override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore(PropertyPath itemProperty) {
			if(itemProperty == null) {
				return null;
			}
			
			var tl = _source as ITypedList;
			if(tl == null) {
				return null;
			}
			
			return tl.GetItemProperties(new [] { itemProperty.AsProperty() }).Cast<PropertyDescriptor>();
		}
		
		public override OperatorType OpType { get { return OperatorType.Relation; } }
		
		#endregion

		protected override IEnumerable<T> CreateQuery() {
			return _source;
		}
		
		private protected IObservableSource<T> _source;
		private protected ProjectionBase<T, ViewRow<T>> _rows;
		
		public override bool IsDeletedStateAvailable {
			get {
				return DeletedStateHelper<T>.IsDeletedStateAvailableFor(_source);
			}
		}

		protected override IEnumerator<ViewRow<T>> GetEnumeratorCore() {
			return _rows.GetEnumerator();
		}

		protected void rows_Changed(object sender, SourceChangeEventArgs<ViewRow<T>> e) {
			OnChanged(RowChange<T>.From(e));
		}
		
		protected override int GetCount() {
			return _rows.Count;
		}

		protected override void RebuildCore() {
			_rows.Reset();
		}
		
		public override void RebuildRecursive() {
			CheckDisposed();
			
			// An uninitialized view is built by initializing it. An idle view, or one computing
			// changes, resets its projection. Every other state throws.
			switch(_state) {
				case ViewState.NotInitialized:
					EnsureInitialized(true);
					break;
				case ViewState.Idle:
				case ViewState.ComputingChangesOver:
					_rows.Reset();
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		
		internal override bool MaintainFromLogs() {
			return false;
		}

		/// <summary>
		/// The projection calls this for each source item it adds, binding the new row to this
		/// view.
		/// </summary>
		protected ViewRow<T> CreateRow(T item) {
			return new PinnedDataRow<T>(item, this);
		}
		
		public override Func<T> CreateNewItem {
			get {
				return ItemFactory.Create;
			}
		}
		
		#region Updating Value for ViewRows
		
		/// <summary>
		/// The default updater edits the projection directly. Adding uses a factory-created item;
		/// deleting and clearing act on rows. Each operation is allowed only while the projection
		/// is not read-only, and adding also needs the factory to be able to create items.
		/// PrepareForAdd, TryPin and TryUnpin do nothing at this level.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public class SourceUpdater
		{
			[CLSCompliant(false)]
			protected readonly BaseDataView<T> _owner;
			
			public SourceUpdater(BaseDataView<T> owner) {
				_owner = owner;
			}

			public virtual void PrepareForAdd() { }

			public virtual bool CanAddNew { get { return !_owner._rows.IsReadOnly && _owner.ItemFactory.CanCreate; } }
			public virtual void AddNew(ItemAddingOutput output) {
				T newItem = _owner.ItemFactory.Create();
				
				_owner._rows.AddSource(newItem);
			}
			
			internal virtual void TryPin(ViewRow row) { }
			internal virtual void TryUnpin(ViewRow row) { }
			
			public virtual bool CanDelete { get { return !_owner._rows.IsReadOnly; } }
			public virtual void Delete(ViewRow row) {
				Trace.WriteLineIf(c_enableTrace, "Deleting row {0}", row);
				
				// Rows here come from CreateRow, so they are PinnedDataRow<T>. Any other ViewRow
				// type makes this cast throw InvalidCastException.
				var typedRow = (PinnedDataRow<T>)row;
				_owner._rows.Remove(typedRow);
			}
			
			public virtual bool CanClear { get { return !_owner._rows.IsReadOnly; } }
			
			public virtual void Clear() { 
				_owner._rows.Clear();
			}
		}
		
		/// <summary>
		/// Sends adds and deletes to the binding list, taking permission from AllowNew and
		/// AllowRemove. Clearing keeps the base rule and acts on the projection.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public class BindingListUpdater : SourceUpdater
		{
			[CLSCompliant(false)]
			protected readonly IBindingList _list;
			
			public BindingListUpdater(BaseDataView<T> owner, IBindingList list) : base(owner) {
				_list = list;
			}
			
			public override bool CanAddNew { get { return _list.AllowNew; } }
			
			public override void AddNew(ItemAddingOutput output) {
				var newItem = _list.AddNew();
				
				// Builds an action that first ends or cancels the new item's own edit, if the item
				// is an IEditableObject. If the list supports ICancelAddNew, the action then looks
				// up the item's current index and finishes the pending add there. For example, an
				// item that has moved to index 3 gets EndNew(3). An item no longer in the list
				// (index -1) is skipped.
				Func<Action<ICancelAddNew, int>, Action<IEditableObject>, Action> createCommitAction = (finishList, finishObject) => () => {
					var editable = newItem as IEditableObject;
					if(editable != null) {
						finishObject(editable);
					}
					
					var listCancel = _list as ICancelAddNew;
					if(listCancel != null) {
						var newIndex = _list.IndexOf(newItem);
						if(newIndex >= 0) {
							finishList(listCancel, newIndex);
						}
					}
				};

				output.Commit = createCommitAction((list, i) => list.EndNew(i), o => o.EndEdit());
				
				var cancel = createCommitAction((list, i) => list.CancelNew(i), o => o.CancelEdit());
				// A list that cannot cancel a pending add keeps the item AddNew inserted, so it is
				// removed again.
				output.Cancel = _list is ICancelAddNew ? cancel : () => {
					cancel();
					_list.Remove(newItem);
				};
			}
			
			public override bool CanDelete { get { return _list.AllowRemove; } }
			
			public override void Delete(ViewRow row) {
				// Removes the row's underlying value from the list, not the row object itself.
				_list.Remove(row.ValueInternal);
			}
		}
		
		internal SourceUpdater Updater { 
			get {
				// Created once and then reused, so the updater kind is fixed by the source as it
				// stands at first use.
				return _updater ?? (_updater = CreateUpdater());
			}
		}
		public SourceUpdater CreateUpdater() {
			// Initialization runs before the source is inspected.
			EnsureInitialized(false);

			var source = GetOriginal();
			
			// An IEditableCollectionView is tested before IBindingList, so an object implementing
			// both is edited through its collection-view API.
			var editableView = source as IEditableCollectionView;
			if(editableView != null) {
				return new EditableCollectionViewUpdater(this, editableView);
			}
			
			var bindingList = source as IBindingList;
			if(bindingList != null) {
				return new BindingListUpdater(this, bindingList);
			}
			
			return new SourceUpdater(this);
		}
		
		/// <summary>
		/// When a pinned row is released, a Modify change is raised for it so that listeners read
		/// it again. Rows no longer in the projection are ignored. The ordinal stays -1 unless
		/// ordinals are provided and the projection exposes an IList.
		/// </summary>
		internal override void OnRowUnpinning(ViewRow viewRow) {
			var row = viewRow as PinnedDataRow<T>;
			
			if(!_rows.Contains(row))
				return;
			
			var ordinal = -1;
			if(_provideItemOrdinals) {
				var list = _rows as IList<ViewRow<T>>;
				
				if(list != null) {
					ordinal = list.IndexOf(row);
				}
			}
			
			rows_Changed(_rows, new SourceChangeEventArgs<ViewRow<T>>(row, SourceChangeType.Modify, ordinal));
		}
		
		/// <summary>
		/// Each edit capability and operation below is answered by the updater chosen in
		/// CreateUpdater.
		/// </summary>
		public override bool CanAddNew { get { return Updater.CanAddNew; } }
		
		internal override void PrepareForAddNew() {
			Updater.PrepareForAdd();
		}
		
		protected override void AddNewCore(ItemAddingOutput output) {
			Updater.AddNew(output);
		}
		
		public override bool CanDelete { get { return Updater.CanDelete; } }
		
		public override void Delete(ViewRow row) {
			Updater.Delete(row);
		}
		
		public override bool CanClear { get { return Updater.CanClear; } }
		
		public override void Clear() {
			Updater.Clear();
		}
		
		/// <summary>
		/// Drives the collection view's own add and edit transactions. Commit and cancel act only
		/// while the item captured at AddNew is still the view's pending add, so an add that has
		/// already finished, or a later one, is left untouched.
		/// </summary>
		class EditableCollectionViewUpdater : SourceUpdater
		{
			IEditableCollectionView _view;
			
			public EditableCollectionViewUpdater(BaseDataView<T> owner, IEditableCollectionView view) : base(owner) {
				_view = view;
			}
			
			public override bool CanAddNew { get { return _view.CanAddNew; } }
			public override void AddNew(ItemAddingOutput output) {
				_view.AddNew();
				
				var newItem = _view.CurrentAddItem;
				
				output.Commit = () => {
					if(_view.CurrentAddItem == newItem)
						_view.CommitNew();
				};
				
				output.Cancel = () => {
					if(_view.CurrentAddItem == newItem)
						_view.CancelNew();
				};
			}
			
			/// <summary>
			/// Pinning a row starts an edit of its value in the view.
			/// </summary>
			internal override void TryPin(ViewRow row) {
				_view.EditItem(row.ValueInternal);
			}
			
			internal override void TryUnpin(ViewRow row) {
				// Commits only when the row's value is the item being edited, so unpinning a
				// different row does not end another item's edit.
				if(object.Equals(row.ValueInternal, _view.CurrentEditItem))
					_view.CommitEdit();
			}
			
			public override bool CanDelete { get { return _view.CanRemove; } }
			
			public override void Delete(ViewRow row) {
				_view.Remove(row.ValueInternal);
			}
		}
		#endregion
	}
}
