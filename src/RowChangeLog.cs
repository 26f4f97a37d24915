/*
 * Keeps at most one pending change per view row: its type, info, pinning and an optional earlier
 * modification. Track uses Dictionary.Add, so tracking the same row twice throws
 * ArgumentException. GetModification rebuilds a RowModification from a Modify or Replace entry,
 * and TryGetRemoval reports a Remove. GetPastChanges expands entries into PastRowChange values
 * with ordinal -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using C1.LiveLinq.LiveViews;

[SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation")]
internal class RowChangeLog<T> : Dictionary<ViewRow<T>, RowChangeLog<T>.PendingRowState>
{
	internal class PendingRowState
	{
		public RowChangeType ChangeType;
		public object info;
		/// <summary>
		/// Neither the constructor nor Track assigns this; it is read by TryGetRemoval and
		/// GetPastChanges.
		/// </summary>
		internal RowModification modification;
		public T TypedInfo { get { return (T)this.info; } }
		public RowPinningState pinning;
		public PendingRowState(RowChangeType changeType, object info, RowPinningState pinning)
		{
			this.ChangeType = changeType;
			this.info = info;
			this.pinning = pinning;
		}
	}

	public void Track(ViewRow<T> row, RowChangeType type, object info, RowPinningState pinning)
	{
		this.Add(row, new PendingRowState(type, info, pinning));
	}

	public bool HasChange(ViewRow<T> row, RowChangeType type)
	{
		PendingRowState state;
		return TryGetValue(row, out state) && state.ChangeType == type;
	}

	public RowModification GetModification(ViewRow<T> row)
	{
		PendingRowState state;
		// A new RowModification is built on each call; its isModify is true for Modify and false
		// for Replace.
		return !TryGetValue(row, out state)
			? null
			: state.ChangeType == RowChangeType.Modify || state.ChangeType == RowChangeType.Replace
				? new RowModification(state.ChangeType == RowChangeType.Modify, state.info)
				: null;
	}

	public bool IsAdded(ViewRow<T> row)
	{
		return HasChange(row, RowChangeType.Add);
	}

	public bool TryGetRemoval(ViewRow<T> row, out RowModification modification)
	{
		modification = null;
		PendingRowState state;
		if (!TryGetValue(row, out state))
			return false;

		// The stored modification is handed out even when the entry is not a Remove and the method
		// returns false.
		modification = state.modification;
		return state.ChangeType == RowChangeType.Remove;
	}

	public KeyValuePair<ViewRow<T>, PendingRowState>[] ToArray()
	{
		KeyValuePair<ViewRow<T>, PendingRowState>[] array = new KeyValuePair<ViewRow<T>, PendingRowState>[this.Count];
		((ICollection<KeyValuePair<ViewRow<T>, PendingRowState>>)this).CopyTo(array, 0);
		return array;
	}

	internal IEnumerable<string> GetChangeDescriptions()
	{
		foreach (var change in this.GetPastChanges())
			yield return change.ToString();
	}

	internal IEnumerable<PastRowChange<T>> GetPastChanges()
	{
		foreach (var item in this)
		{
			var change = new PastRowChange<T>(item.Key, item.Value.ChangeType, -1, item.Value.info, item.Value.pinning);
			var modification = item.Value.modification;
			if (modification == null)
				yield return change;
			else
			{
				var row = change.Row;
				var op = modification.isModify ? RowChangeType.Modify : RowChangeType.Replace;
				// The earlier edit comes before the tracked change, e.g. a Remove entry holding a
				// Replace modification yields Replace, then Remove.
				yield return new PastRowChange<T>(row, op, -1, modification.payload, change.Pinning);
				yield return change;
			}
		}
	}
}
