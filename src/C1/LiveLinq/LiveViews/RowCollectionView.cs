using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using C1.LiveLinq.Utils.DataBinding;

namespace C1.LiveLinq.LiveViews
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class RowCollectionView<T> : C1CollectionView<ViewRow>
	{
		private ViewRowCollection<T> _rows;
		private bool _isAddingNew;
		private List<ViewRow> _changedInRead;

		internal override Type ItemType
		{
			get { return typeof(T); }
		}

		/// <summary>
		/// Source changes are ignored while a deferred refresh is open; the refresh at the end of
		/// the deferral reloads everything anyway.
		/// </summary>
		protected override bool ShouldProcessSourceChanges
		{
			get { return !IsRefreshDeferred; }
		}

		public RowCollectionView(ViewRowCollection<T> rows)
			: base(rows.FrontEnd.UntypedObservableRootOp, rows)
		{
			_rows = rows;
			// When the wrapper asks for it, a new view starts with the first row current rather
			// than none.
			if (rows.Implementation.Wrapper.MoveToFirstOnReset)
				MoveCurrentToFirst();
		}

		internal override SourceChangeEventArgs<ViewRow> CreateModificationEventArgs(ViewRow item, int ordinal, SourceChangeEventArgs<ViewRow> sourceArgs)
		{
			if (sourceArgs == null)
				return base.CreateModificationEventArgs(item, ordinal, sourceArgs);
			// A non-null source argument is assumed to be the row-change type, so its change info
			// carries into the modify event.
			var iSourceArgs = (RowChange<T>.RowChangeEventArgs<ViewRow>)(object)sourceArgs;
			return new RowChange<T>.RowChangeEventArgs<ViewRow>(item, SourceChangeType.Modify, ordinal, iSourceArgs.ChangeInfo);
		}

		internal override void OnSourceChanged(object sender, SourceChangeEventArgs<ViewRow> e)
		{
			// The first Add raised while AddNewCore runs is the row it created; it becomes the
			// pending add item and is appended directly, skipping the normal placement.
			if (e.ChangeType == SourceChangeType.Add && _isAddingNew && CurrentAddItem == null)
			{
				CurrentAddItem = e.Item;
				Items.Add(e.Item);
			}
			// A pending add item that the sort moves comes back with an Add at its new place.
			else if (e.ChangeType == SourceChangeType.Add && CurrentAddItem == (object)e.Item)
				ProcessAdded(e.Item, e.Ordinal);
			else
			{
				// Removing the pending add item from the source also ends the add, so CancelNew or
				// CommitNew do not touch a removed row; the Remove of a move leaves the row pending.
				if (e.ChangeType == SourceChangeType.Remove)
					if (CurrentAddItem == (object)e.Item && e.Item.State == ViewRowState.Detached)
						CurrentAddItem = null;
				base.OnSourceChanged(sender, e);
				// Under a sort, the changes of one read are placed one after another, while items whose
				// changes come later already have their new keys at their old places; so the read's
				// changed items are placed again once it has taken in all its changes.
				if (SortComparer != null && ShouldProcessSourceChanges)
				{
					(_changedInRead = _changedInRead ?? new List<ViewRow>()).Add(e.Item);
					if (_changedInRead.Count == 1)
						C1.LiveLinq.Threading.Trampoline.Current.Post(PlaceChangedAgain);
				}
			}
		}

		/// <summary>
		/// Runs as posted work after the read. When the read took in more than one change, its changed
		/// items still in the view (not the item under edit or the pending add item, which stay where
		/// they are) are taken out first and then put in again by the sort, among items in order.
		/// </summary>
		private void PlaceChangedAgain()
		{
			var changed = _changedInRead;
			_changedInRead = null;
			if (changed.Count < 2)
				return;
			var rows = changed.Distinct().Where(r => Items.Contains(r) && (object)r != CurrentEditItem && (object)r != CurrentAddItem).ToList();
			using (BindingHelper.PreserveCurrentItem(this))
			{
				foreach (var row in rows)
					Items.Remove(row);
				foreach (var row in rows)
					ProcessAdded(row, -1);
			}
		}

		protected override object GetPropertyValue(object item, string propertyName)
		{
			// Rows are brought up to date before any value is read for sorting or grouping.
			_rows.EnsureMaintained();
			var row = item as ViewRow;
			if (row != null)
			{
				var propertyDescriptor = row.EnhancedProperties[propertyName];
				// An unknown property name gives null instead of an exception.
				if (propertyDescriptor == null)
					return null;
				return row[(PropertyDescriptor)propertyDescriptor];
			}
			return base.GetPropertyValue(item, propertyName);
		}

		public Func<SortDescription, IComparer<ViewRow>> ComparerFactory { get; set; }

		protected override IComparer<ViewRow> CreateComparer(SortDescription sortDescription)
		{
			// A null factory, or a factory returning null, falls back to the base comparer.
			if (ComparerFactory != null)
			{
				var comparer = ComparerFactory(sortDescription);
				if (comparer != null)
					return comparer;
			}

			return base.CreateComparer(sortDescription);
		}

		public override bool CanAddNew
		{
			get { return _rows.AllowNew; }
		}

		public override object AddNew()
		{
			return (ViewRow)base.AddNew();
		}

		protected override void AddNewCore()
		{
			// Changes not yet taken in are applied first, so their Adds are not taken for the new row.
			// The flag is cleared in finally so that a failing CreateRow does not leave later Add
			// events treated as new rows.
			_rows.EnsureMaintained();
			_isAddingNew = true;
			try
			{
				CurrentAddItem = null;
				_rows.CreateRow();
			}
			finally
			{
				_isAddingNew = false;
			}
		}

		public override void CancelNew()
		{
			var currentRow = (ViewRow)CurrentAddItem;
			// A detached row is not deleted again; the pending add is cleared in either case.
			if (currentRow != null && currentRow.State != ViewRowState.Detached)
				currentRow.Delete();
			CurrentAddItem = null;
		}

		public override void CommitNew()
		{
			var currentRow = (ViewRow)CurrentAddItem;
			// The add ends before the edit, so the Modify of the commit re-sorts and re-filters the row.
			CurrentAddItem = null;
			if (currentRow != null)
				currentRow.EndEdit();
		}

		public override bool CanRemove
		{
			get
			{
				return _rows.AllowRemove;
			}
		}

		public override void RemoveAt(int index)
		{
			VerifyRefreshNotDeferred();

			// Removal goes through the row's Delete; the view is updated through the resulting
			// source change, not here. Changes not yet taken in are applied first, so the index
			// finds the row the caller sees.
			_rows.EnsureMaintained();
			Items[index].Delete();
		}

		private class CurrencyManager : C1.LiveLinq.CurrencyManager<ViewRow>
		{
			public CurrencyManager(IList<ViewRow> list)
				: base(list)
			{
			}

			public override bool MoveCurrentTo(object item)
			{
				var row = item as ViewRow;
				if (row == null)
					return MoveCurrentToPosition(-1);

				int index = _list.IndexOf(row);
				// If the row instance is not found, a row wrapping an equal value is used, so
				// currency survives rows being recreated for the same item.
				if (index < 0)
					index = _list.IndexOf(r => Equals(r.ValueInternal, row.ValueInternal));

				return MoveCurrentToPosition(index);
			}
		}

		protected override C1.LiveLinq.CurrencyManager<ViewRow> CreateCurrencyManager()
		{
			return new CurrencyManager(Items);
		}

		private bool _addedListener;

		public override ReadOnlyObservableCollection<object> Groups
		{
			get
			{
				if (!_addedListener)
				{
					// Grouping support is registered with the implementation only on first access
					// to Groups, and only once per view.
					_rows.Implementation.Listeners.EnsureRegistered("ICollectionView.Groups");
					_addedListener = true;
				}
				return base.Groups;
			}
		}

		public override void Clear()
		{
			VerifyRefreshNotDeferred();
			// Clearing is refused while an add or an edit is still pending.
			if (IsAddingNew || IsEditingItem)
				throw new InvalidOperationException();

			_rows.Implementation.Clear();
		}
	}
}
