/*
 * Pairs each outer item with the group of inner items whose keys match and passes both to the
 * result selector, producing a live group join. Results are built lazily and cached, and _init
 * rebuilds them when either input's index is stale or the current culture has changed. _correlate
 * chooses a strategy based on which inputs expose an index scanner, and records the output order
 * when that order is known. Clone and WithOrder return the same instance when nothing changes;
 * otherwise they build a new join that reuses the selectors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;
using C1.LiveLinq.Optimization.LogicalOperators;

internal sealed class LiveJoin<T0, T1, T2, T3> : JoinBase<T0, T1, T2, T3>
{
	private Function<T0, IEnumerable<T1>, T3> _op;

	public Function<T0, IEnumerable<T1>, T3> ResultSelector
	{
		get { return _op; }
		private set { _op = value; }
	}

	#region Internal methods

	public override LambdaExpression BuildResultExpression()
	{
		return ResultSelector.Expression;
	}

	private Function<IEnumerable<T1>, T0, T3> _ro;
	/// <summary>
	/// Builds the argument-swapped selector once and caches it. It is needed when only the inner
	/// side has a scanner, because the join is then driven from the inner side.
	/// </summary>
	private Function<IEnumerable<T1>, T0, T3> _getResultSelectorReversed()
	{
		if (_ro == null)
			_ro = ResultSelector.Swap();
		return _ro;
	}

	/// <summary>
	/// _r records that inversion was already attempted, so a null result from InvertFirst is cached
	/// as well instead of being recomputed on every access.
	/// </summary>
	private bool _r;
	private Function<T3, T0> _ryf;
	internal override Function<T3, T0> OuterInverse
	{
		get
		{
			if (!_r)
			{
				_ryf = ResultSelector.InvertFirst();
				_r = true;
			}
			return _ryf;
		}
	}

	#endregion

	#region Constructor

	public LiveJoin(IEnumerable<T0> outer, IEnumerable<T1> inner, Expression<Func<T0, T2>> outerKeySelector, Expression<Func<T1, T2>> innerKeySelector, Expression<Func<T0, IEnumerable<T1>, T3>> resultSelector, C1.LiveLinq.Order order)
		: this(IndexedQueryExtensions.ToIndexableSequence(Argument.ArgNotNull(outer, "outer")), IndexedQueryExtensions.ToIndexableSequence(Argument.ArgNotNull(inner, "inner")), Lambda.ToFunc(Argument.ArgNotNull(outerKeySelector, "outerKeySelector")), Lambda.ToFunc(Argument.ArgNotNull(innerKeySelector, "innerKeySelector")), Lambda.ToFunc(Argument.ArgNotNull(resultSelector, "resultSelector")), order)
	{ }

	public LiveJoin(SourceBase<T0> outer, SourceBase<T1> inner, Function<T0, T2> outerKeySelector, Function<T1, T2> innerKeySelector, Function<T0, IEnumerable<T1>, T3> resultSelector, C1.LiveLinq.Order order)
		: base(OperatorType.Join, new JoinInput<T0>(Argument.ArgNotNull(outer, "outer"), Argument.ArgNotNull(outerKeySelector, "outerKeySelector")), new JoinInput<T1>(Argument.ArgNotNull(inner, "inner"), Argument.ArgNotNull(innerKeySelector, "innerKeySelector")), order)
	{
		if (resultSelector == null)
			throw new ArgumentNullException("resultSelector");

		ResultSelector = resultSelector;
	}

	internal LiveJoin(JoinInput<T0> outer, JoinInput<T1> inner, Function<T0, IEnumerable<T1>, T3> resultSelector, C1.LiveLinq.Order order)
		: base(OperatorType.Join, outer, inner, order)
	{
		ResultSelector = resultSelector;
	}

	#endregion

	#region IQuery

	private OrderSpec<T3> _order;

	public override OrderSpec<T3> Order
	{
		get
		{
			_init();
			return _order;
		}
	}

	IEnumerable<T3> _data;

	private IEnumerable<T3> _mk;
	private CultureInfo _lCulture;

	private void _init()
	{
		// The ordered merge path builds its key comparer from CurrentCulture, so a culture change
		// must force a rebuild, just as stale indexes do.
		if (_data == null || outerInput.IsIndexStale || innerInput.IsIndexStale || _lCulture != CultureInfo.CurrentCulture)
		{
			_data = _correlate();
			// Marking the index versions only after rebuilding ties the next staleness check to
			// the state that _data was built from.
			outerInput.MarkIndexVersion();
			innerInput.MarkIndexVersion();
			_lCulture = CultureInfo.CurrentCulture;
		}
	}

	private IEnumerable<T3> _correlate()
	{
		// Cleared first so that any strategy without a known order leaves Order reporting null.
		_order = null;

		var o0 = outerInput.Prepare();
		var o1 = innerInput.Prepare();
		IEnumerable<T3> enumerable;

		if (o0.indexScanner == null)
		{
			if (o1.indexScanner == null)
			{
				// With no scanners and no requested order, plain LINQ GroupJoin is used and _order
				// stays null.
				if (SortOrder == C1.LiveLinq.Order.None)
					return Enumerable.GroupJoin(o0.items, o1.items, o0.keySelector.AsDelegate(), o1.keySelector.AsDelegate(), ResultSelector.AsDelegate());

				// The sorted path derives its output order from the outer key and the result
				// selector.
				_order = OrderSpec<T3>.Combine<IEnumerable<T1>, T0, T3, T2>(SortOrder, outerInput.KeySelector, null, ResultSelector);
				IComparer<T2> comparer = ComparerExtensions.CreateKeyComparer<T0, T2>(outerInput.KeySelector.Expression, true, CultureInfo.CurrentCulture);
				// Merge-joins the raw sources using a culture-aware comparer; Ascending passes
				// true, and any other order passes false.
				_mk = Algorithms.RBGroupMergeJoin<T0, T1, T2, T3>(outerInput.Source, innerInput.Source, outerInput.KeySelector.AsDelegate(), innerInput.KeySelector.AsDelegate(), comparer, SortOrder == C1.LiveLinq.Order.Ascending, ResultSelector.AsDelegate());
				return _mk;
			}

			// Only the inner side is indexed, so outer items are looked up against the inner
			// scanner using the swapped selector.
			var inner = new JoinSpecification<IEnumerable<T1>, T0, T3>(_getResultSelectorReversed(), SortOrder);
			enumerable = IndexScanExtensions.JoinSequenceWithScannerSpec<T1, T0, T2, T3>(o1.indexScanner, o0.items, o0.keySelector, inner);
		}
		else
		{
			// enumerate with lookup:
			var outer = new JoinSpecification<T0, IEnumerable<T1>, T3>(ResultSelector, JoinOperator.Equal, SortOrder);
			if (o1.indexScanner == null)
				enumerable = IndexScanExtensions.GroupJoinScannerWithSequenceSpec<T0, T1, T2, T3>(o0.indexScanner, o1.items, o1.keySelector, outer);
			else
				enumerable = IndexScanExtensions.GroupJoinScannersSpec<T0, T1, T2, T3>(o0.indexScanner, o1.indexScanner, outer);
		}

		// Scanner-based results that implement IOrderedSequence report their own order; other
		// results leave _order null.
		var ro = enumerable as IOrderedSequence<T3>;
		if (ro != null)
		{
			_order = ro.Order;
		}
		return enumerable;
	}

	public override IEnumerator<T3> GetEnumerator()
	{
		this._init();
		return this._data.GetEnumerator();
	}

	public override IBinaryOperator Clone(IOperator a, IOperator b)
	{
		// Compares by reference, so the same instance is returned when both sources are unchanged.
		if ((object)this.OuterInput.Source == a && (object)this.InnerInput.Source == b)
			return this;

		return new LiveJoin<T0, T1, T2, T3>(a as SourceBase<T0>, b as SourceBase<T1>, this.OuterInput.KeySelector, this.InnerInput.KeySelector, this.ResultSelector, SortOrder);
	}

	#endregion

	#region Modifications

	public override IOrderableOperator WithOrder(C1.LiveLinq.Order value)
	{
		if (value == this.SortOrder)
			return this;

		// Reuses the existing inputs and selector and changes only the sort order.
		return new LiveJoin<T0, T1, T2, T3>(this.outerInput, this.innerInput, this.ResultSelector, value);
	}

	#endregion
}
