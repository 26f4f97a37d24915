/*
 * Incrementally maintains a single aggregate value over a live source view and exposes it as a
 * one-row list. AggregationCoreBase keeps a running state plus a map from each source row to the
 * key selected from it, so a removed or modified row can be undone by the value it had when added.
 * Changes arrive in batches through ProcessLog; a Reset, or any change that cannot be undone in
 * place, triggers RebuildCore, which recomputes from every source row. A flag marks when nothing
 * has been accumulated, and UpdateResult writes the result into the single row and raises a
 * replace notification. The subclasses supply a seed state, a first-key-as-state start or identity
 * selectors, and AggregationKey lets equal aggregations on one view share one instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Expressions;

/// <summary>
/// Base class for all aggregation views.
/// </summary>
/// <typeparam name="TSource"> Type of view elements. </typeparam>
/// <typeparam name="TKey"> Type of the values taken from view elements. </typeparam>
/// <typeparam name="TState"> Type of aggregation state. </typeparam>
/// <typeparam name="TValue"> Type of the aggregation result. </typeparam>
internal abstract class AggregationCoreBase<TSource, TKey, TState, TValue> : AggregationViewBase<TSource, TValue>
{
	/// <summary>
	/// Source view checked in Initialize and dropped there; rows are later read through
	/// Source.View.
	/// </summary>
	private ViewImpl<TSource> _source;
	/// <summary>
	/// Running aggregation state, recomputed by RebuildCore and updated in place by the add and
	/// remove paths.
	/// </summary>
	private TState _state;
	/// <summary>
	/// Key selected from each source row when it was added, so a removal or modify undoes exactly
	/// the value the row contributed.
	/// </summary>
	protected Dictionary<ViewRow<TSource>, TKey> rowValues;
	/// <summary>
	/// The single result row; its Item holds the published value.
	/// </summary>
	private AggregateRow _valueHolder;
	private readonly Function<TState, TKey, TState> _add;
	private readonly Function<TState, TKey, TState> _remove;
	/// <summary>
	/// Asked before a removal whether the state can be undone in place; false forces a rebuild.
	/// </summary>
	protected readonly Function<TState, TKey, bool> removalCheck;
	protected readonly Function<TSource, TKey> valueSelector;
	protected readonly Function<TState, TValue> resultSelector;

	protected Function<TState, TKey, TState> AccumulateFunction
	{
		get
		{
			return _add;
		}
	}

	protected Function<TState, TKey, TState> RemoveFunction
	{
		get
		{
			return _remove;
		}
	}

	/// <summary>
	/// Set while no key has been accumulated since the last reset, and again when the row map
	/// empties. It is passed as the allNull flag to the accumulate hooks, and GetValue treats the
	/// view as empty while it is set.
	/// </summary>
	private bool _orginalValue = true;
	/// <summary>
	/// Forces the next UpdateResult to publish even an equal value, after the empty flag changed or
	/// a row was added while empty.
	/// </summary>
	private bool _changeOrginalValue = true;

	protected AggregationCoreBase(ViewArgument<TSource> argument, Function<TState, TKey, TState> add, Function<TState, TKey, TState> remove, Function<TState, TKey, bool> where, Function<TSource, TKey> key, Function<TState, TValue> selector)
		: base(argument)
	{
		_source = argument.View;
		_add = add;
		_remove = remove;
		removalCheck = where;
		valueSelector = key;
		resultSelector = selector;
	}

	/// <summary>
	/// Throws when the source cannot be maintained, since the aggregate could not then be kept up
	/// to date; the source reference is released after the check.
	/// </summary>
	protected override void Initialize()
	{
		if (!_source.CanMaintain())
			throw new InvalidOperationException(EMLiveViews.AggregationView_CantBeMaintainedWithoutAttachView.InvariantFormat(this));
		_source = null;
		_valueHolder = new AggregateRow(this);
		rowValues = new Dictionary<ViewRow<TSource>, TKey>();
		base.Initialize();
	}

	protected override IEnumerable<TValue> CreateQuery() { throw new NotImplementedException(); }

	public override ViewOrder Order { get { return ViewOrder.NotPreserved; } }
	public override ViewOrder OrderForNewOperators { get { return ViewOrder.NotPreserved; } }
	public override ViewType Type { get { return ViewType.List; } }
	/// <summary>
	/// Always one row, the aggregate value, even for an empty source.
	/// </summary>
	protected override int GetCount() { return 1; }

	public override ViewRow<TValue> this[int ordinal]
	{
		get { return _valueHolder; }
	}

	protected override IEnumerator<ViewRow<TValue>> GetEnumeratorCore()
	{
		yield return _valueHolder;
	}

	public override void InitUpdaterProperties(UpdaterProperty[] properties)
	{
		ViewImpl.MakeNonUpdatable(properties);
	}

	public override bool IsDeletedStateAvailable { get { return true; } }

	protected override ViewRowPropertyDescriptorCollection CreateRowPropertyCollection()
	{
		return CreatePropertyCollection(ItemProperties);
	}

	/// <summary>
	/// Adds the result selector's expression, under index 0, to the expressions reported by the
	/// base.
	/// </summary>
	protected override List<KeyValuePair<int?, LambdaExpression>> GetUsedExpressions()
	{
		List<KeyValuePair<int?, LambdaExpression>> result = base.GetUsedExpressions();
		if (resultSelector != null)
			result.Add(0, resultSelector.Expression);
		return result;
	}

	/// <summary>
	/// False makes the base skip null items and null keys; CountAggregateView overrides it.
	/// </summary>
	internal virtual bool AcceptsNullItems { get { return false; } }

	/// <summary>
	/// Brings the view up to date first. With the empty flag set and ThrowsWhenEmpty false, it
	/// throws, or returns default(TValue) when allowExceptions is false; otherwise it returns the
	/// held value.
	/// </summary>
	public override TValue GetValue(bool allowExceptions = true)
	{
		Maintain(false);
		if (_orginalValue && !ThrowsWhenEmpty)
		{
			if (allowExceptions)
				throw new InvalidOperationException(EMLiveViews.AggregationView_EmptySource.InvariantFormat(this));
			return default(TValue);
		}
		return _valueHolder.Item;
	}

	/// <summary>
	/// Recomputes from scratch: clears the row map, resets the state, sets the empty flag and feeds
	/// every source row through AddItem, then lets FinishAccumulator adjust the state for an
	/// all-null input.
	/// </summary>
	protected override void RebuildCore()
	{
		rowValues.Clear();
		ResetAccumulator(ref _state);
		bool orginalValueCopy = _orginalValue;
		_orginalValue = true;
		foreach (ViewRow<TSource> row in Source.View)
		{
			// Every row is mapped, as AddRow does, so a later removal finds it. Null items are
			// skipped unless the view accepts them, so they are not counted.
			MapRow(row);
			if (row.Item != null || AcceptsNullItems)
			{
				AddItem(ref _state, row.Item, ref _orginalValue);
			}
		}
		FinishAccumulator(ref _state, _orginalValue);

		// A change in the empty flag forces UpdateResult to publish even if the computed value is
		// equal.
		if (_orginalValue != orginalValueCopy)
			_changeOrginalValue = true;
		// A rebuild of a built view, as for a reset of the source, reports a changed value: the
		// Reset raised after it leaves the single row in place, so listeners would see nothing.
		UpdateResult(State == ViewState.Built);
	}

	/// <summary>
	/// Defaults to true, under which GetValue returns the held value even for an empty source.
	/// </summary>
	protected virtual bool ThrowsWhenEmpty { get { return true; } }
	/// <summary>
	/// The default leaves the state as is; views without a seed rely on the first key replacing it
	/// while the empty flag is set.
	/// </summary>
	protected virtual void ResetAccumulator(ref TState state)
	{
	}

	/// <summary>
	/// Add step used by rebuilds; CountWhereView filters here.
	/// </summary>
	protected virtual void AddItem(ref TState state, TSource item, ref bool allNull)
	{
		state = AccumulateItem(state, item, ref allNull);
	}

	/// <summary>
	/// Called once after a rebuild with the final empty flag, so a view can replace a state built
	/// only from nulls.
	/// </summary>
	protected virtual void FinishAccumulator(ref TState state, bool allNull)
	{
	}

	/// <summary>
	/// Selects the key from an item and passes it to AccumulateValue; null items are skipped unless
	/// AcceptsNullItems.
	/// </summary>
	protected virtual TState AccumulateItem(TState state, TSource item, ref bool allNull)
	{
		if (item == null && !AcceptsNullItems)
			return state;
		var key = valueSelector.Invoke(item);
		return AccumulateValue(state, key, ref allNull);
	}

	protected virtual TState RemoveItem(TState state, TSource item)
	{
		if (item == null && !AcceptsNullItems)
			return state;
		var key = valueSelector.Invoke(item);
		return RemoveValue(state, key);
	}

	protected virtual bool CanRemoveItem(TState state, TSource item)
	{
		if (item == null && !AcceptsNullItems)
			return true;
		var key = valueSelector.Invoke(item);
		return CanRemoveValue(state, key);
	}

	/// <summary>
	/// Default add: clears the empty flag and folds the key in with the add function. Null keys are
	/// skipped unless AcceptsNullItems.
	/// </summary>
	protected virtual TState AccumulateValue(TState state, TKey key, ref bool allNull)
	{
		if (key == null && !AcceptsNullItems)
			return state;
		allNull = false;
		return _add.Invoke(state, key);
	}

	protected virtual TState RemoveValue(TState state, TKey key)
	{
		if (key == null && !AcceptsNullItems)
			return state;
		return _remove.Invoke(state, key);
	}

	/// <summary>
	/// Default removal test, delegated to removalCheck; a null key contributed nothing, so it
	/// answers true.
	/// </summary>
	protected virtual bool CanRemoveValue(TState state, TKey key)
	{
		if (key == null && !AcceptsNullItems)
			return true;
		return removalCheck.Invoke(state, key);
	}

	protected virtual TValue ComputeResult(TState state)
	{
		return resultSelector.Invoke(state);
	}

	protected override void ProcessLog(SourceChanges<TSource> changes)
	{
		foreach (PastRowChange<TSource> change in changes)
		{
			// A true result means the change could not be applied incrementally; the whole result
			// is recomputed from the source, which also covers any later changes in the batch, so
			// the loop stops there. RebuildCore reports the change itself.
			if (ChangeItem(change))
			{
				RebuildCore();
				return;
			}
		}
		// Publishes once per batch, after all incremental changes are applied.
		UpdateAndNotify();
	}

	/// <summary>
	/// Applies one change to the state; returns true when it cannot be applied incrementally.
	/// </summary>
	private bool ChangeItem(RowChange<TSource> change)
	{
		switch (change.Type)
		{
			case RowChangeType.Reset:
				return true;

			case RowChangeType.Add:
				AddRow(change.Row);
				break;

			case RowChangeType.Modify:
			case RowChangeType.Replace:
				// A modified row is handled as removing its old mapped value and adding the new
				// one. A row whose removal is pending is not read; its Remove follows.
				if (change.Row.IsDetached) break;
				return ReplaceItem(change.Row);

			case RowChangeType.Remove:
				return RemoveRow(change.Row);

			default:
				throw new ArgumentOutOfRangeException("changeType");
		}

		return false;
	}

	protected void UpdateAndNotify() { UpdateResult(true); }
	/// <summary>
	/// Publishes ComputeResult into the result row. An equal value is skipped only when the empty
	/// flag and the forced-change flag are both clear. Otherwise the row is updated and, when
	/// raiseReplaced is set, a replace is raised at index 0 with the old value.
	/// </summary>
	protected void UpdateResult(bool raiseReplaced)
	{
		var value = ComputeResult(_state);
		if (!_orginalValue && !_changeOrginalValue && _valueHolder.ValueEquals(value))
			return;

		_changeOrginalValue = false;

		var oldValue = _valueHolder.Item;
		_valueHolder.Item = value;
		if (raiseReplaced)
			OnReplaced(_valueHolder, oldValue, 0);
	}

	/// <summary>
	/// Stores the row's key. Dictionary.Add throws ArgumentException for a row already mapped,
	/// which AddRow turns into a duplicates error.
	/// </summary>
	protected virtual void MapRow(ViewRow<TSource> item)
	{
		var key = valueSelector.Invoke(item.Item);
		// When the key is the item itself and a reference type, the stored key is passed through
		// ShallowCopy.Of before mapping.
		if (typeof(TKey) == typeof(TSource) && !typeof(TSource).IsValueType)
			key = ShallowCopy.Of<TKey>(key);
		rowValues.Add(item, key);
	}

	/// <summary>
	/// Returns the key the row was mapped with and drops the mapping; a row never mapped is an
	/// error. When the last row leaves, the empty flag is set again, so GetValue and UpdateResult
	/// treat the view as empty.
	/// </summary>
	protected virtual bool RemoveRowValue(ViewRow<TSource> key, out TKey oldValue)
	{
		if (!rowValues.TryGetValue(key, out oldValue))
			throw new InvalidOperationException(EMCommon.ObservableSource_ItemWasNotAdded.InvariantFormat(key));
		rowValues.Remove(key);

		if (rowValues.Count == 0)
			_orginalValue = true;

		return true;
	}

	/// <summary>
	/// Adds to the state before mapping. Adding while empty marks the value as changed, so it is
	/// published even if it equals the held value.
	/// </summary>
	private void AddRow(ViewRow<TSource> item)
	{
		if (_orginalValue)
			_changeOrginalValue = true;
		_state = AccumulateItem(_state, item.Item, ref _orginalValue);

		try
		{
			MapRow(item);
		}
		catch (ArgumentException)
		{
			throw new InvalidOperationException(EMLiveViews.LiveViews_DuplicatesNotSupported.InvariantFormat(item));
		}

	}

	/// <summary>
	/// Undoes a removed row by the key it was mapped with; returns true when the base must rebuild.
	/// </summary>
	private bool RemoveRow(ViewRow<TSource> key)
	{
		TKey oldValue;
		if (!RemoveRowValue(key, out oldValue))
			return false;

		return RemoveKey(oldValue);
	}

	/// <summary>
	/// A null stored key contributed nothing, so nothing is undone. Otherwise the key is removed in
	/// place when CanRemoveValue allows it, and true is returned to request a rebuild when it does
	/// not.
	/// </summary>
	private bool RemoveKey(TKey oldValue)
	{
		if (oldValue == null)
			return false;

		if (CanRemoveValue(_state, oldValue))
			_state = RemoveValue(_state, oldValue);
		else
			return true;

		return false;
	}

	/// <summary>
	/// A modify is a removal of the old mapped key followed by an add of the row's current item. If
	/// the removal needs a rebuild, the add is skipped, since the rebuild reads the current item
	/// anyway.
	/// </summary>
	private bool ReplaceItem(ViewRow<TSource> key)
	{
		if (RemoveRow(key))
			return true;
		AddRow(key);
		return false;
	}

	internal override IEnumerable<TValue> ExpectedValues
	{
		get
		{
			if (Converter == null)
				throw new NotImplementedException();
			yield return Converter.Invoke(RawValue);
		}
	}

	/// <summary>
	/// Consistency check: the row map must hold exactly the source rows, and an empty source must
	/// have the empty flag set. An empty source with ThrowsWhenEmpty false has no value to compare,
	/// so the check stops there.
	/// </summary>
	internal override void ValidateAnyway(bool checkDuplicates)
	{
		Maintain(false);
		Ensure.AreEqual(Sequence.SetEquals((IEnumerable)rowValues, (IEnumerable)Source.View.AsRowSequence()));
		Ensure.Implies(Source.View.Count == 0, _orginalValue);
		if (Source.View.Count == 0 && !ThrowsWhenEmpty)
			return;
		if (Converter != null)
			base.ValidateAnyway(checkDuplicates);
	}

	/// <summary>
	/// The single result row; it cannot be deleted or edited.
	/// </summary>
	private class AggregateRow : ViewRow<TValue>
	{
		public AggregateRow(AggregationCoreBase<TSource, TKey, TState, TValue> owner)
			: base(default(TValue), owner)
		{
		}

		internal override ViewRow bd() { return null; }
		public override void Delete() { throw new NotSupportedException(); }
		public override void EndEdit() { throw new NotSupportedException(); }
		public override void CancelEdit() { throw new NotSupportedException(); }
	}


}

/// <summary>
/// Aggregation whose state starts from a fixed seed at each rebuild, such as 0 for a count.
/// </summary>
internal class SeededAggregateView<TSource, TKey, TState, TValue> : AggregationCoreBase<TSource, TKey, TState, TValue>
{
	protected TState seed;
	internal SeededAggregateView(ViewArgument<TSource> argument, TState emptyState, Function<TState, TKey, TState> add, Function<TState, TKey, TState> remove, Function<TState, TKey, bool> where, Function<TSource, TKey> key, Function<TState, TValue> selector)
		: base(argument, add, remove, where, key, selector)
	{
		seed = emptyState;
	}

	protected override UnaryView<TSource, TValue> Clone(ViewArgument<TSource> argument)
	{
		return new SeededAggregateView<TSource, TKey, TState, TValue>(argument, seed, AccumulateFunction, RemoveFunction, removalCheck, valueSelector, resultSelector);
	}

	protected override void ResetAccumulator(ref TState state)
	{
		state = seed;
	}
}

/// <summary>
/// Aggregation whose state has the key's type and starts from the first non-null key rather than
/// from a seed. While the empty flag is set, that key becomes the state as is; later keys go
/// through the add function. ThrowsWhenEmpty is false, so an empty view throws on GetValue.
/// </summary>
internal class NonEmptyAggregateView<TSource, TState, TValue> : AggregationCoreBase<TSource, TState, TState, TValue>
{
	internal NonEmptyAggregateView(ViewArgument<TSource> argument, Function<TState, TState, TState> add, Function<TState, TState, TState> remove, Function<TState, TState, bool> where, Function<TSource, TState> key, Function<TState, TValue> selector)
		: base(argument, add, remove, where, key, selector)
	{
	}

	protected override UnaryView<TSource, TValue> Clone(ViewArgument<TSource> argument)
	{
		return new NonEmptyAggregateView<TSource, TState, TValue>(argument, AccumulateFunction, RemoveFunction, removalCheck, valueSelector, resultSelector);
	}

	protected override TState AccumulateValue(TState state, TState key, ref bool allNull)
	{
		if (key == null)
			return state;
		if (allNull)
		{
			allNull = false;
			return key;
		}
		return base.AccumulateValue(state, key, ref allNull);
	}

	protected override bool ThrowsWhenEmpty { get { return false; } }
}

/// <summary>
/// The key is the item itself.
/// </summary>
internal class IdentityAggregateView<TSource, TValue> : NonEmptyAggregateView<TSource, TSource, TValue>
{
	internal IdentityAggregateView(ViewArgument<TSource> argument, Function<TSource, TSource, TSource> add, Function<TSource, TSource, TSource> remove, Function<TSource, TSource, bool> where, Function<TSource, TValue> selector)
		: base(argument, add, remove, where, IdentitySelector<TSource>.Identity, selector)
	{
	}

	protected override UnaryView<TSource, TValue> Clone(ViewArgument<TSource> argument)
	{
		return new IdentityAggregateView<TSource, TValue>(argument, AccumulateFunction, RemoveFunction, removalCheck, resultSelector);
	}
}

/// <summary>
/// Key and result are both the item itself, so the aggregate has the source's type.
/// </summary>
internal class SameTypeAggregateView<TSource> : IdentityAggregateView<TSource, TSource>
{
	internal SameTypeAggregateView(ViewArgument<TSource> argument, Function<TSource, TSource, TSource> add, Function<TSource, TSource, TSource> remove, Function<TSource, TSource, bool> where)
		: base(argument, add, remove, where, IdentitySelector<TSource>.Identity)
	{
	}

	protected override UnaryView<TSource, TSource> Clone(ViewArgument<TSource> argument)
	{
		return new SameTypeAggregateView<TSource>(argument, AccumulateFunction, RemoveFunction, removalCheck);
	}
}

/// <summary>
/// Identifies an aggregation by its ViewCode and its lambda expressions, compared by structure with
/// parameters matched by position, so equal aggregations requested on one view map to one cached
/// instance.
/// </summary>
internal class AggregationKey
{
	private ViewCode _code;
	private LambdaExpression[] _expressions;
	private readonly ExpressionEqualityComparer _comparer = new ExpressionEqualityComparer(ExpressionComparisonOptions.ParametersByIndex);

	internal AggregationKey(ViewCode code)
	{
		_code = code;
	}

	internal AggregationKey(ViewCode code, LambdaExpression[] expressions)
	{
		_code = code;
		_expressions = expressions;
	}

	public override bool Equals(object obj)
	{
		var other = obj as AggregationKey;
		if (other == null)
			return false;
		return EqualsCore(other);
	}

	private bool EqualsCore(AggregationKey other)
	{
		if (_code != other._code)
			return false;
		// A key with expressions never equals one without; two keys without expressions match on
		// the code alone.
		if ((_expressions == null) != (other._expressions == null))
			return false;
		if (_expressions == null)
			return true;
		if (_expressions.Length != other._expressions.Length)
			return false;
		for (int i = 0; i < _expressions.Length; i++)
		{
			if (!_comparer.Equals(_expressions[i], other._expressions[i]))
				return false;
		}
		return true;
	}

	/// <summary>
	/// Combines the code's hash with each expression's structural hash, using the same comparer as
	/// Equals so that equal keys hash alike. Example: code hash h and one expression hash e give (h
	/// * 397) ^ e.
	/// </summary>
	public override int GetHashCode()
	{
		int hash = _code.GetHashCode();
		if (_expressions != null)
		{
			foreach (LambdaExpression expression in _expressions)
				hash = (hash * 397) ^ _comparer.GetHashCode(expression);
		}
		return hash;
	}

	/// <summary>
	/// Looks the key up in the root operation's shared bag; on a miss, the factory builds the
	/// aggregation and it is stored, so later calls with an equal key reuse it. The caller gets the
	/// aggregation's Wrapper.
	/// </summary>
	internal static AggregationView<TSource, TValue> GetOrAddAggregation<TSource, TValue>(View<TSource> view, AggregationKey key, Func<AggregationViewBase<TSource, TValue>> factory)
	{
		object aggregation = view.RootOp.DependentObjectsBag[key];
		Assert.IsNullOrIs<AggregationViewBase<TSource, TValue>>(aggregation);
		if (aggregation == null)
		{
			aggregation = factory();
			view.RootOp.DependentObjectsBag.Add(key, aggregation);
		}
		return ((AggregationViewBase<TSource, TValue>)aggregation).Wrapper;
	}

	/// <summary>
	/// For aggregations identified by their code alone, with no expressions.
	/// </summary>
	internal static AggregationView<TSource, TValue> GetOrAddAggregationByKey<TSource, TValue>(View<TSource> view, ViewCode code, Func<AggregationViewBase<TSource, TValue>> factory)
	{
		return GetOrAddAggregation<TSource, TValue>(view, new AggregationKey(code), factory);
	}
}
