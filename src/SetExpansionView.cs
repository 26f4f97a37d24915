/*
 * Set-typed SelectMany view. Its result rows are the rows of each source row's inner view in turn,
 * followed by rows from AddNewCore that are still pending. innerCount is adjusted by every path
 * that adds, removes or replaces inner rows, and GetCount adds the pending rows to it. After
 * ApplyRowChanges and after each log pass, the pending rows are routed through the transformation
 * and detached ones are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;

/// <summary>
/// Implements the "SelectMany" operator for a producer source.
/// </summary>
internal sealed class SetExpansionView<T0, T1, T2> : ExpansionView<T0, T1, T2>
{
	/// <summary>
	/// Sum of all inner views' counts; ValidateAnyway checks it, plus addedRows, against an actual
	/// enumeration.
	/// </summary>
	private int innerCount;
	/// <summary>
	/// Holds rows created by AddNewCore, which have no inner row yet.
	/// </summary>
	private ViewRowList<T2> addedRows;

	public SetExpansionView(UnaryViewArguments<T0> args, Function<T0, IObservableSource<T1>> selector, BinaryTransformation<T0, T1, T2> transformation)
		: base(args, selector, transformation)
	{
		addedRows = new ViewRowList<T2>(this);
	}

	protected override UnaryView<T0, T2> Clone(UnaryViewArguments<T0> args)
	{
		return new SetExpansionView<T0, T1, T2>(args, InnerSelector, Transform.CloneDetached());
	}

	/// <summary>
	/// Cloning with a unary transformation is not supported for this view.
	/// </summary>
	protected override UnaryView<T0, TResult2> Clone<TResult2>(UnaryTransformation<T0, TResult2> transformation)
	{
		throw new InternalException();
	}

	internal override ViewImpl<TResult2> Clone<TResult2>(LambdaExpression selector)
	{
		var selFunc = new Function<T0, T1, TResult2>(selector);
		var tran = Transform.WithResult<TResult2>(selFunc);
		// A new result selector keeps the collection selector and copies the arguments.
		return new SetExpansionView<T0, T1, TResult2>(Arguments.Copy(), InnerSelector, tran);
	}

	public override ViewType Type
	{
		get { return ViewType.Set; }
	}

	protected override InnerView CreateInnerView(ViewRow<T0> row, UnaryViewArguments<T1> args, UnaryTransformation<T1, T2> transformation)
	{
		return new InnerView(this, row, args, transformation);
	}

	protected override void ApplyRowChanges(RowChangeLog<T0> changedRows)
	{
		base.ApplyRowChanges(changedRows);
		FlushAddedRows();
	}

	private void FlushAddedRows()
	{
		foreach (ViewRow<T2> row in addedRows)
		{
			LiveViewExtensions.RouteRowChange<T0, T1, T2>(Transform, row, -1, true, false);
		}
		addedRows.RemoveDetached();
	}

	protected override void AddNewCore(ViewImpl.ItemAddingOutput output)
	{
		using (DeferMaintenance())
		{
			// The item is added to the source under deferred maintenance, and the first row it
			// produced is taken; default(T1) stands in as the inner item because no inner row
			// exists yet.
			ViewRow<T0> sourceRow = ((IEnumerable)Source.View.AddNewOpInternal(output)).Cast<ViewRow<T0>>().First();
			T2 item = Transform.Invoke22(sourceRow.Item, default(T1));
			ExpansionRow row = new ExpansionRow(sourceRow, null, item, this);
			addedRows.Add(row);
		}
	}

	protected override void ResetInnerCount()
	{
		innerCount = 0;
	}

	protected override void AccumulateInnerCount(InnerView view)
	{
		innerCount += view.Count;
	}

	protected override IEnumerator<ViewRow<T2>> GetEnumeratorCore()
	{
		foreach (InnerEntry entry in RowEntries.Values)
		{
			foreach (ViewRow<T2> row in entry.View)
			{
				yield return row;
			}
		}
		foreach (ViewRow<T2> row in addedRows)
		{
			yield return row;
		}
	}

	protected override int GetCount()
	{
		return innerCount + addedRows.Count;
	}

	protected override void ReplaceInnerSource(InnerEntry entry, IObservableSource<T1> inner)
	{
		InnerView oldView = entry.View;
		ViewRow<T0> row = oldView.Selector;
		ViewRow<T2>[] oldRows = oldView.ToArray();
		// The old rows are copied before the old view is disposed so they can still be reported as
		// removed. The count changes by the difference: for example, 3 old rows and 5 new ones add
		// 2.
		InnerView newView = StartInnerView(row, inner, oldView.transformation.Clone());
		StopListening(oldView);
		entry.Source = inner;
		entry.View = newView;
		entry.OuterItem = row.Item;
		innerCount += newView.Count - oldRows.Length;
		StartListening(newView);
		NotifyRowsChange(oldRows, RowChangeType.Remove, -1);
		NotifyRowsChange(newView, RowChangeType.Add, -1);
	}

	/// <summary>
	/// Is called when a row is removed from the input
	/// </summary>
	/// <param name="row">A row being removed</param>
	/// <param name="index">The index of the removed row.</param>
	protected override void RemoveRow(ViewRow<T0> row, int index)
	{
		InnerView view = GetEntry(row).View;
		RowEntries.Remove(row);
		// Counted down before the view is disposed; its rows are then reported as removed.
		innerCount -= view.Count;
		StopListening(view);
		NotifyRowsChange(view, RowChangeType.Remove, -1);
	}

	/// <summary>
	/// Is called when an inner view of a row changes
	/// </summary>
	/// <param name="obj">An item being changed</param>
	/// <param name="args">Event arguments</param>
	protected override void HandleInnerChange(object obj, RowChange<T2> args)
	{
		Trace.WriteLineIf(Tra, "Received inner view change event: Item = {0}, Type = {1}", new object[] { args.Row, args.Type });
		InnerView view = (InnerView)obj;

		// Add and Remove change the count by one, and a Reset without a snapshot recomputes it
		// from all inner views.
		switch (args.Type)
		{
			case RowChangeType.Add:
				innerCount++;
				break;
			case RowChangeType.Remove:
				innerCount--;
				break;
			case RowChangeType.Reset:
				// When a snapshot was taken, replace the reset by remove and add notifications for each removed and added item
				if (view.Snapshot != null)
				{
					foreach (var v in view.Snapshot)
						OnChanged(v, RowChangeType.Remove);
					foreach (var v in view)
						OnChanged(v, RowChangeType.Add);
					// Example: a count of 10, a snapshot of 3 and a view now holding 4 give 11.
					// Returning here means the Reset itself is never forwarded.
					innerCount = innerCount - view.Snapshot.Length + view.Count;
					view.Snapshot = null;
					return;
				}
				innerCount = RowEntries.Values.Sum(v => v.View.Count);
				break;
		}
		OnChanged(args);
	}

	protected override void ProcessLog(SourceChanges<T0> changes)
	{
		base.ProcessLog(changes);
		FlushAddedRows();
	}

	internal override void ValidateAnyway(bool maintain)
	{
		// Enumerates the whole view and checks that the kept counts match it.
		int actualCount = Sequence.ActualCount(this);
		Ensure.AreEqual(innerCount + addedRows.Count, actualCount);
		addedRows.EnumerateRows();
		base.ValidateAnyway(maintain);
	}

	private static readonly bool Tra = Trace.IsEnabledFor(typeof(SetExpansionView<,,>));
}
