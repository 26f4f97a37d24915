/*
 * Keeps a grouping's groups in a list in the order their keys are first met, finding a group by
 * key or by its view with a linear scan that first tries a remembered index. A rebuild walks the
 * source view, assigns each source row to the group for its key, creating groups as needed, and
 * records the pair in RowGroupMap. While SuspendCount is nonzero, a rebuild keeps the existing
 * group objects, resets their rows and marks them detached, then refreshes every group still
 * marked detached after refilling.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Expressions;

/// <summary>
/// Grouping that keeps its groups in a list
/// </summary>
internal sealed class ListGroupView<TSource, TGroupKey, TItem> : GroupViewBase2<TSource, TGroupKey, TItem>
{
	#region Index storage
	private List<GroupRow<TSource, TGroupKey, TItem>> AllGroups;

	/// <summary>
	/// Last index found or changed, tried first by lookups; reset to -1 on rebuild.
	/// </summary>
	private int IntermediateGroupIndex;
	#endregion

	public ListGroupView(UnaryViewArguments<TSource> source, Function<TSource, TGroupKey> keyFn, UnaryTransformation<TSource, TItem> transformation)
		: base(source, keyFn, transformation)
	{
	}

	protected override void Initialize()
	{
		this.AllGroups = new List<GroupRow<TSource, TGroupKey, TItem>>();
		
		base.Initialize();
	}

	protected override GroupViewBase2<TSource, TGroupKey, TItem> Clone(UnaryViewArguments<TSource> args, Function<TSource, TGroupKey> keyFn)
	{
		return new ListGroupView<TSource, TGroupKey, TItem>(args, keyFn, Transform.Clone());
	}

	#region logical operator
	public override ViewType Type
	{
		get { return ViewType.List; }
	}
	#endregion 

	protected override void RebuildCore()
	{
		this.IntermediateGroupIndex = -1;
		if (SuspendCount == 0)
		{
			AllGroups.Clear();
		}
		else
		{
			foreach (GroupRow<TSource, TGroupKey, TItem> group in AllGroups)
			{
				group.IsDetached = true;
				group.Impl.Reset();
			}
		}

		RowGroupMap.Clear();
		foreach (ViewRow<TSource> sourceRow in Source.View)
		{
			TGroupKey key = GetRowKey(sourceRow);
			GroupRow<TSource, TGroupKey, TItem> group = GetRow(key, true, false);
			// Row add events are raised only when no suspension is active.
			group.Impl.ApplyAdd(sourceRow, SuspendCount == 0);
			RowGroupMap.Add(sourceRow, group);
		}

		foreach (GroupRow<TSource, TGroupKey, TItem> group in AllGroups)
		{
			if (group.IsDetached)
			{
				group.Impl.Refresh();
				group.IsDetached = false;
			}
		}
	}

	protected override IEnumerator<ViewRow<GroupView<TGroupKey, TItem>>> GetEnumeratorCore()
	{
		foreach (GroupRow<TSource, TGroupKey, TItem> row in this.AllGroups)
		{
			yield return row;
		}
	}

	protected override void ResolveOrdinal(GroupRow<TSource, TGroupKey, TItem> keyRow, ref int ordinal)
	{
		// Without item ordinals nothing is changed; otherwise the hint is checked and then
		// searched outward. Example with 6 groups and hint 3: checks 3, then 2 and 4, 1 and 5,
		// then 0; a hint outside the list falls back to IndexOf, and a group not found gives -1.
		if (!_provideItemOrdinals)
			return;

		if (this.AllGroups.Count == 0)
		{
			ordinal = -1;
			return;
		}

		if (ordinal < 0 || ordinal >= AllGroups.Count)
		{
			ordinal = IndexOf((ViewRow<GroupView<TGroupKey, TItem>>)keyRow);
			return;
		}

		if (AllGroups[ordinal] == keyRow)
			return;

		// search outwards from the expected position
		for (int before = ordinal - 1, after = ordinal + 1; before >= 0 || after < AllGroups.Count; before--, after++)
		{
			if (before >= 0 && AllGroups[before] == keyRow)
			{
				ordinal = before;
				return;
			}
			if (after < AllGroups.Count && AllGroups[after] == keyRow)
			{
				ordinal = after;
				return;
			}
		}

		ordinal = -1;
	}

	private int IndexOfKey(TGroupKey key)
	{
		EqualityComparer<TGroupKey> comparer = EqualityComparer<TGroupKey>.Default;
		// Keys are compared with the default comparer for the key type; a successful scan stores
		// the found index as the new hint.
		if (this.IntermediateGroupIndex >= 0 && IntermediateGroupIndex < this.AllGroups.Count
			&& comparer.Equals(key, this.AllGroups[IntermediateGroupIndex].Key))
			return this.IntermediateGroupIndex;

		for (int i = 0; i < this.AllGroups.Count; i++)
		{
			if (comparer.Equals(this.AllGroups[i].Key, key))
				return this.IntermediateGroupIndex = i;
		}

		return -1;
	}

	public override int IndexOf(GroupView<TGroupKey, TItem> groupingView)
	{
		if (groupingView == null)
			return -1;

		if (this.IntermediateGroupIndex >= 0 && IntermediateGroupIndex < this.AllGroups.Count
			&& groupingView == this.AllGroups[IntermediateGroupIndex].Item)
			return this.IntermediateGroupIndex;

		for (int i = 0; i < this.AllGroups.Count; i++)
		{
			if (groupingView == this.AllGroups[i].Item)
				return this.IntermediateGroupIndex = i;
		}

		return -1;
	}

	/// <summary>
	/// Retrieves a group for the given key, or creates a new one, if it does not exist already
	/// </summary>
	protected override GroupRow<TSource, TGroupKey, TItem> GetRow(TGroupKey key, bool create, bool raiseEvents, out int ordinal)
	{
		ordinal = this.IndexOfKey(key);
		GroupRow<TSource, TGroupKey, TItem> res;

		if (ordinal != -1)
		{
			res = AllGroups[ordinal];
		}
		else
		{
			// A missing key appends a new group, so its ordinal is the previous count; the Add
			// event is raised only when requested.
			ordinal = AllGroups.Count;

			res = CreateGroupRow(key);

			AllGroups.Add(res);
			if (raiseEvents)
				this.OnChanged((ViewRow<GroupView<TGroupKey, TItem>>)res, RowChangeType.Add, ordinal);
		}
		return res;
	}

	/// <summary>
	/// Implementation part: removes the given group
	/// </summary>
	protected override bool RemoveRow(GroupRow<TSource, TGroupKey, TItem> keyRow, int ordinal)
	{
		Trace.WriteLineIf(TraceEnabled, "Removing: " + keyRow);

		IGroupRowView<TSource, TGroupKey, TItem> groupAccess = keyRow.Impl;

		// A group already marked dirty is not removed again and false is returned; otherwise a -1
		// ordinal is looked up, the group is removed and marked dirty, and the Remove event
		// carries its former position.
		if (groupAccess.IsDirty)
			return false;

		if (ordinal == -1)
			ordinal = IndexOf((ViewRow<GroupView<TGroupKey, TItem>>)keyRow);

		AllGroups.RemoveAt(ordinal);

		groupAccess.IsDirty = true;

		OnChanged((ViewRow<GroupView<TGroupKey, TItem>>)keyRow, RowChangeType.Remove, ordinal);
		return true;
	}

	protected override int GetCount()
	{
		return AllGroups.Count;
	}

	public override ViewRow<GroupView<TGroupKey, TItem>> this[int ordinal]
	{
		get
		{
			return AllGroups[ordinal];
		}
	}

	internal override void OnChanged(RowChange<GroupView<TGroupKey, TItem>> change)
	{
		// Every change with a known ordinal moves the lookup hint there, so following lookups
		// start near the last change.
		if (change.Ordinal != -1)
			IntermediateGroupIndex = change.Ordinal;

		base.OnChanged(change);
	}
}
