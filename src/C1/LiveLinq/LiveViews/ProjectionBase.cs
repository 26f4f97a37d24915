using System;
using System.Collections;
using System.Collections.Generic;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Keeps one row of type <typeparamref name="TRow"/> for each item of an observable source and
	/// raises a change of the rows for each change of the source. Edits (add, remove, clear) are
	/// written to the source, whose change notices then update the rows.
	/// </summary>
	internal abstract class ProjectionBase<T, TRow> : IEnumerable<TRow>
	{
		protected readonly IObservableSource<T> Source;
		private readonly Func<T, TRow> _createRow;
		private readonly Func<TRow, T> _getItem;
		private bool _attached;

		protected ProjectionBase(IObservableSource<T> source, Func<T, TRow> createRow, Func<TRow, T> getItem, bool attachLater)
		{
			Source = source;
			_createRow = createRow;
			_getItem = getItem;
			RaiseEvents = true;
			if (!attachLater)
				Attach();
		}

		/// <summary>Occurs after the rows changed.</summary>
		public event EventHandler<SourceChangeEventArgs<TRow>> Changed;

		/// <summary>When false, the rows follow the source without raising <see cref="Changed"/>.</summary>
		public bool RaiseEvents { get; set; }

		public abstract int Count { get; }

		public abstract bool Contains(TRow row);

		public abstract IEnumerator<TRow> GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>Builds the rows from the source and starts following its changes; does nothing the second time.</summary>
		public void Attach()
		{
			if (_attached)
				return;
			_attached = true;
			Source.Changed += OnSourceChanged;
			Fill();
		}

		/// <summary>Builds all rows anew from the source.</summary>
		public void Reset()
		{
			ClearRows();
			Fill();
			Raise(SourceChangeEventArgs<TRow>.Reset);
		}

		public void EnableItemOrdinals()
		{
			Source.EnableItemOrdinals();
		}

		/// <summary>True when the source cannot be changed through this projection.</summary>
		public bool IsReadOnly
		{
			get
			{
				var collection = Source as ICollection<T>;
				if (collection != null)
					return collection.IsReadOnly;
				var list = Source as IList;
				return list == null || list.IsReadOnly || list.IsFixedSize;
			}
		}

		/// <summary>Adds an item to the source.</summary>
		public void AddSource(T item)
		{
			var collection = Source as ICollection<T>;
			if (collection != null)
				collection.Add(item);
			else
				((IList)Source).Add(item);
		}

		/// <summary>Removes the item of a row from the source.</summary>
		public void Remove(TRow row)
		{
			var item = _getItem(row);
			var collection = Source as ICollection<T>;
			if (collection != null)
				collection.Remove(item);
			else
				((IList)Source).Remove(item);
		}

		/// <summary>Removes all items from the source.</summary>
		public void Clear()
		{
			var collection = Source as ICollection<T>;
			if (collection != null)
				collection.Clear();
			else
				((IList)Source).Clear();
		}

		protected TRow CreateRow(T item)
		{
			return _createRow(item);
		}

		protected T ItemOf(TRow row)
		{
			return _getItem(row);
		}

		protected bool HoldsItem(TRow row, T item)
		{
			return EqualityComparer<T>.Default.Equals(_getItem(row), item);
		}

		private void Fill()
		{
			foreach (var item in Source)
				AppendRow(CreateRow(item));
		}

		protected abstract void ClearRows();

		protected abstract void AppendRow(TRow row);

		/// <summary>Adds a row for a new item; returns the row's position, or -1.</summary>
		protected abstract int AddRow(TRow row, int sourceOrdinal);

		/// <summary>Finds the row of an item; returns false when there is none.</summary>
		protected abstract bool FindRow(T item, int sourceOrdinal, out TRow row, out int ordinal);

		/// <summary>Finds every row of an item with its position (-1 when rows have none); an item can be in the source several times.</summary>
		protected abstract IEnumerable<KeyValuePair<TRow, int>> FindRows(T item);

		/// <summary>Removes a row found by <see cref="FindRow"/>.</summary>
		protected abstract void RemoveRow(TRow row, int ordinal);

		private void OnSourceChanged(object sender, SourceChangeEventArgs<T> e)
		{
			TRow row;
			int ordinal;
			switch (e.ChangeType)
			{
				case SourceChangeType.Add:
					row = CreateRow(e.Item);
					ordinal = AddRow(row, e.Ordinal);
					Raise(new SourceChangeEventArgs<TRow>(row, SourceChangeType.Add, ordinal));
					break;
				case SourceChangeType.Remove:
					if (!FindRow(e.Item, e.Ordinal, out row, out ordinal))
						return;
					RemoveRow(row, ordinal);
					Raise(new SourceChangeEventArgs<TRow>(row, SourceChangeType.Remove, ordinal));
					break;
				case SourceChangeType.Modify:
					foreach (var found in FindRows(e.Item))
						Raise(new SourceChangeEventArgs<TRow>(found.Key, SourceChangeType.Modify, found.Value));
					break;
				case SourceChangeType.Reset:
					Reset();
					break;
			}
		}

		private void Raise(SourceChangeEventArgs<TRow> e)
		{
			var handler = Changed;
			if (RaiseEvents && handler != null)
				handler(this, e);
		}
	}
}
