/*
 * An unordered projection view that keeps one result row for each source row, in a dictionary
 * keyed by the source row. Its constructor always drops the source order. Change logs are read as
 * per-row pending states, and each state is applied as an add, update, remove or reset. Adds and
 * removes raise events without ordinals. Refresh re-runs the transformation on every row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;

internal class SetView2<TSource, TResult> : ProjectionView<TSource, TResult>
{
	static readonly bool s_enableTrace = Trace.IsEnabledFor(typeof(SetView2<,>));
	
	private Dictionary<ViewRow<TSource>, NestedViewRow<TSource, TResult>> _rows;
	
	public SetView2(UnaryViewArguments<TSource> arguments, UnaryTransformation<TSource, TResult> transformation) : base(arguments.WithDestroyOrder(), transformation) { }
	
	protected override void Initialize() {
		_rows = new Dictionary<ViewRow<TSource>, NestedViewRow<TSource, TResult>>();
		
		base.Initialize();
	}
	
	protected override UnaryView<TSource, TResult> Clone(UnaryViewArguments<TSource> newSource) {
		return new SetView2<TSource, TResult>(newSource, transformation.Clone());
	}

	protected override UnaryView<TSource, TResult2> Clone<TResult2>(UnaryTransformation<TSource, TResult2> newTransform) {
		return new SetView2<TSource, TResult2>(Arguments.Copy(), newTransform);
	}

	protected override IEnumerator<ViewRow<TResult>> GetEnumeratorCore() {
		foreach(var pair in _rows.Values) {
			yield return pair;
		}
	}
	
	public override ViewType Type { get { return ViewType.Set; } }

	protected override int GetCount() {
		return _rows.Count;
	}

	protected override void ProcessLog(SourceChanges<TSource> changes) {
		Trace.WriteLineIf(s_enableTrace, "Processing changes");
		Trace.IncrementIndent();
		
		// The log is cast to its unordered form, so any other kind of log throws
		// InvalidCastException. Each entry pairs a source row with its pending state.
		foreach(var change in ((SourceChanges<TSource>.UnorderedSourceChanges)changes).rowStates) {
			Trace.WriteLineIf(s_enableTrace, "Change: {0}", change.Value);
			ProcessChange(change.Key, change.Value);
		}
		
		Trace.DecrementIndent();
	}

	void ProcessChange(ViewRow<TSource> row, RowChangeLog<TSource>.PendingRowState changes) {
		switch(changes.ChangeType) {
			case RowChangeType.Add:
				AddRow(row);
				break;
				
			case RowChangeType.Modify:
				UpdateRow(row, true);
				break;
				
			case RowChangeType.Replace:
				UpdateRow(row, false);
				break;
				
			case RowChangeType.Remove:
				RemoveRow(row, changes.modification);
				break;

			case RowChangeType.Reset:
				Rebuild();
				break;
			default:
				throw new ArgumentOutOfRangeException("changeType");
		}
	}
	
	void AddRow(ViewRow<TSource> row) {
		var resultItem = transformation.Transform(row.Item);
		
		var resultRow = CreateResultRow2(row, resultItem);

		// Adding a source row that is already present throws ArgumentException, which is reported
		// as unsupported duplicates.
		try {
			_rows.Add(row, resultRow);
		} catch(ArgumentException) { // duplicate key in the dictionary
			throw new InvalidOperationException(EMLiveViews.LiveViews_DuplicatesNotSupported.InvariantFormat(row));
		}

		OnChanged((ViewRow<TResult>)resultRow, RowChangeType.Add);
	}
	
	void UpdateRow(ViewRow<TSource> row, bool findNewValue) {
		NestedViewRow<TSource, TResult> pair;
		// Updating a row that was never added throws. The ordinal -1 reflects that a set has no
		// positions.
		if(!_rows.TryGetValue(row, out pair))
			throw new InvalidOperationException(EMCommon.ObservableSource_ItemWasNotAdded.InvariantFormat(row));

		UpdateRow(pair, -1, findNewValue);
	}
	
	void RemoveRow(ViewRow<TSource> row, RowModification modification) {
		NestedViewRow<TSource, TResult> pair;
		if(!_rows.TryGetValue(row, out pair))
			throw new InvalidOperationException(EMCommon.ObservableSource_ItemWasNotAdded.InvariantFormat(row));
		
		// A modification still pending on a removed row is applied first, so the row carries its
		// final value in the Remove event; only when the source can still show a deleted row.
		if(modification != null && Source.View.IsDeletedStateAvailable) {
			UpdateRow(pair, -1, modification.isModify);
		}
		
		// The row is removed only after any pending update has been applied, and the event reports
		// the same result row.
		_rows.Remove(row);
		
		OnChanged((ViewRow<TResult>)pair, RowChangeType.Remove);
	}

	/// <summary>
	/// Rebuilding raises no events here. A source that yields the same row twice makes Add throw.
	/// </summary>
	protected override void RebuildCore() {
		_rows.Clear();
		
		foreach(var row in Source.View) {
			_rows.Add(row, TransformRow(row));
		}
	}

	public override void Refresh() {
		// The transformation's rootArgDepth is raised for the whole pass and restored in finally,
		// even if an update throws.
		transformation.rootArgDepth++;
		try {
			foreach(var row in _rows.Values) {
				UpdateRow(row, -1, false);
			}
		} finally {
			transformation.rootArgDepth--;
		}
	}
}
