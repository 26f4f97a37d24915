/*
 * Plans an index search for keys that lie between a lower and an upper bound, each of them
 * inclusive or exclusive. Predicate builds the same test as an expression over the item's key.
 * GetIndexQuery asks the scanner's FindBetween for the range and reuses that query until a bound
 * value changes. When two ranges are enumerated together, overlapping ones are searched as one
 * wider range and disjoint ones are chained; every other pairing is sent to the other plan's
 * Dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

sealed class BetweenPlan<T, TKey> : KeyedQuery<T, TKey>
{
	public readonly KeyAccessor<TKey> LowerBound, UpperBound;

	public readonly bool LowerInclusive, UpperInclusive;

	public BetweenPlan( IndexCandidate<T> parentFactory, KeyAccessor<TKey> rangeStart, bool inStart, KeyAccessor<TKey> rangeEnd, bool inEnd, Order order )
		: base( parentFactory, order )
	{
		this.LowerBound = rangeStart;
		this.UpperInclusive = inEnd;
		this.UpperBound = rangeEnd;
		this.LowerInclusive = inStart;
	}
	public BetweenPlan( IndexCandidate<T> parentFactory, Expression rangeStart, bool inStart, Expression rangeEnd, bool inEnd, Order order )
		: this( parentFactory, new KeyAccessor<TKey>( rangeStart ), inStart, new KeyAccessor<TKey>( rangeEnd ), inEnd, order )
	{
	}


	/// <summary>
	/// Built on first read from two tests joined with AndAlso, the lower test and the upper test,
	/// each strict or not by its flag, and then cached.
	/// </summary>
	Function<T, bool> filterPredicate; public override Function<T, bool> Predicate
	{
		get
		{
			if( filterPredicate == null )
			{
				var leftOp = ExpressionHelper.Greater( this.KeyBody, this.LowerBound.Expression, this.LowerInclusive );
				var rightOp = ExpressionHelper.Lesser( this.KeyBody, this.UpperBound.Expression, this.UpperInclusive );
				filterPredicate = this.CreateFunction( Expression.AndAlso( leftOp, rightOp ) );
			}
			return filterPredicate;
		}
	}

	IndexQuery<T> findQuery; TKey findQueryStart, findQueryEnd;

	public override IndexQuery<T> GetIndexQuery()
	{
		var rangeStart = this.LowerBound.GetValue();
		var rangeEnd = this.UpperBound.GetValue();
		// Both bounds are read on every call. The cached query is kept only while each bound
		// equals the value it was built with, under the default equality comparer.
		if( findQuery == null || !PlanExpression( rangeStart, findQueryStart ) || !PlanExpression( rangeEnd, findQueryEnd ) )
		{
			this.findQuery = 
				this.GetIndexScanner().FindBetween( rangeStart, this.LowerInclusive, rangeEnd, this.UpperInclusive, (Func<TKey, bool>)(Lambda<Func<TKey, bool>>)this.KeyFilter, RequestedOrder );

			findQueryEnd = rangeEnd;
			findQueryStart = rangeStart;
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
		return strategy.Dispatch( this );
	}
	public override IEnumerator<T> Dispatch( BetweenPlan<T, TKey> strategy )
	{
		var thisLeft = this.LowerBound.GetValue();
		var thisRight = this.UpperBound.GetValue();
		var thatLeft = strategy.LowerBound.GetValue();
		var thatRight = strategy.UpperBound.GetValue();

		// an empty range adds nothing to the other one
		if( IsEmptyRange( thisLeft, this.LowerInclusive, thisRight, this.UpperInclusive ) )
		{
			if( IsEmptyRange( thatLeft, strategy.LowerInclusive, thatRight, strategy.UpperInclusive ) )
				return EmptyEnumerator<T>.Instance;
			return strategy.GetEnumerator();
		}
		if( IsEmptyRange( thatLeft, strategy.LowerInclusive, thatRight, strategy.UpperInclusive ) )
			return this.GetEnumerator();

		// disjoint ranges are enumerated one after the other
		var startToEnd = PlanLambda( thisLeft, thatRight );
		var endToStart = PlanLambda( thisRight, thatLeft );
		// startToEnd compares this start with the other end, and endToStart compares this end with
		// the other start. For example, with [1,5) and [5,9] endToStart is 0 and this end is
		// exclusive, so the two ranges are chained.
		if( startToEnd < 0 )
		{
			if( endToStart < 0 )
				return this.ConcatWith( strategy );
			if( endToStart == 0 && (!this.UpperInclusive || !strategy.LowerInclusive) )
				return this.ConcatWith( strategy );
		}
		else
		{
			// Here this range starts at or after the other one's end. Strictly after means
			// disjoint, and an equal point is shared only when both touching bounds include it.
			if( startToEnd > 0 )
				return this.ConcatWith( strategy );
			if( !this.LowerInclusive || !strategy.UpperInclusive )
				return this.ConcatWith( strategy );
		}

		// overlapping ranges are found as one range spanning both
		bool inclusiveStart;
		// With smallest true the lower start is kept, and with false the higher end is kept. For
		// example, [1,5] and (3,9) give [1,9).
		var startRange = intersection( thisLeft, this.LowerInclusive, thatLeft, strategy.LowerInclusive, true, out inclusiveStart );

		bool inclusiveEnd;
		var endRange = intersection( thisRight, this.UpperInclusive, thatRight, strategy.UpperInclusive, false, out inclusiveEnd );

		// EnumerateFrom sends plans that hold a key filter to Union instead of here, so no key
		// filter is passed.
		return
			this.GetIndexScanner().FindBetween( 
				startRange, inclusiveStart, endRange, inclusiveEnd, null, 
				this.CompareOrder( strategy ) 
			).GetEnumerator();
	}

	/// <summary>
	/// A start above the end means an empty range and a start below it does not. Equal bounds are
	/// empty unless both are inclusive: [4,4] holds 4, while [4,4) holds nothing.
	/// </summary>
	public static bool IsEmptyRange( TKey rangeStart, bool inStart, TKey rangeEnd, bool inEnd )
	{
		var compared = PlanLambda( rangeStart, rangeEnd );
		if( compared != 0 )
			return compared > 0;
		return !inStart || !inEnd;
	}

	/// <summary>
	/// The comparison is negated when smallest is false, so the same branches then pick the higher
	/// bound. On a tie the result is inclusive if either side is, which widens it to cover both.
	/// </summary>
	private static TKey intersection( TKey lhs, bool lhsInclusive, TKey rhs, bool rhsInclusive, bool smallest, out bool inclusiveMatch )
	{
		var comparands = PlanLambda( lhs, rhs );
		if( !smallest )
			comparands *= -1;

		TKey smallestRange;

		// same bound
		if( comparands == 0 )
		{
			smallestRange = lhs;
			inclusiveMatch = rhsInclusive || lhsInclusive;
		}

		// smallest match
		else if( comparands < 0 )
		{
			smallestRange = lhs;
			inclusiveMatch = lhsInclusive;
		}

		// larger match
		else
		{
			smallestRange = rhs;
			inclusiveMatch = rhsInclusive;
		}
		return smallestRange;
	}
}
