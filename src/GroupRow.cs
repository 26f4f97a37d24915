/*
 * Row of a grouping view that stands for one group: it links itself to its group implementation,
 * reads its key from it, and can push its source rows back to the groups their keys now select.
 */
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq.LiveViews;

internal class GroupRow<TSource, TKey, TElement> : ViewRow<GroupView<TKey, TElement>>
{
	internal bool IsDetached;
	public readonly IGroupRowView<TSource, TKey, TElement> Impl;

	public TKey Key
	{
		get { return Impl.Key; }
	}

	public bool MatchesKey(TKey key)
	{
		return EqualityComparer<TKey>.Default.Equals(key, Key);
	}

	internal GroupRow(IGroupRowView<TSource, TKey, TElement> impl, GroupViewBase2<TSource, TKey, TElement> view)
		: base(impl.Wrapper, view)
	{
		Impl = impl;
		Impl.GroupRow = this;
	}

	internal override ViewRow GetOriginalRow()
	{
		return null;
	}

	internal override void RefreshParentRows()
	{
		var view = OwnerView as GroupViewBase2<TSource, TKey, TElement>;
		if (view == null)
			return;

		// The element rows are mapped back to source rows and copied to a list first, because
		// MoveRow removes rows from this group while they are looped over; rows whose key still
		// matches stay put.
		int ordinal = view.IndexOf(this);
		var sourceRows = Impl.AsRowSequence()
			.Cast<ViewRow<TElement>>()
			.Select(elem => Impl.FindRow(elem))
			.ToList();
		foreach (ViewRow<TSource> row in sourceRows)
			view.MoveRow(row, this, ordinal);
	}
}
