/*
 * Plans an index search for items whose key equals one value, read through KeyValue. When a key
 * filter is set, it is tested once against that value, and a rejected key gives an empty result
 * without a search. Otherwise GetQuery reuses the scanner's Find query until the value changes.
 * The Dispatch overloads check, for each other plan kind, whether one side already covers the
 * other, and TryMerge turns equality plans into key sets.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

sealed class EqualityPlan<T, TKey> : KeyedQuery<T, TKey>
{
	public readonly KeyAccessor<TKey> KeyValue;

	public EqualityPlan( IndexCandidate<T> parentFactory, KeyAccessor<TKey> key )
		: base( parentFactory, C1.LiveLinq.Order.Unordered )
	{
		this.KeyValue = key;
	}
	public EqualityPlan( IndexCandidate<T> parentFactory, System.Linq.Expressions.Expression key )
		: this( parentFactory, new KeyAccessor<TKey>( key ) )
	{
	}


	Function<T, bool> filterPredicate; public override Function<T, bool> Predicate
	{
		get { return filterPredicate == null ? ( filterPredicate = this.CreateFunction( Expression.Equal( this.KeyBody, this.KeyValue.Expression ) ) ) : filterPredicate; }
	}

	IndexQuery<T> findQuery; TKey findQueryKey;
	public override IndexQuery<T> GetIndexQuery()
	{
		var key = this.KeyValue.GetValue();
		// With a single key the filter needs checking only once; a rejected key is answered with a
		// FindKeys call for no keys.
		if( KeyFilter != null && !KeyFilter.Invoke( key ) )
			return this.GetIndexScanner().FindKeys( new TKey[0], RequestedOrder );
		return this.GetQuery( key );
	}

	private IndexQuery<T> GetQuery( TKey key )
	{
		// The cache is tied to the key value it was built for, compared with the default equality
		// comparer.
		if( findQuery == null || !PlanExpression( key, findQueryKey ) )
		{
			findQuery = this.GetIndexScanner().Find( key );
			findQueryKey = key;
		}
		return findQuery;
	}
	public override IEnumerator<T> GetEnumerator()
	{
		var key = this.KeyValue.GetValue();
		if( KeyFilter != null && !KeyFilter.Invoke( key ) )
			return EmptyEnumerator<T>.Instance;
		return this.GetQuery( key ).GetEnumerator();
	}

	protected override IEnumerator<T> EnumerateWith( KeyedQuery<T, TKey> fromNextScanner )
	{
		return fromNextScanner.Dispatch( this );
	}
	public override IEnumerator<T> Dispatch( EqualityPlan<T, TKey> strategy )
	{
		// Equal keys select the same items, so one side is enough; different keys share no item,
		// and the two are chained.
		if( !PlanExpression( this.KeyValue.GetValue(), strategy.KeyValue.GetValue() ) )
			return this.ConcatWith( strategy );

		return this.GetEnumerator();
	}
	public override IEnumerator<T> Dispatch( KeySetPlan<T, TKey> strategy )
	{
		// Finding this key among the set's entries means the set already yields every item this
		// plan would.
		var needle = this.KeyValue.GetValue();
		foreach( var key in strategy.Entries )
			if( PlanExpression( needle, key.GetValue() ) )
				return strategy.GetEnumerator();

		return this.ConcatWith( strategy );
	}
	public override IEnumerator<T> Dispatch( ContainsIndexQuery<T, TKey> strategy )
	{
		var key = this.KeyValue.GetValue();
		// Source values are read from strategy.Source and scanned until one equals this key.
		foreach( var containee in strategy.Source.GetValue() )
			if( PlanExpression( key, containee ) )
				return strategy.GetEnumerator();

		return this.ConcatWith( strategy );
	}
	public override IEnumerator<T> Dispatch( RangePlan<T, TKey> strategy )
	{
		var key = KeyValue.GetValue();
		// Descending marks a greater-than bound. For example, key 7 against x >= 7 gives
		// comparands 0 and is covered; against x > 7 it is not, and the two plans are chained.
		var comparands = PlanLambda( key, strategy.Bound.GetValue() );

		bool isCovered;
		if( strategy.Descending )
			isCovered = strategy.Inclusive ? comparands >= 0 : comparands > 0;
		else
			isCovered = strategy.Inclusive ? comparands <= 0 : comparands < 0;

		if( isCovered )
			return strategy.GetEnumerator();

		return this.ConcatWith( strategy );
	}
	public override IEnumerator<T> Dispatch( BetweenPlan<T, TKey> strategy )
	{
		var key = KeyValue.GetValue();

		// a key before the range start is not covered by the range
		var startComparison = PlanLambda( key, strategy.LowerBound.GetValue() );
		// For example, with the range (3,8] a key of 3 gives startComparison 0, which counts as
		// outside because the start is exclusive.
		if( strategy.LowerInclusive ? startComparison < 0 : startComparison <= 0 )
			return this.ConcatWith( strategy );

		// a key after the range end is not covered by the range
		var endComparison = PlanLambda( key, strategy.UpperBound.GetValue() );
		if( strategy.UpperInclusive ? endComparison > 0 : endComparison >= 0 )
			return this.ConcatWith( strategy );

		return strategy.GetEnumerator();
	}

	public override IndexQueryBase<T> TryMerge( FilterSource<T> parentFactory, ToggleState transformation )
	{
		// Equality plans merge only when merging is disabled, and only with a plan whose keys can
		// join theirs.
		if( transformation != ToggleState.Disabled )
			return base.TryMerge( parentFactory, transformation );

		// Another equality plan yields a new two-key set. An existing key set gets this key added
		// and is returned, so that set object itself changes.
		var keyedRhs = parentFactory as KeyedQuery<T, TKey>;
		if( keyedRhs != null && this.CanJoinKeys( keyedRhs ) )
		{
			var findEqualRhs = keyedRhs as EqualityPlan<T, TKey>;
			if( findEqualRhs != null )
				return this.MergeWith( findEqualRhs );

			var findKeysRhs = keyedRhs as KeySetPlan<T, TKey>;
			if( findKeysRhs != null )
				return this.AddKeysTo( findKeysRhs );
		}

		return base.TryMerge( parentFactory, transformation );
	}

	public KeySetPlan<T, TKey> AddKeysTo( KeySetPlan<T, TKey> result )
	{
		result.AddKey( this.KeyValue );

		return result;
	}

	public KeySetPlan<T, TKey> MergeWith( EqualityPlan<T, TKey> rhs )
	{
		// The new set starts with this key and then takes the other one. It carries no key filter,
		// since CanJoinKeys required that neither plan have one.
		var result = new KeySetPlan<T, TKey>( this.IndexSource, this.KeyValue, C1.LiveLinq.Order.Unordered );
		result.AddKey( rhs.KeyValue );
		return result;
	}
}
