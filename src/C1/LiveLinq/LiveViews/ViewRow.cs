using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using C1.LiveLinq.Utils;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// A row of a live view: holds one item of the view's result, belongs to the view that made it
	/// and can be pinned while it is edited.
	/// </summary>
	public abstract class ViewRow : INotifyPropertyChanged
	{
		private ViewRowState _state;
		private PendingRowAdd _pendingAdd;
		private int _pinCount;
		private readonly RowPinningState _pinningState = new RowPinningState(false);

		/// <summary>Count of open maintenance and source-change scopes; item changes are not reported while it is above zero.</summary>
		internal int cfh;

		internal ViewRow(ViewImpl view)
		{
			OwnerView = view;
		}

		/// <summary>Occurs when the row's item is replaced or modified.</summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>Raised when the row leaves its view.</summary>
		internal event EventHandler b;

		/// <summary>The view that owns this row.</summary>
		internal ViewImpl OwnerView { get; }

		/// <summary>Row properties of the owning view.</summary>
		public ViewRowPropertyDescriptorCollection Properties { get { return OwnerView.Properties; } }

		/// <summary>Item properties of the owning view.</summary>
		internal PropertyDescriptorCollection EnhancedProperties { get { return OwnerView.ItemProperties; } }

		internal abstract object ValueInternal { get; }

		/// <summary>The item of the row.</summary>
		public object Value { get { return ValueInternal; } }

		/// <summary>The item the row was made from (the item of the first argument).</summary>
		internal virtual object BoxedValue { get { return ValueInternal; } }

		/// <summary>The item of the second argument the row was made from, if any.</summary>
		internal virtual object RowItem { get { return null; } }

		/// <summary>The second argument of the function that made the row's item.</summary>
		internal virtual object SourceItem { get { return RowItem; } }

		/// <summary>The item of the first argument row the row was made from.</summary>
		internal virtual object LeftValue { get { return BoxedValue; } }

		/// <summary>The item of the second argument row the row was made from.</summary>
		internal virtual object RightValue { get { return SourceItem; } }

		/// <summary>Gets or sets the value of a property of the row's item.</summary>
		public object this[PropertyDescriptor property]
		{
			get { return ItemDescriptor(property).GetValue(ValueInternal); }
			set
			{
				// A row property carries the updater that writes the value back to the source the
				// row was made from.
				var updatable = property as IUpdatableProperty;
				if (updatable != null && updatable.Updater != null)
					updatable.Updater.SetValue(this, value);
				else
					ItemDescriptor(property).SetValue(ValueInternal, value);
			}
		}

		/// <summary>Gets or sets the value of the row property of that name.</summary>
		public object this[string propertyName]
		{
			get { return this[Properties[propertyName]]; }
			set { this[Properties[propertyName]] = value; }
		}

		private static PropertyDescriptor ItemDescriptor(PropertyDescriptor property)
		{
			var updatable = property as IUpdatableProperty;
			return updatable != null ? updatable.Descriptor : property;
		}

		#region State

		/// <summary>The life state of the row.</summary>
		public ViewRowState State
		{
			get { return _pendingAdd != null && _state != ViewRowState.Detached ? ViewRowState.New : _state; }
		}

		internal bool IsDetached { get { return _state == ViewRowState.Detached; } }

		/// <summary>True for a row added with AddNew and not committed yet: each change of it is reported at once.</summary>
		internal bool at_ { get { return State == ViewRowState.New; } }

		/// <summary>True while the row's leaving is being announced.</summary>
		internal bool IsDetaching { get; private set; }

		/// <summary>Marks the row as attached to its view.</summary>
		internal void a()
		{
			_state = ViewRowState.Attached;
		}

		/// <summary>Detaches the row from its view and tells the row's holders.</summary>
		internal void d()
		{
			if (_state == ViewRowState.Detached)
				return;
			_state = ViewRowState.Detached;
			IsDetaching = true;
			try
			{
				var handler = b;
				if (handler != null)
					handler(this, EventArgs.Empty);
			}
			finally
			{
				IsDetaching = false;
			}
		}

		internal virtual void NotifyRemoved()
		{
			d();
		}

		internal void SetState(PendingRowAdd state)
		{
			_pendingAdd = state;
		}

		#endregion

		#region Primary rows

		/// <summary>True for the row that stands for the item an AddNew created.</summary>
		internal bool IsPrimary { get; private set; }

		internal void MarkPrimaryUnchecked()
		{
			IsPrimary = true;
		}

		/// <summary>The row of the update target this row was made from, or this row.</summary>
		internal ViewRow DirectPrimary
		{
			get { return GetSourceRow() ?? this; }
		}

		/// <summary>The row of the source view this row was made from; null when there is none.</summary>
		internal virtual ViewRow GetSourceRow()
		{
			return null;
		}

		/// <summary>The row of the first view of the chain this row comes from.</summary>
		internal virtual ViewRow GetOriginalRow()
		{
			var source = GetSourceRow();
			return source == null || ReferenceEquals(source, this) ? this : source.GetOriginalRow();
		}

		/// <summary>The rows of the argument views this row was made from.</summary>
		internal virtual IEnumerable<ViewRow> EnumerateRows()
		{
			var source = GetSourceRow();
			if (source != null)
				yield return source;
		}

		/// <summary>The row that holds the data of this row.</summary>
		internal virtual ViewRow bd()
		{
			return this;
		}

		internal virtual bool MatchesRow(ViewRow row)
		{
			return ReferenceEquals(this, row);
		}

		/// <summary>Lets the rows above this row in a grouping find their places again.</summary>
		internal virtual void RefreshParentRows()
		{
		}

		#endregion

		#region Pinning

		/// <summary>
		/// Keeps the row in its view while it is edited: until the returned object is disposed the
		/// row stays where it is, and its changes are reported when the last pin goes.
		/// </summary>
		public IDisposable Pin()
		{
			_pinCount++;
			if (_pinCount == 1)
			{
				_pinningState.KeepMembership = true;
				bx();
			}
			var released = false;
			return Disposable.Create(() =>
			{
				if (released)
					return;
				released = true;
				if (--_pinCount == 0)
				{
					_pinningState.KeepMembership = false;
					by();
				}
			});
		}

		internal bool IsPinned { get { return _pinCount > 0; } }

		internal RowPinningState PinningState { get { return _pinningState; } }

		/// <summary>Called when the first pin is taken.</summary>
		internal virtual void bx()
		{
		}

		/// <summary>Called when the last pin is released.</summary>
		internal virtual void by()
		{
			OwnerView.OnRowUnpinning(this);
		}

		/// <summary>Scope inside which the source rows of this row change.</summary>
		internal IDisposable n()
		{
			cfh++;
			return Disposable.Create(() => cfh--);
		}

		#endregion

		#region Editing

		/// <summary>Deletes the row's item from the source of the view.</summary>
		public virtual void Delete()
		{
			if (_pendingAdd != null)
			{
				CancelEdit();
				return;
			}
			OwnerView.Delete(this);
		}

		/// <summary>Commits a row added with AddNew.</summary>
		public virtual void EndEdit()
		{
			var pending = _pendingAdd;
			if (pending != null)
				pending.Commit();
		}

		/// <summary>Cancels a row added with AddNew.</summary>
		public virtual void CancelEdit()
		{
			var pending = _pendingAdd;
			if (pending != null)
				pending.Cancel();
		}

		/// <summary>The commit and cancel actions of a row added with AddNew and not committed yet.</summary>
		internal sealed class PendingRowAdd
		{
			private readonly ViewRow _row;
			private readonly Action _commit;
			private readonly Action _cancel;
			/// <summary>
			/// The pending state pins the row and the rows it was made from (AddNew drops its own pins
			/// once the state holds the row), so the new row stays in every view of the chain, filters
			/// or not, until it is committed or cancelled; releasing the pins then lets the views place
			/// it again.
			/// </summary>
			private readonly List<IDisposable> _pins = new List<IDisposable>();

			internal PendingRowAdd(ViewRow row, Action commit, Action cancel)
			{
				_row = row;
				_commit = commit;
				_cancel = cancel;
				while (row != null)
				{
					_pins.Add(row.Pin());
					var source = row.GetSourceRow();
					row = ReferenceEquals(source, row) ? null : source;
				}
			}

			/// <summary>Ends the pending state of the row, then commits the new item.</summary>
			internal void Commit()
			{
				_row.SetState(null);
				if (_commit != null)
					_commit();
				Unpin();
			}

			/// <summary>Ends the pending state of the row, then cancels the new item.</summary>
			internal void Cancel()
			{
				_row.SetState(null);
				if (_cancel != null)
					_cancel();
				Unpin();
			}

			/// <summary>
			/// The top row is released first, so the change its source row then reports reaches
			/// views that no longer hold the row pinned.
			/// </summary>
			private void Unpin()
			{
				foreach (var pin in _pins)
					pin.Dispose();
			}
		}

		#endregion

		internal void RaisePropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		public override string ToString()
		{
			var value = ValueInternal;
			return value == null ? string.Empty : value.ToString();
		}
	}

	/// <summary>
	/// A row of a live view whose items are of type <typeparamref name="T"/>.
	/// </summary>
	public abstract class ViewRow<T> : ViewRow
	{
		/// <summary>The <see cref="Item"/> property (the indexers of the base class are named Item too).</summary>
		internal static readonly PropertyInfo j = typeof(ViewRow<T>).GetProperty("Item", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

		/// <summary>The parameter of a row lambda.</summary>
		internal static readonly ParameterExpression IndexingFunction = Expression.Parameter(typeof(ViewRow<T>), "row");

		/// <summary>The item of the row of <see cref="IndexingFunction"/>.</summary>
		internal static readonly Expression IndexingExpression = Expression.Property(IndexingFunction, j);

		private T _item;

		internal ViewRow(T item, ViewImpl view)
			: base(view)
		{
			_item = item;
			AttachToItem();
		}

		/// <summary>The item of the row.</summary>
		public T Item
		{
			get { return _item; }
			internal set
			{
				_item = value;
				AttachToItem();
			}
		}

		/// <summary>
		/// An enhanced item reads and writes its values through its row: the helper it exposes as a
		/// property is told of the row.
		/// </summary>
		private void AttachToItem()
		{
			if (!(_item is IViewRowItem))
				return;
			foreach (var property in _item.GetType().GetProperties())
				if (property.PropertyType == typeof(ViewItemEnhancementHelper))
					((ViewItemEnhancementHelper)property.GetValue(_item, null)).Row = this;
		}

		internal override object ValueInternal { get { return _item; } }

		/// <summary>Tells whether the row holds that item.</summary>
		public bool ValueEquals(T item)
		{
			return EqualityComparer<T>.Default.Equals(_item, item);
		}

		internal void OnPropertyChanged(RowChange<T> change)
		{
			RaisePropertyChanged(change.Type == RowChangeType.Replace ? "Value" : string.Empty);
		}
	}
}
