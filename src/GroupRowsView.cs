/*
 * Represents one group of a grouping whose rows are GroupItemRow objects, each wrapping a source
 * row together with its transformed item value. Lookups from a source row scan the row list,
 * comparing the wrapped inner row by reference, and modifications re-run the grouping's
 * transformation on the matching row.
 */
using System;
using System.Collections.Generic;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;

/// <summary>
/// Group view that keeps its rows as nested rows of the source rows
/// </summary>
/// <typeparam name="TSource"></typeparam>
/// <typeparam name="TGroupKey"></typeparam>
/// <typeparam name="TItem"></typeparam>
internal sealed class GroupRowsView<TSource, TGroupKey, TItem> : GroupViewBase<TSource, TGroupKey, TItem, GroupRowsView<TSource, TGroupKey, TItem>.GroupItemRow>
{
	public GroupRowsView(IUnaryViewCore<TSource, TGroupKey, TItem> source, TGroupKey key)
		: base(source, key)
	{
	}

	protected override IEnumerator<ViewRow<TItem>> GetEnumeratorCore()
	{
		return rows.GetRows();
	}

	public override Transformation<TItem> Transformation
	{
		get { return grouping.Transform; }
	}

	protected override GroupItemRow CreateRow(ViewRow<TSource> row)
	{
		return new GroupItemRow(row, GetValue(row), this);
	}

	protected override ViewRow<TSource> FindRow(GroupItemRow row)
	{
		return row.innerRow;
	}

	public override int IndexOf(ViewRow<TSource> sourceRow)
	{
		// Linear scan by reference on the wrapped source row; yields -1 when the source row is not
		// in this group.
		return rows.FindIndex(r => r.innerRow == sourceRow);
	}

	protected override TItem CreateNewRow()
	{
		// New items can only be created when the source view supplies a factory; the created
		// source item is then transformed into this group's item type.
		if (SourceView.CreateNewItem == null)
			throw new InvalidOperationException(EMCommon.CreateNew_IsDirty);

		return Transform(SourceView.CreateNewItem());
	}

	public override void ApplyModify(ViewRow<TSource> row, bool silent, TSource originalItem)
	{
		int ordinal = IndexOf(row);
		if (ordinal == -1)
			throw new InvalidOperationException(StringExtensions.InvariantFormat(EMCommon.ObservableSource_ItemWasNotAdded, row));

		UnaryTransformation<TSource, TItem> transformation = grouping.Transform;
		// The transformation's owner points at this group only while the row is updated and is
		// cleared in finally, so a failing UpdateRow does not leave it set; change notifications
		// are requested unless the caller asked for a silent update.
		transformation.Owner = this;
		try
		{
			transformation.UpdateRow(rows[ordinal], ordinal, !silent);
		}
		finally
		{
			transformation.Owner = null;
		}
	}

	public class GroupItemRow : NestedViewRow<TSource, TItem>
	{
		internal GroupItemRow(ViewRow<TSource> source, TItem value, GroupRowsView<TSource, TGroupKey, TItem> owner)
			: base(source, value, owner)
		{
		}
	}
}
