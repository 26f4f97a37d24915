/*
 * Keeps the rows of a projection in a linked list in add order, plus a map from each item to the
 * list nodes of its rows, so a row is found and removed through its item without scanning all
 * rows. Rows have no positions, so every ordinal given out is -1 and incoming ordinals are
 * ignored. AddRow and RemoveRow update both structures together, so a node is in the map exactly
 * while it is in the linked list.
 */
using System;
using System.Collections.Generic;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Projection whose rows have no positions: rows are found by their items, and they are
	/// enumerated in the order they were added.
	/// </summary>
	internal sealed class DictionaryProjection<T, TRow> : ProjectionBase<T, TRow>
	{
		/// <summary>The rows of each item; an item that is in the source several times has several rows.</summary>
		private readonly Dictionary<T, List<LinkedListNode<TRow>>> _rowsOfItem = new Dictionary<T, List<LinkedListNode<TRow>>>();
		private readonly LinkedList<TRow> _rows = new LinkedList<TRow>();

		public DictionaryProjection(IObservableSource<T> source, Func<T, TRow> createRow, Func<TRow, T> getItem, bool attachLater)
			: base(source, createRow, getItem, attachLater)
		{
		}

		public override int Count
		{
			get { return _rows.Count; }
		}

		public override bool Contains(TRow row)
		{
			List<LinkedListNode<TRow>> nodes;
			// The row is looked up through its item, then compared by default equality with that
			// item's rows; a null row is never contained.
			return row != null && _rowsOfItem.TryGetValue(ItemOf(row), out nodes)
				&& nodes.Exists(n => EqualityComparer<TRow>.Default.Equals(n.Value, row));
		}

		public override IEnumerator<TRow> GetEnumerator()
		{
			return _rows.GetEnumerator();
		}

		protected override void ClearRows()
		{
			_rowsOfItem.Clear();
			_rows.Clear();
		}

		protected override void AppendRow(TRow row)
		{
			// Appended rows also go to the end of the list.
			AddRow(row, -1);
		}

		protected override int AddRow(TRow row, int sourceOrdinal)
		{
			var item = ItemOf(row);
			List<LinkedListNode<TRow>> nodes;
			if (!_rowsOfItem.TryGetValue(item, out nodes))
				_rowsOfItem.Add(item, nodes = new List<LinkedListNode<TRow>>(1));
			nodes.Add(_rows.AddLast(row));
			return -1;
		}

		protected override bool FindRow(T item, int sourceOrdinal, out TRow row, out int ordinal)
		{
			List<LinkedListNode<TRow>> nodes;
			ordinal = -1;
			var found = _rowsOfItem.TryGetValue(item, out nodes);
			// With several rows for the item, the first one added is returned.
			row = found ? nodes[0].Value : default(TRow);
			return found;
		}

		protected override IEnumerable<KeyValuePair<TRow, int>> FindRows(T item)
		{
			List<LinkedListNode<TRow>> nodes;
			// The node list is copied, so callers may remove rows while iterating.
			if (_rowsOfItem.TryGetValue(item, out nodes))
				foreach (var node in nodes.ToArray())
					yield return new KeyValuePair<TRow, int>(node.Value, -1);
		}

		protected override void RemoveRow(TRow row, int ordinal)
		{
			var item = ItemOf(row);
			// The indexer throws KeyNotFoundException when the item has no rows.
			var nodes = _rowsOfItem[item];
			var node = nodes.Find(n => EqualityComparer<TRow>.Default.Equals(n.Value, row));
			nodes.Remove(node);
			// The entry goes with its last node, so Contains and FindRow stop finding the item.
			if (nodes.Count == 0)
				_rowsOfItem.Remove(item);
			_rows.Remove(node);
		}
	}
}
