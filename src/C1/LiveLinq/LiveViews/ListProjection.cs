/*
 * Keeps the projected rows in a list so that each row has a position, and exposes them as a
 * read-only IList whose writes throw. The base projection drives it: it fills the list through
 * AppendRow, and on each source change it calls AddRow, FindRow, FindRows or RemoveRow, then
 * reports the change with the position these return.
 */
using System;
using System.Collections.Generic;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Projection whose rows have positions. With the preserved order a new row goes where the
	/// source put its item; otherwise new rows go to the end.
	/// </summary>
	internal sealed class ListProjection<T, TRow> : ProjectionBase<T, TRow>, IList<TRow>
	{
		private readonly List<TRow> _rows = new List<TRow>();
		private readonly bool _followSourcePositions;

		public ListProjection(IObservableSource<T> source, Func<T, TRow> createRow, Func<TRow, T> getItem, OrderMode order)
			: this(source, createRow, getItem, order, false)
		{
		}

		public ListProjection(IObservableSource<T> source, Func<T, TRow> createRow, Func<TRow, T> getItem, OrderMode order, bool attachLater)
			: base(source, createRow, getItem, true)
		{
			// The base constructor is told to defer Attach, and Attach runs here instead, so this
			// flag is set before any source change can reach AddRow.
			_followSourcePositions = ReferenceEquals(order, OrderMode.Preserved);
			if (!attachLater)
				Attach();
		}

		public TRow this[int index]
		{
			get { return _rows[index]; }
		}

		TRow IList<TRow>.this[int index]
		{
			get { return _rows[index]; }
			set { throw new NotSupportedException(); }
		}

		public override int Count
		{
			get { return _rows.Count; }
		}

		public override bool Contains(TRow row)
		{
			return _rows.Contains(row);
		}

		public int IndexOf(TRow row)
		{
			return _rows.IndexOf(row);
		}

		public override IEnumerator<TRow> GetEnumerator()
		{
			return _rows.GetEnumerator();
		}

		public void CopyTo(TRow[] array, int arrayIndex)
		{
			_rows.CopyTo(array, arrayIndex);
		}

		bool ICollection<TRow>.IsReadOnly
		{
			get { return true; }
		}

		void IList<TRow>.Insert(int index, TRow item)
		{
			throw new NotSupportedException();
		}

		void IList<TRow>.RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		void ICollection<TRow>.Add(TRow item)
		{
			throw new NotSupportedException();
		}

		bool ICollection<TRow>.Remove(TRow item)
		{
			throw new NotSupportedException();
		}

		void ICollection<TRow>.Clear()
		{
			throw new NotSupportedException();
		}

		protected override void ClearRows()
		{
			_rows.Clear();
		}

		protected override void AppendRow(TRow row)
		{
			_rows.Add(row);
		}

		protected override int AddRow(TRow row, int sourceOrdinal)
		{
			// With 3 rows, source ordinal 3 inserts at the end and ordinal 1 inserts before the
			// second row. Ordinal 5 or -1, or any ordinal when order is not preserved, appends and
			// reports position Count - 1.
			if (_followSourcePositions && sourceOrdinal >= 0 && sourceOrdinal <= _rows.Count)
			{
				_rows.Insert(sourceOrdinal, row);
				return sourceOrdinal;
			}
			_rows.Add(row);
			return _rows.Count - 1;
		}

		protected override bool FindRow(T item, int sourceOrdinal, out TRow row, out int ordinal)
		{
			// The row at the source's position is checked first; only when it does not hold the
			// item is the list searched, which gives the first matching row.
			ordinal = sourceOrdinal >= 0 && sourceOrdinal < _rows.Count && HoldsItem(_rows[sourceOrdinal], item)
				? sourceOrdinal
				: _rows.FindIndex(r => HoldsItem(r, item));
			row = ordinal >= 0 ? _rows[ordinal] : default(TRow);
			return ordinal >= 0;
		}

		protected override IEnumerable<KeyValuePair<TRow, int>> FindRows(T item)
		{
			for (var ordinal = 0; ordinal < _rows.Count; ordinal++)
				if (HoldsItem(_rows[ordinal], item))
					yield return new KeyValuePair<TRow, int>(_rows[ordinal], ordinal);
		}

		protected override void RemoveRow(TRow row, int ordinal)
		{
			// The ordinal comes from FindRow, so it indexes this row in the list.
			_rows.RemoveAt(ordinal);
		}
	}
}
