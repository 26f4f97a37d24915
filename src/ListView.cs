/*
 * A projection view that keeps its transformed rows in a RowChangeSink list. Rows are kept either
 * at the source's ordinals (Preserved) or in the order they arrive. Source change logs are
 * replayed one change at a time: an add inserts or appends, a modify or replace re-runs the
 * transformation on the matching row, a remove drops the row and raises Remove, and a reset
 * rebuilds. Under Preserved the source ordinal is checked against the row it points to; otherwise
 * the row is found by scanning. DestroyOrder turns the view into an unordered SetView2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;

internal class ListView<TSource, TResult> : ProjectionView<TSource, TResult>
{
	static readonly bool s_enableTrace = Trace.IsEnabledFor(typeof(ListView<,>));
	
	private RowChangeSink<NestedViewRow<TSource, TResult>, TResult> _data;
	
	private readonly ViewOrder _order;
	
	public override ViewOrder Order { get { return _order; } }
	
	internal override ViewImpl<TResult> DestroyOrder() {
		// The replacement set view shares these arguments with the order dropped and gets its own
		// copy of the transformation.
		return new SetView2<TSource, TResult>(Arguments.WithDestroyOrder(), transformation.Clone());
	}
	
	public override ViewType Type { get { return ViewType.List; } }
	
	internal static UnaryViewArguments<TSource> ContributeOrder(UnaryViewArguments<TSource> arguments, ViewOrder order) {
		// Only a preserved order relies on the source's order and ordinals; otherwise the source's
		// order is dropped before the base constructor runs.
		if(order != ViewOrder.Preserved) {
			arguments = arguments.WithDestroyOrder();
		}
		
		return arguments;
	}
	
	public ListView(UnaryViewArguments<TSource> arguments, UnaryTransformation<TSource, TResult> transformation, ViewOrder order) : base(ContributeOrder(arguments, order), transformation) {
		_order = order;
	}
	
	protected override void Initialize() {
		// Backward lookups skip the cached index, and the sink is sized from the current source count.
		_data = new RowChangeSink<NestedViewRow<TSource, TResult>, TResult>(OnChanged, Source.View.Count) { LastIndexOfSkipsCachedIndex = true };
		
		// Preserved order needs item ordinals from the source, so they are enabled before base
		// initialization runs.
		if(Order == ViewOrder.Preserved) {
			if(!Source.View.SupportsItemOrdinals)
				throw new InvalidOperationException(EMLiveViews.View_SourceOfOrderedViewDoesntSupportOrdinals);

			Source.View.EnableItemOrdinals();
		}
		
		base.Initialize();
	}
	
	protected override UnaryView<TSource, TResult> Clone(UnaryViewArguments<TSource> newSource) {
		return new ListView<TSource, TResult>(newSource, transformation.Clone(), _order);
	}

	protected override UnaryView<TSource, TResult2> Clone<TResult2>(UnaryTransformation<TSource, TResult2> newTransform) {
		return new ListView<TSource, TResult2>(Arguments.Copy(), newTransform, Order);
	}

	/// <summary>
	/// Tries the last index found first, then scans from 0 and caches the new hit. Repeated updates
	/// to the same row therefore resolve in one step. Returns -1 when no result row wraps the
	/// source row.
	/// </summary>
	int GetOrdinal(ViewRow<TSource> row) {
		if(_data.lastAccessedIndex >= 0 && _data.lastAccessedIndex < Count && row == _data[_data.lastAccessedIndex].innerRow) {
			return _data.lastAccessedIndex;
		}
		
		for(var i = 0; i < _data.Count; i++) {
			if(row == _data[i].innerRow)
				return _data.lastAccessedIndex = i;
		}
		
		return -1;
	}
	
	public override int IndexOf(ViewRow<TResult> item) {
		// Rows that are not nested rows of this kind are never held here, so they report -1.
		var row = item as NestedViewRow<TSource, TResult>;
		if(row == null)
			return -1;
		
		return _data.IndexOf(row);
	}
	
	protected override IEnumerator<ViewRow<TResult>> GetEnumeratorCore() {
		return _data.GetRows();
	}
	
	protected override int GetCount() {
		return _data.Count;
	}

	public override ViewRow<TResult> this[int ordinal] { get { return _data[ordinal]; } }

	protected override void ProcessLog(SourceChanges<TSource> changes) {
		foreach(var change in changes) {
			ProcessChange(change.Row, change.Type, change.Ordinal);
		}
	}
	
	void ProcessChange(ViewRow<TSource> row, RowChangeType changeType, int ordinal) {
		// Modify passes findNewValue as true and Replace passes it as false; both go through the
		// same ordinal checks.
		switch(changeType) {
			case RowChangeType.Add:
				AddRow(row, ordinal);
				break;
			case RowChangeType.Modify:
				UpdateRow(row, ordinal, true);
				break;
			case RowChangeType.Replace:
				UpdateRow(row, ordinal, false);
				break;
			case RowChangeType.Remove:
				RemoveRow(row, ordinal);
				break;
			case RowChangeType.Reset:
				Rebuild();
				break;
			default:
				throw new ArgumentOutOfRangeException("changeType");
		}
	}
	
	void AddRow(ViewRow<TSource> row, int ordinal) {
		// The && binds before ||, so an ordinal above Count throws in both modes, and a negative
		// one throws only under Preserved. With Count 4, ordinal 5 throws and ordinal 4 inserts at
		// the end. Without Preserved, a negative ordinal just appends.
		if(_order == ViewOrder.Preserved && ordinal < 0 || ordinal > Count)
			throw new InvalidOperationException(
				EMLiveViews.View_InvalidOrdinalInOrderedView.InvariantFormat(
					this, ordinal, row, RowChangeType.Add));
		
		var view = CreateResultRow2(row, transformation.Transform(row.Item));
		
		if(_order == ViewOrder.Preserved)
		{
			_data.Insert(ordinal, view);
		}
		else
		{
			_data.Add(view);
		}
	}

	void UpdateRow(ViewRow<TSource> row, int ordinal, bool findNewValue) {
		// A row whose removal is pending is not read when the source cannot show a deleted row;
		// its Remove follows.
		if(row.IsDetached && !Source.View.IsDeletedStateAvailable) return;
		// The ordinal is validated or looked up first, so the nested row updated below is the one
		// that wraps this source row.
		ordinal = FixOrdinalUpdateRow(row, ordinal);
		
		UpdateRow(_data[ordinal], ordinal, findNewValue);
	}

	/// <summary>
	/// Without Preserved, the given ordinal is ignored and the row is found by GetOrdinal; a row
	/// never added throws. Under Preserved, the ordinal must lie in [0, Count): with Count 3,
	/// ordinal 3 throws. In both cases the row at that index must wrap the same source row.
	/// </summary>
	int FixOrdinalUpdateRow(ViewRow<TSource> row, int ordinal) {
		if(_order != ViewOrder.Preserved) {
			ordinal = GetOrdinal(row);
			if(ordinal == -1)
				throw ExceptionHelper.CreateItemNotAddedException(row);
		} else if(ordinal < 0 || ordinal >= Count) {
			throw new InvalidOperationException(
				EMLiveViews.View_InvalidOrdinalInOrderedView.InvariantFormat(
					this, ordinal, row, RowChangeType.Modify));
		}

		if(_data[ordinal].innerRow != row)
			throw new InvalidOperationException(
				EMLiveViews.View_InvalidOrdinalInOrderedView.InvariantFormat(
					this, ordinal, row, RowChangeType.Modify));
		return ordinal;
	}

	void RemoveRow(ViewRow<TSource> row, int ordinal) {
		Trace.WriteLineIf(s_enableTrace, "Source row removed: {0}", row);
		ordinal = FixOrdinalUpdateRow(row, ordinal);

		// The result row is read before removal so that the Remove event can still carry it and
		// its former index.
		ViewRow<TResult> resultRow = _data[ordinal];		
		Trace.WriteLineIf(s_enableTrace, "Removing result row {0}", resultRow);

		_data.RemoveAtWithNotify(ordinal, false);
		
		OnChanged(resultRow, RowChangeType.Remove, ordinal);
	}

	/// <summary>
	/// Clears the rows, then transforms and re-adds every source row in the order the source
	/// enumerates them.
	/// </summary>
	protected override void RebuildCore() {
		_data.ClearWithNotify(false);
		
		foreach(var row in Source.View) {
			_data.AddItem(TransformRow(row), false);
		}
	}

	/// <summary>
	/// Re-runs the transformation for every row at its own index, with findNewValue false.
	/// </summary>
	public override void Refresh() {
		for(var i = 0; i < _data.Count; i++) {
			UpdateRow(_data[i], i, false);
		}
	}
}
