/*
 * Plans an index search for keys on one side of a bound: Descending selects greater-than,
 * otherwise less-than, and Inclusive adds equality. GetIndexQuery calls FindGreater or FindLess
 * and reuses that query while the bound value stays the same. The Dispatch overloads combine this
 * plan with another one-sided range or with a between range. TryMerge joins two opposite one-sided
 * ranges on the same index into a BetweenPlan.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

sealed class RangePlan<T, TKey> : KeyedQuery<T, TKey>, ICompletable
{
	public readonly KeyAccessor<TKey> Bound;

	public readonly bool Inclusive, Descending;

	Function<T, bool> filterPredicate; public override Function<T, bool> Predicate
	{
		// Cached on first read as the key compared with the bound, using the operator that
		// Comparison gives.
		get { return filterPredicate == null ? (filterPredicate = this.CreateFunction( Expression.MakeBinary( this.Comparison, this.KeyBody, this.Bound.Expression ) )) : filterPredicate; }
	}

	bool ICompletable.IsCompleted
	{
		get { return Descending; }
	}

	public ExpressionType Comparison
	{
		get
		{
			// greater
			if( Descending )
			{
				if( Inclusive )
					return ExpressionType.GreaterThanOrEqual; // greater-and-or-equal
				else
					return ExpressionType.GreaterThan; // strictly greater
			}
			else // lesser
			{
				if( Inclusive )
					return ExpressionType.LessThanOrEqual; // lesser-and-or-equal
				else
					return ExpressionType.LessThan; // strictly lesser
			}
		}
	}

	public RangePlan( IndexCandidate<T> parentFactory, KeyAccessor<TKey> comparand, bool includeComparand, bool direction, Order order )
		: base( parentFactory, order )
	{
		this.Bound = comparand;
		this.Descending = direction;
		this.Inclusive = includeComparand;
	}
	public RangePlan( IndexCandidate<T> parentFactory, Expression comparand, bool includeComparand, bool direction, Order order )
		: this( parentFactory, new KeyAccessor<TKey>( comparand ), includeComparand, direction, order )
	{
	}



	IndexQuery<T> findQuery; TKey findComparand;

	public override IndexQuery<T> GetIndexQuery()
	{
		var comparand = this.Bound.GetValue();

		// Bound values are compared with object.Equals, which boxes value-type keys.
		if( findQuery == null || !object.Equals( comparand, findComparand ) )
		{
			if( Descending )
				findQuery = this.GetIndexScanner().FindGreater( comparand, Inclusive, (Func<TKey, bool>)(Lambda<Func<TKey, bool>>)KeyFilter, RequestedOrder );
			else
				findQuery = this.GetIndexScanner().FindLess( comparand, Inclusive, (Func<TKey, bool>)(Lambda<Func<TKey, bool>>)KeyFilter, RequestedOrder );

			findComparand = comparand;
		}
		return findQuery;
	}

	protected override IEnumerator<T> EnumerateWith( KeyedQuery<T, TKey> fromNextScanner )
	{
		return fromNextScanner.Dispatch( this );
	}
	public override IEnumerator<T> Dispatch( EqualityPlan<T, TKey> strategy )
	{
		return strategy.Dispatch( this );
	}
	public override IEnumerator<T> Dispatch( KeySetPlan<T, TKey> strategy )
	{
		return strategy.Dispatch( this );
	}
	public override IEnumerator<T> Dispatch( ContainsIndexQuery<T, TKey> strategy )
	{
		return strategy.Dispatch( this );
	}
	public override IEnumerator<T> Dispatch( RangePlan<T, TKey> strategy )
	{
		var newComparand = this.Bound.GetValue();
		var candidateComparand = strategy.Bound.GetValue();

		var comparands = PlanLambda( newComparand, candidateComparand );
		// For example, x > 3 against x >= 5: both are greater-than, comparands is negative, so
		// this plan's wider range is enumerated alone.
		if( this.Descending == strategy.Descending )
		{
			// optimize the trivial case of identical comparers
			// or when identical in value except for inclusion
			if( comparands == 0 )
			{
				// With equal bounds the inclusive one is wider, and when both have the same
				// inclusion either side will do.
				if( this.Inclusive == strategy.Inclusive || this.Inclusive )
					return this.GetEnumerator();
				else
					return strategy.GetEnumerator();
			}

			// in the same direction, the wider comparer covers the other one
			if( Descending ? comparands < 0 : comparands > 0 )
				return this.GetEnumerator();
			else
				return strategy.GetEnumerator();
		}
		else
		{
			// comparers of opposite direction, identical in value
			if( comparands == 0 )
			{
				// (Xx > 5 || Xx <= 5) covers every item
				if( this.Inclusive || strategy.Inclusive )
					return this.IndexSource.items.GetEnumerator();

				// (Xx > 5 || Xx < 5) -> Xx != 5
				var parameter = Expression.Parameter( typeof( T ), "x" );
				// Builds x => key(x) != bound by placing a fresh parameter into the index key
				// selector, then filters all items with it.
				var notEqual = Expression.Lambda<Func<T, bool>>( Expression.NotEqual( Lambda.ExtractBody( this.IndexSource.definition.KeySelector, parameter ), Expression.Constant( newComparand ) ), parameter );
				return System.Linq.Enumerable.Where( this.IndexSource.items, notEqual.Compile() ).GetEnumerator();
			}

			// overlapping comparers of opposite direction cover every item
			if( Descending ? comparands < 0 : comparands > 0 )
				return this.IndexSource.items.GetEnumerator();
			else
				return this.ConcatWith( strategy );
		}
	}
	public override IEnumerator<T> Dispatch( BetweenPlan<T, TKey> strategy )
	{
		var inclusive = this.Inclusive;
		var comparand = this.Bound.GetValue();
		var rangeStart = strategy.LowerBound.GetValue();
		var rangeEnd = strategy.UpperBound.GetValue();
		var keyFilter = this.KeyFilter;
		var rangeFilter = strategy.KeyFilter;

		// an empty range adds nothing
		if( BetweenPlan<T, TKey>.IsEmptyRange( rangeStart, strategy.LowerInclusive, rangeEnd, strategy.UpperInclusive ) )
			return this.GetEnumerator();

		// a range that does not reach the comparer is enumerated separately
		var edgeInclusive = this.Descending ? strategy.UpperInclusive : strategy.LowerInclusive;
		var edge = this.Descending ? rangeEnd : rangeStart;
		var comparands = PlanLambda( comparand, edge );
		if( comparands == 0 )
		{
			// At a shared edge value the two overlap only when both include it.
			if( !( edgeInclusive && inclusive ) )
				return this.ConcatWith( strategy );
		}
		else if( this.Descending ? comparands > 0 : comparands < 0 )
			return this.ConcatWith( strategy );

		// widen the comparer to the far edge of the range where that lies beyond it
		edgeInclusive = this.Descending ? strategy.LowerInclusive : strategy.UpperInclusive;
		edge = this.Descending ? rangeStart : rangeEnd;
		// For example, x > 5 and [3,8]: 5 lies above the start 3, so the search becomes x >= 3,
		// which covers both plans.
		comparands = PlanLambda( comparand, edge );
		if( comparands == 0 )
		{
			if( !inclusive && edgeInclusive )
			{
				comparand = edge;
				inclusive = edgeInclusive;
			}
		}
		else if( this.Descending ? comparands > 0 : comparands < 0 )
		{
			comparand = edge;
			inclusive = edgeInclusive;
			keyFilter = rangeFilter;
		}

		// A single greater or less search, now widened, replaces both plans.
		if( this.Descending )
			return this.GetIndexScanner().FindGreater( comparand, inclusive, (Func<TKey, bool>)(Lambda<Func<TKey, bool>>)keyFilter, C1.LiveLinq.Order.Unordered ).GetEnumerator();
		return this.GetIndexScanner().FindLess( comparand, inclusive, (Func<TKey, bool>)(Lambda<Func<TKey, bool>>)keyFilter, C1.LiveLinq.Order.Unordered ).GetEnumerator();
	}

	public override IndexQueryBase<T> TryMerge( FilterSource<T> scanner, ToggleState transformation )
	{
		if( transformation != ToggleState.Enabled )
			return base.TryMerge( scanner, transformation );

		var find = scanner as RangePlan<T, TKey>;
		if( find != null
			&& find.Descending != this.Descending // lesser && greater || greater && lesser
			&& find.RequestedOrder == this.RequestedOrder // of the same order
			&& ReferenceEquals( find.IndexSource.definition, this.IndexSource.definition ) ) // on the same index
		{
			// The key tests folded into either bound go with the range.
			var keyFilter = this.KeyFilter;
			if( find.KeyFilter != null )
				keyFilter = keyFilter.AndAlso( find.KeyFilter.Expression );
			// The greater-than bound becomes the lower edge and the less-than bound the upper one;
			// for example, x > 3 merged with x <= 9 gives (3,9].
			if( this.Descending )
				return new BetweenPlan<T, TKey>( this.IndexSource, this.Bound, this.Inclusive, find.Bound, find.Inclusive, this.RequestedOrder ) { KeyFilter = keyFilter };
			else
				return new BetweenPlan<T, TKey>( this.IndexSource, find.Bound, find.Inclusive, this.Bound, this.Inclusive, this.RequestedOrder ) { KeyFilter = keyFilter };
		}

		return base.TryMerge( scanner, transformation );
	}
}
