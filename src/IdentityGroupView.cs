/*
 * Group implementation used when the result transformation is the identity. The element rows are
 * the source row objects themselves, so converting between source and element rows is a cast and
 * no new rows are built. Modify and Replace changes are passed on as edits, with the row's
 * position added when item ordinals are provided.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;

internal class IdentityGroupView<TSource, TKey, TElement> : GroupViewBase<TSource, TKey, TElement, ViewRow<TElement>>
{
	public IdentityGroupView(IUnaryViewCore<TSource, TKey, TElement> view, TKey key)
		: base(view, key)
	{
	}

	protected override ViewRow<TElement> CreateRow(ViewRow<TSource> row)
	{
		// The cast through object lets the compiler accept a conversion between the two generic
		// row types; it yields null if the row is not a ViewRow<TElement>.
		return (object)row as ViewRow<TElement>;
	}

	protected override ViewRow<TSource> FindRow(ViewRow<TElement> row)
	{
		return (object)row as ViewRow<TSource>;
	}

	public override int IndexOf(ViewRow<TSource> row)
	{
		return rows.IndexOf((object)row as ViewRow<TElement>);
	}

	public override void ApplyModify(ViewRow<TSource> row, bool isReplace, TSource replacedItem)
	{
		var elementRow = (object)row as ViewRow<TElement>;
		TElement alternativeItem = isReplace ? (TElement)(object)replacedItem : default(TElement);
		OnEdited(elementRow, isReplace, alternativeItem, GetOrdinal(row, elementRow));
	}

	private int GetOrdinal(ViewRow<TSource> row, ViewRow<TElement> elementRow)
	{
		int ordinal = -1;
		// A position is looked up only when ordinals are provided, and a row missing from the
		// group is then an error; otherwise -1 is passed.
		if (_provideItemOrdinals)
		{
			ordinal = rows.IndexOf(elementRow);
			if (ordinal == -1)
				throw new InvalidOperationException(EMCommon.ObservableSource_ItemWasNotAdded.InvariantFormat(row));
		}
		return ordinal;
	}

	protected override void ReplaceAt(int index, TSource item)
	{
		rows.DispatchWithContext(index, (TElement)(object)item);
	}

	protected override IEnumerator<ViewRow<TElement>> GetEnumeratorCore()
	{
		return rows.GetRows();
	}

	protected override TElement CreateNewRow()
	{
		if (SourceView.CreateNewItem == null)
			throw new InvalidOperationException(EMCommon.CreateNew_IsDirty);
		return (TElement)(object)SourceView.CreateNewItem();
	}

	protected override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore(PropertyPath path)
	{
		return SourceView.GetPropertiesOfNestedCollections(path);
	}
}
