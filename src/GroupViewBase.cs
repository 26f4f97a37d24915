/*
 * Base for the view of a single group inside a grouping: it holds the group key, a
 * change-notifying list of its rows and the grouping that owns it. Property descriptors,
 * maintenance, rebuilds, initialization and listener tracking are delegated to the grouping, which
 * in turn feeds rows in through ApplyAdd, ApplyRemove, ApplyModify and Reset. Edits go to the
 * source view: new items are added there and then receive the group key, and deletes run through
 * DoAtomic so a GroupViewBase2 grouping is maintained once after the whole operation. Subclasses
 * decide how a row wraps a source row and how it is found again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using System.Collections;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// Base implementation for the views of single groups
/// </summary>
internal abstract class GroupViewBase<TSource, TGroupKey, TItem, TRow> : ViewImpl<TItem>, IGroupRowView<TSource, TGroupKey, TItem>, IGrouping<TGroupKey, ViewRow<TItem>>, IViewCounter
	where TRow : ViewRow<TItem>
{
	private ViewRow<GroupView<TGroupKey, TItem>> groupRow;
	/// <summary>
	/// The sink reports every change through OnChanged, so adding, removing or clearing rows here
	/// notifies listeners of this group view.
	/// </summary>
	protected readonly RowChangeSink<TRow, TItem> rows;
	private bool isLoaded;
	protected int ordinal;
	internal readonly IUnaryViewCore<TSource, TGroupKey, TItem> grouping;
	/// <summary>
	/// Exposed as IGroupRowView.IsDirty; the list grouping sets it when it removes the group and
	/// refuses to remove a group that already has it set.
	/// </summary>
	internal bool isDetached;
	private readonly TGroupKey key;

	protected abstract TRow CreateRow(ViewRow<TSource> row);

	protected abstract ViewRow<TSource> FindRow(TRow row);

	public abstract int IndexOf(ViewRow<TSource> row);

	public abstract void ApplyModify(ViewRow<TSource> row, bool silent, TSource originalItem);

	protected abstract TItem CreateNewRow();

	public ViewRow<GroupView<TGroupKey, TItem>> GroupRow
	{
		get { return groupRow; }
		set { groupRow = value; }
	}

	#region Logical Operator overloads
	protected override ViewFrontEnd<TItem> CreateFrontEnd()
	{
		return new GroupFrontEnd<TSource, TGroupKey, TItem>(this);
	}

	public override View<TItem> CreateWrapper()
	{
		return new GroupView<TGroupKey, TItem>(this);
	}

	public new GroupView<TGroupKey, TItem> Wrapper
	{
		get { return (GroupView<TGroupKey, TItem>)base.Wrapper; }
	}
	#endregion

	public bool IsLoaded
	{
		get { return isLoaded; }
		set { isLoaded = value; }
	}

	public override ViewType Type
	{
		get { return ViewType.List; }
	}

	public override bool SupportsItemOrdinals
	{
		get
		{
			return true;
		}
	}

	#region Clone-related overloads

	// Do not actually clone to speed up maintenance. 
	internal override ViewImpl<TItem> Clone(bool enableNotifying)
	{
		return null;
	}
	#endregion

	protected ViewImpl<TSource> SourceView { get { return grouping.Source.View; } }

	#region logical operator
	public override OperatorType OpType
	{
		get { return OperatorType.Relation; }
	}
	#endregion

	#region Maintenance
	internal override bool CanMaintainView(ViewImpl changedView, ViewImpl notifiedView)
	{
		return changedView == this || notifiedView == this;
	}

	ViewImpl IViewCounter.OwnerView
	{
		get { return grouping as ViewImpl; }
	}

	/// <summary>
	/// Use the parent's row properties.
	/// </summary>
	protected override ViewRowPropertyDescriptorCollection CreateRowPropertyCollection()
	{
		return grouping.RowProperties;
	}

	/// <summary>
	/// Use the parent's item properties.
	/// </summary>
	protected override PropertyDescriptorCollection CreateItemPropertyCollection()
	{
		return grouping.Descriptors;
	}

	/// <summary>
	/// Grouping view and groupfunction share the item and row collection, so they can claim the availability of deleted state 
	/// as soon as the group function supports that (otherwise listeners will break down as they expect to have the deleted
	/// flag -> they will not be allowed to add anything to a view)
	/// </summary>
	public override bool IsDeletedStateAvailable
	{
		get
		{
			return grouping.IsDeletedStateAvailable;
		}
	}
	#endregion

	bool IGroupRowView<TSource, TGroupKey, TItem>.IsDirty
	{
		get { return isDetached; }
		set { isDetached = value; }
	}

	public TGroupKey Key
	{
		get { return key; }
	}

	protected GroupViewBase(
			IUnaryViewCore<TSource, TGroupKey, TItem> grouping,
			TGroupKey key) : base(false)
	{
		this.grouping = grouping;
		this.key = key;
		this.rows = new RowChangeSink<TRow, TItem>(OnChanged);
	}

	public virtual IEnumerable<ViewRow<TSource>> Rows
	{
		get
		{
			using (var enumerator = rows.GetListEnumerator())
			{
				while (enumerator.MoveNext())
				{
					yield return FindRow(enumerator.Current);
				}
			}
		}
	}

	#region IMaintainableView Members

	protected override IEnumerable<TItem> CreateQuery()
	{
		// Computes the group's items straight from the source: each source item whose key from
		// grouping.CreateRow22 equals this group's key under the default comparer is kept and then
		// passed through the grouping's transformation.
		return grouping.Source.View.AsItems()
			.Where(x => System.Collections.Generic.EqualityComparer<TGroupKey>.Default.Equals(grouping.CreateRow22(x), Key))
			.Select(grouping.Transform.AsDelegate());
	}

	protected override Tuple<ListenerTracker, IDisposable> CreateListenerTracker()
	{
		ListenerTracker tracker = new ListenerTracker();
		// The new tracker is subscribed to the grouping's tracker, and that subscription is
		// returned as the disposable, so disposing it ends the link.
		return Tuple.Create<ListenerTracker, IDisposable>(tracker, grouping.Tracker.Subscribe(tracker));
	}

	public override bool Maintain(bool forceRebuild = false)
	{
		return grouping.Maintain(forceRebuild);
	}

	internal override bool MaintainFromLogs()
	{
		return false;
	}


	protected override void RebuildCore()
	{
		// nothing to do, since it's just a reference to the parent...
	}

	public override void RebuildRecursive()
	{
		grouping.RebuildRecursive();
	}

	public override void Rebuild()
	{
		grouping.Rebuild();
	}

	public override bool EnsureInitialized(bool forEnumeration)
	{
		// The grouping is initialized first with the caller's flag; this view's own initialization
		// then always runs with false.
		grouping.EnsureInitialized(forEnumeration);
		return base.EnsureInitialized(false);
	}

	#endregion

	protected override int GetCount()
	{
		return rows.Count;
	}

	public override ViewRow<TItem> this[int ordinal]
	{
		get
		{
			return rows[ordinal];
		}
	}

	protected TItem GetValue(ViewRow<TSource> row)
	{
		return Transform(row.Item);
	}

	protected TItem Transform(TSource item)
	{
		return grouping.Transform.Transform(item);
	}

	internal bool HasInverse
	{
		get { return grouping.Transform.InvertedFunc != null; }
	}

	protected TSource Invert(TItem item)
	{
		return grouping.Transform.InvertedFunc(item);
	}

	protected bool IsIdentity
	{
		get { return grouping.Transform.IsIdentityTransformation; }
	}

	ViewRow<TSource> IGroupRowView<TSource, TGroupKey, TItem>.FindRow(ViewRow<TItem> row)
	{
		return FindRow((TRow)row);
	}

	#region Maintenance

	public void ApplyAdd(ViewRow<TSource> detailRow, bool raiseEvents)
	{
		// Adding is rejected while IsLoaded is true, with an exception message formatted with the
		// group key.
		if (IsLoaded)
			throw new InvalidOperationException(StringExtensions.InvariantFormat(EMLiveViews.GroupingView_GroupIsRemoving, Key));

		rows.AddItem(CreateRow(detailRow), raiseEvents);
	}

	public bool ApplyRemove(ViewRow<TSource> detailRow, TSource newItem)
	{
		// Returns false and changes nothing when the source row is not in this group; otherwise
		// the row at its position goes through ReplaceAt, whose base version just removes it and
		// ignores newItem.
		int ordinal = IndexOf(detailRow);

		if (ordinal == -1)
			return false;

		ReplaceAt(ordinal, newItem);
		return true;
	}

	protected virtual void ReplaceAt(int ordinal, TSource newItem)
	{
		rows.RemoveAt(ordinal);
	}

	public void Reset()
	{
		rows.ClearWithNotify(false);
	}

	public void Refresh()
	{
		// for DataView, we always need to fire change, to let them refresh their caches...
		OnChanged((ViewRow<TItem>)null, RowChangeType.Reset);
	}

	#endregion

	public bool ContainsRow(ViewRow<TSource> groupViewRow)
	{
		return IndexOf(groupViewRow) != -1;
	}

	public override Func<TItem> CreateNewItem
	{
		get
		{
			if (SourceView.CreateNewItem == null)
				return null;

			return CreateNewRow;
		}
	}

	private void DoAtomic(Action action)
	{
		// When the grouping is a GroupViewBase2, its SuspendCount is raised while the action runs
		// and the grouping is maintained once afterwards; the count is lowered in finally even if
		// the action or maintenance throws. Any other grouping just runs the action.
		GroupViewBase2<TSource, TGroupKey, TItem> groups = grouping as GroupViewBase2<TSource, TGroupKey, TItem>;
		if (groups == null)
		{
			action();
			return;
		}

		groups.SuspendCount++;
		try
		{
			action();
			groups.Maintain(false);
		}
		finally
		{
			groups.SuspendCount--;
		}
	}

	internal override ViewImpl UpdateTarget
	{
		get
		{
			return SourceView;
		}
	}

	public override bool CanAddNew
	{
		get
		{
			// Adding needs a writable current property descriptor, because AddNewOpInternal writes
			// the group key through it.
			return grouping.CurrentPropertyDescriptor != null && !grouping.CurrentPropertyDescriptor.IsReadOnly;
		}
	}

	internal override ViewRow[] AddNewOpInternal(ViewImpl.ItemAddingOutput output)
	{
		ViewRow[] rows;
		// The rows are created by the source view inside a transaction scope; each is then given
		// this group's key through the grouping's current property descriptor, and any pending
		// transaction is handed to the output.
		using (TransactionScope())
		{
			rows = SourceView.AddNewOpInternal(output);
		}

		foreach (ViewRow row in rows)
		{
			row[(PropertyDescriptor)grouping.CurrentPropertyDescriptor] = Key;
		}

		if (_transaction != null)
			output.AddTransaction(_transaction);

		return rows;
	}

	public override void Delete(ViewRow row)
	{
		DoAtomic(() => base.Delete(row));
	}

	public override bool CanClear
	{
		get
		{
			return CanDelete;
		}
	}

	public override void Clear()
	{
		DoAtomic(delegate
		{
			// All deletes run inside one DoAtomic call, so the grouping is maintained once after
			// the last row instead of after each.
			foreach (TRow row in ((IEnumerable<TRow>)rows).ToList())// IMPORTANT: enumerate copy, since base.Delete modifies the list -> "collection changed during foreach" exception!
			{
				base.Delete(FindRow(row));
			}
		});
	}

	internal override XElement ToXml()
	{
		// A null key is written as "(null)"; the item type is added as the element's content.
		return new XElement("Group", new XAttribute("Key", Key == null ? "(null)" : Key.ToString()), typeof(TItem));
	}

	protected override List<KeyValuePair<int?, LambdaExpression>> GetUsedExpressions()
	{
		// expressions are contained in the source (which is passed as a parent)
		return new List<KeyValuePair<int?, LambdaExpression>>();
	}

	public override void OnExpectedToBeLoaded()
	{
		// The grouping is told first, then this view.
		grouping.OnExpectedToBeLoaded();
		base.OnExpectedToBeLoaded();
	}
}
