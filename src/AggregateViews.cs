/*
 * Concrete aggregations built on AggregationCoreBase: sum-and-count pairs, row counts with an
 * optional predicate, reductions with a caller-given combining function, and minimum or maximum.
 * Each class overrides the accumulate and remove hooks that the base calls for each added or
 * removed row. CanRemoveValue tells the base whether a removal can be undone in place; false makes
 * the base rebuild from the whole source. The nullable variants skip null keys and report an empty
 * or all-null input as a null value rather than throwing. Clone overrides recreate a view with the
 * same functions for a new argument.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

/// <summary>
/// Running pair of the combined keys and how many were counted; SumCountAggregateView keeps it as
/// its whole state.
/// </summary>
internal struct SumCount<TKey>
{
	public TKey Sum;
	public int Count;

	/// <summary>Overridden. See <see cref="object.ToString()"/>.</summary>
	/// <returns>A <see cref="string"/> representing this instance.</returns>
	public override string ToString()
	{
		// Builds text like "{ Sum = 7, Count = 2 }"; a null Sum leaves its part empty, since
		// string.Concat treats null entries as empty strings.
		var res = new string[5];
		res[0] = "{ Sum = ";
		var local = Sum;
		res[1] = local == null ? null : local.ToString();
		res[2] = ", Count = ";
		res[3] = Count.ToString();
		res[4] = " }";
		return string.Concat(res);
	}
}

/// <summary>
/// Keeps a SumCount state whose Sum is combined by addFunction and undone by subtractFunction, and
/// derives the result from Sum and Count through resultFunction. The base gets no add, remove or
/// removal-check functions, so every hook that would call them is overridden here.
/// </summary>
internal class SumCountAggregateView<TSource, TKey, TValue> : AggregationCoreBase<TSource, TKey, SumCount<TKey>, TValue>
{
	protected readonly Function<TKey, TKey, TKey> addFunction;
	protected readonly Function<TKey, TKey, TKey> subtractFunction;
	protected readonly Function<TKey, int, TValue> resultFunction;

	internal SumCountAggregateView(ViewArgument<TSource> argument, Function<TKey, TKey, TKey> aggregation, Function<TKey, TKey, TKey> removeAggregation, Function<TKey, int, TValue> calculateValue, Function<TSource, TKey> keySelector)
		: base(argument, null, null, null, keySelector, null)
	{
		addFunction = aggregation;
		subtractFunction = removeAggregation;
		resultFunction = calculateValue;
	}

	protected override UnaryView<TSource, TValue> Clone(ViewArgument<TSource> argument)
	{
		return new SumCountAggregateView<TSource, TKey, TValue>(argument, addFunction, subtractFunction, resultFunction, valueSelector);
	}

	/// <summary>
	/// While allNull is still set, the first non-null key becomes Sum as is; later keys go through
	/// addFunction, and null keys leave Sum unchanged. Example with an adding addFunction: keys 4
	/// then 6 give Sum 4, Count 1, then Sum 10, Count 2.
	/// </summary>
	protected override SumCount<TKey> AccumulateValue(SumCount<TKey> state, TKey key, ref bool allNull)
	{
		var result = new SumCount<TKey>
		{
			Sum = key == null ? state.Sum : allNull ? key : addFunction.Invoke(state.Sum, key),
			Count = allNull ? 1 : state.Count + 1
		};
		// Cleared only after Sum and Count are built, so both still saw whether this is the first
		// key.
		if (key != null)
			allNull = false;
		return result;
	}

	/// <summary>
	/// Undoes one key: subtractFunction takes it out of Sum and Count drops by one.
	/// </summary>
	protected override SumCount<TKey> RemoveValue(SumCount<TKey> state, TKey key)
	{
		return new SumCount<TKey>
		{
			Sum = key == null ? state.Sum : subtractFunction.Invoke(state.Sum, key),
			Count = state.Count - 1
		};
	}

	/// <summary>
	/// Answering true means the base always applies RemoveValue in place and never rebuilds for a
	/// removal.
	/// </summary>
	protected override bool CanRemoveValue(SumCount<TKey> state, TKey key)
	{
		return true;
	}
	protected override TValue ComputeResult(SumCount<TKey> state)
	{
		return resultFunction.Invoke(state.Sum, state.Count);
	}

	/// <summary>
	/// False makes GetValue throw, or return the default when exceptions are not allowed, while
	/// nothing has been accumulated.
	/// </summary>
	protected override bool ThrowsWhenEmpty { get { return false; } }
}

/// <summary>
/// Sum-and-count over nullable keys: null keys are neither added nor counted, and an input without
/// any non-null key yields a null result.
/// </summary>
internal class NullableSumCountAggregateView<TSource, TKey, TValue> : SumCountAggregateView<TSource, TKey?, TValue?>
	where TKey : struct
	where TValue : struct
{
	internal NullableSumCountAggregateView(ViewArgument<TSource> argument, Function<TKey?, TKey?, TKey?> aggregation, Function<TKey?, TKey?, TKey?> removeAggregation, Function<TKey?, int, TValue?> calculateValue, Function<TSource, TKey?> keySelector)
		: base(argument, aggregation, removeAggregation, calculateValue, keySelector)
	{
	}

	protected override UnaryView<TSource, TValue?> Clone(ViewArgument<TSource> argument)
	{
		return new NullableSumCountAggregateView<TSource, TKey, TValue>(argument, addFunction, subtractFunction, resultFunction, valueSelector);
	}

	/// <summary>
	/// After a rebuild that saw no non-null key, Sum is cleared so ComputeResult returns null.
	/// </summary>
	protected override void FinishAccumulator(ref SumCount<TKey?> state, bool allNull)
	{
		if (allNull)
			state.Sum = new TKey?();
	}

	/// <summary>
	/// Each rebuild starts from a null Sum and a zero count.
	/// </summary>
	protected override void ResetAccumulator(ref SumCount<TKey?> state)
	{
		state.Sum = new TKey?();
		state.Count = 0;
	}

	/// <summary>
	/// Null keys leave both fields alone. A non-null key is added to Sum read as default(TKey)
	/// while Sum is still null, so no first-key case is needed. Example with an adding addFunction:
	/// keys 2, null, 5 give Sum 7, Count 2.
	/// </summary>
	protected override SumCount<TKey?> AccumulateValue(SumCount<TKey?> state, TKey? key, ref bool allNull)
	{
		if (key.HasValue)
			allNull = false;
		return new SumCount<TKey?>
		{
			Sum = !key.HasValue ? state.Sum : addFunction.Invoke(state.Sum.GetValueOrDefault(), key),
			Count = !key.HasValue ? state.Count : state.Count + 1
		};
	}

	/// <summary>
	/// When the count reaches zero, Sum becomes null, so an emptied view reports null rather than
	/// whatever subtraction leaves. Null keys do not reach here from the base's row removal, which
	/// stops at a null stored key.
	/// </summary>
	protected override SumCount<TKey?> RemoveValue(SumCount<TKey?> state, TKey? key)
	{
		var count = state.Count - 1;
		return new SumCount<TKey?>
		{
			Sum = count == 0 ? new TKey?() : !key.HasValue ? state.Sum : subtractFunction.Invoke(state.Sum, key),
			Count = count
		};
	}

	/// <summary>
	/// A null Sum gives a null result without calling resultFunction.
	/// </summary>
	protected override TValue? ComputeResult(SumCount<TKey?> state)
	{
		if (!state.Sum.HasValue)
			return new TValue?();
		return resultFunction.Invoke(state.Sum, state.Count);
	}

	/// <summary>
	/// True lets GetValue return the held value, null when empty, instead of throwing.
	/// </summary>
	protected override bool ThrowsWhenEmpty { get { return true; } }
}

/// <summary>
/// Counts rows: every item, null included, selects the key 1, the seed is 0, and adding or removing
/// a row moves the count by one whatever the key. Example: three added rows then one removal give
/// 3, then 2.
/// </summary>
internal class CountAggregateView<TSource> : SeededAggregateView<TSource, int, int, int>
{
	/// <summary>
	/// Lets the base count null items instead of skipping them.
	/// </summary>
	internal override bool AcceptsNullItems { get { return true; } }

	internal CountAggregateView(ViewArgument<TSource> argument)
		: base(argument, 0, Increment, Decrement, IdentityFunctions<int, int>.AlwaysTrue, CountOne, IdentitySelector<int>.Identity)
	{
	}

	protected override UnaryView<TSource, int> Clone(ViewArgument<TSource> argument)
	{
		return new CountAggregateView<TSource>(argument);
	}

	private static readonly Function<int, int, int> Increment = new Function<int, int, int>((Expression<Func<int, int, int>>)((count, x) => count + 1));
	private static readonly Function<int, int, int> Decrement = new Function<int, int, int>((Expression<Func<int, int, int>>)((count, x) => count - 1));
	private static readonly Function<TSource, int> CountOne = new Function<TSource, int>((Expression<Func<TSource, int>>)(x => 1));
}

/// <summary>
/// Counts only rows that satisfy _predicate. Rows failing it are neither counted nor mapped, so
/// their later removal finds no map entry and leaves the count as is.
/// </summary>
internal class CountWhereView<TSource> : CountAggregateView<TSource>
{
	private readonly Function<TSource, bool> _predicate;

	internal CountWhereView(ViewArgument<TSource> argument, Function<TSource, bool> predicate)
		: base(argument)
	{
		_predicate = predicate;
	}

	protected override UnaryView<TSource, int> Clone(ViewArgument<TSource> argument)
	{
		return new CountWhereView<TSource>(argument, _predicate);
	}

	/// <summary>
	/// Rebuild path: the predicate filters before the base adds.
	/// </summary>
	protected override void AddItem(ref int state, TSource item, ref bool allNull)
	{
		if (_predicate.Invoke(item))
			base.AddItem(ref state, item, ref allNull);
	}

	/// <summary>
	/// Incremental add path, used for added rows and for the re-add of a modified row, so the
	/// predicate is evaluated again on the new value.
	/// </summary>
	protected override int AccumulateItem(int state, TSource item, ref bool allNull)
	{
		if (!_predicate.Invoke(item))
			return state;
		return base.AccumulateItem(state, item, ref allNull);
	}

	/// <summary>
	/// Maps only matching rows, which keeps rowValues in step with what was counted.
	/// </summary>
	protected override void MapRow(ViewRow<TSource> item)
	{
		if (_predicate.Invoke(item.Item))
			base.MapRow(item);
	}

	/// <summary>
	/// A row that was never mapped failed the predicate; returning false tells the base there is
	/// nothing to undo.
	/// </summary>
	protected override bool RemoveRowValue(ViewRow<TSource> key, out int oldValue)
	{
		if (!rowValues.ContainsKey(key))
		{
			oldValue = 0;
			return false;
		}
		return base.RemoveRowValue(key, out oldValue);
	}
}

/// <summary>
/// Keeps a value folded by aggregation over the items themselves. A removal leaves the state as is
/// unless the removed item equals it; then IsNotCurrent is false and the base rebuilds. Example:
/// with state 5, removing 3 keeps 5, while removing 5 triggers a full recompute.
/// </summary>
internal class LatestValueView<TSource> : IdentityAggregateView<TSource, TSource>
{
	internal LatestValueView(ViewArgument<TSource> argument, Function<TSource, TSource, TSource> aggregation)
		: base(argument, aggregation, KeepCurrent, IsNotCurrent, IdentitySelector<TSource>.Identity)
	{
	}

	protected override UnaryView<TSource, TSource> Clone(ViewArgument<TSource> argument)
	{
		return new LatestValueView<TSource>(argument, AccumulateFunction);
	}

	private static readonly Function<TSource, TSource, TSource> KeepCurrent = new Function<TSource, TSource, TSource>((Expression<Func<TSource, TSource, TSource>>)((current, x) => current));
	private static readonly Function<TSource, TSource, bool> IsNotCurrent = new Function<TSource, TSource, bool>((Expression<Func<TSource, TSource, bool>>)((current, x) => x == null || !EqualityComparer<TSource>.Default.Equals(x, current)));
}

/// <summary>
/// Reduces nullable values with an aggregation over the underlying values. Null items are skipped,
/// and an input with no non-null value yields null. The base gets a null aggregation because
/// AccumulateValue is overridden; removal checks come from LatestValueView.
/// </summary>
internal class NullableReduceView<TKey> : LatestValueView<TKey?>
	where TKey : struct
{
	private readonly Function<TKey, TKey, TKey> _aggregation;

	internal NullableReduceView(ViewArgument<TKey?> argument, Function<TKey, TKey, TKey> aggregation)
		: base(argument, null)
	{
		_aggregation = aggregation;
	}

	protected override UnaryView<TKey?, TKey?> Clone(ViewArgument<TKey?> argument)
	{
		return new NullableReduceView<TKey>(argument, _aggregation);
	}

	protected override void FinishAccumulator(ref TKey? state, bool allNull)
	{
		if (allNull)
			state = new TKey?();
	}

	/// <summary>
	/// The first non-null value after the allNull flag was set discards any leftover state and
	/// becomes the state as is; later values are combined by _aggregation. Example with an adding
	/// aggregation: null, 3, 8 give 3, then 11.
	/// </summary>
	protected override TKey? AccumulateValue(TKey? state, TKey? key, ref bool allNull)
	{
		if (!key.HasValue)
			return state;
		if (allNull)
			state = new TKey?();
		allNull = false;
		if (!state.HasValue)
			return key;
		return _aggregation.Invoke(state.Value, key.Value);
	}

	/// <summary>
	/// True makes an empty or all-null input read as null rather than throw.
	/// </summary>
	protected override bool ThrowsWhenEmpty { get { return true; } }
}

/// <summary>
/// Folds the keys selected from the items with aggregation, starting from the first non-null key as
/// NonEmptyAggregateView does. A removal whose key equals the current result forces a rebuild; any
/// other removal leaves the result as is.
/// </summary>
internal class ReduceView<TSource, TKey> : NonEmptyAggregateView<TSource, TKey, TKey>
{
	internal ReduceView(ViewArgument<TSource> argument, Function<TKey, TKey, TKey> aggregation, Function<TSource, TKey> key)
		: base(argument, aggregation, KeepCurrent, IsNotCurrent, key, IdentitySelector<TKey>.Identity)
	{
	}

	protected override UnaryView<TSource, TKey> Clone(ViewArgument<TSource> argument)
	{
		return new ReduceView<TSource, TKey>(argument, AccumulateFunction, valueSelector);
	}

	private static readonly Function<TKey, TKey, TKey> KeepCurrent = new Function<TKey, TKey, TKey>((Expression<Func<TKey, TKey, TKey>>)((current, x) => current));
	private static readonly Function<TKey, TKey, bool> IsNotCurrent = new Function<TKey, TKey, bool>((Expression<Func<TKey, TKey, bool>>)((current, x) => !EqualityComparer<TKey>.Default.Equals(x, current)));
}

/// <summary>
/// Same folding as NullableReduceView, but over nullable keys selected from the items rather than
/// over the items themselves.
/// </summary>
internal class NullableSelectReduceView<TSource, TKey> : ReduceView<TSource, TKey?>
	where TKey : struct
{
	private readonly Function<TKey, TKey, TKey> _aggregation;

	internal NullableSelectReduceView(ViewArgument<TSource> argument, Function<TKey, TKey, TKey> aggregation, Function<TSource, TKey?> key)
		: base(argument, null, key)
	{
		_aggregation = aggregation;
	}

	protected override UnaryView<TSource, TKey?> Clone(ViewArgument<TSource> argument)
	{
		return new NullableSelectReduceView<TSource, TKey>(argument, _aggregation, valueSelector);
	}

	protected override void FinishAccumulator(ref TKey? state, bool allNull)
	{
		if (allNull)
			state = new TKey?();
	}

	protected override TKey? AccumulateValue(TKey? state, TKey? key, ref bool allNull)
	{
		if (!key.HasValue)
			return state;
		if (allNull)
			state = new TKey?();
		allNull = false;
		if (!state.HasValue)
			return key;
		return _aggregation.Invoke(state.Value, key.Value);
	}

	protected override bool ThrowsWhenEmpty { get { return true; } }
}

/// <summary>
/// Tracks the minimum or the maximum key by Comparer&lt;TKey&gt;.Default, as _minimum selects; null
/// keys are ignored.
/// </summary>
internal class ExtremumView<TSource, TKey> : ReduceView<TSource, TKey>
{
	private readonly bool _minimum;
	private readonly Comparer<TKey> _comparer = Comparer<TKey>.Default;

	internal ExtremumView(ViewArgument<TSource> argument, Function<TSource, TKey> key, bool minimum)
		: base(argument, null, key)
	{
		_minimum = minimum;
	}

	protected override UnaryView<TSource, TKey> Clone(ViewArgument<TSource> argument)
	{
		return new ExtremumView<TSource, TKey>(argument, valueSelector, _minimum);
	}

	/// <summary>
	/// With all keys null, or no rows, the result is default(TKey).
	/// </summary>
	protected override void FinishAccumulator(ref TKey state, bool allNull)
	{
		if (allNull)
			state = default(TKey);
	}

	protected override TKey AccumulateValue(TKey state, TKey key, ref bool allNull)
	{
		if (key == null)
			return state;
		// The first non-null key since the flag was set is taken as is, whatever the leftover
		// state holds.
		bool first = allNull;
		allNull = false;

		if (state == null || first)
			return key;

		var compare = _comparer.Compare(key, state);
		// The result is replaced when the new key is smaller and _minimum is set, or larger and
		// _minimum is clear. Example: with _minimum true, state 5 and key 3 gives 3.
		if ((compare < 0 && _minimum) || (compare > 0 && !_minimum))
			return key;
		return state;
	}

	/// <summary>
	/// Removing a key that differs from the current extremum cannot change it. Removing one that
	/// compares equal answers false, so the base rebuilds to find the next extremum. Example: a
	/// minimum of 3 over keys 3 and 5: removing 5 keeps 3, removing 3 rebuilds.
	/// </summary>
	protected override bool CanRemoveValue(TKey state, TKey key)
	{
		if (key == null)
			return true;
		if (state == null)
			return true;
		return _comparer.Compare(key, state) != 0;
	}

	protected override bool ThrowsWhenEmpty { get { return true; } }
}
