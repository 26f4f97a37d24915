/*
 * Plans an index search for items whose key equals any of several values. The values are held as
 * KeyAccessor entries in insertion order, and the constructor adds the first one. AddKey appends
 * more keys and drops the cached query, key array and predicate, so all three are rebuilt for the
 * new count. GetIndexQuery reuses its FindKeys query until some key value changes. The Dispatch
 * overloads pair this set with another set, a contains source or a range, and search only the keys
 * the other side does not cover.
 */
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

sealed class KeySetPlan<T, TKey> : KeyedQuery<T, TKey>
{
	public readonly System.Collections.Generic.LinkedList<KeyAccessor<TKey>> KeyValues = new System.Collections.Generic.LinkedList<KeyAccessor<TKey>>();

	public System.Collections.Generic.IEnumerable<KeyAccessor<TKey>> Entries
	{
		get { return this.KeyValues; }
	}

	/// <summary>
	/// findQueryKeys must be cleared, because GetIndexQuery sizes that array from the key count
	/// only when it is null.
	/// </summary>
	public void AddKey( KeyAccessor<TKey> key )
	{
		this.KeyValues.AddLast( key );

		this.findQuery = null;
		this.findQueryKeys = null;
		this.filterPredicate = null;
	}

	public KeySetPlan( IndexCandidate<T> parentFactory, KeyAccessor<TKey> key, Order order )
		: base( parentFactory, order )
	{
		this.KeyValues.AddLast( key );
	}
	public KeySetPlan( IndexCandidate<T> parentFactory, Expression key, Order order )
		: this( parentFactory, new KeyAccessor<TKey>( key ), order )
	{
	}

	Function<T, bool> filterPredicate; public override Function<T, bool> Predicate
	{
		get
		{
			// Builds key == k1 OrElse key == k2 and so on, nested to the left in list order; a
			// single key leaves the bare equality.
			if( filterPredicate == null )
			{
				var param = this.KeyBody;
				Expression expr = null;
				for( var node = this.KeyValues.First; node != null; node = node.Next )
				{
					var equal = Expression.Equal( param, node.Value.Expression );
					if( expr == null )
						expr = equal;
					else
						expr = Expression.OrElse( expr, equal );
				}
				filterPredicate = this.CreateFunction( expr );
			}
			return filterPredicate;
		}
	}

	IndexQuery<T> findQuery;
	TKey[] findQueryKeys;

	public override IndexQuery<T> GetIndexQuery()
	{
		// One slot per entry, in list order, holding the values the cached query was built from.
		if( this.findQueryKeys == null )
			this.findQueryKeys = new TKey[this.KeyValues.Count];

		if( this.findQuery == null )
		{
			var idx = 0;
			foreach( var key in this.Entries )
				this.findQueryKeys[idx++] = key.GetValue();

			return this.findQuery = this.GetIndexScanner().FindKeys( FilterKeys( this.findQueryKeys ), this.RequestedOrder );
		}
		else
		{
			// Each key is read again. Any value that differs from its slot drops the query, but
			// the loop goes on so that every slot holds the new value before the single rebuild.
			var idx = 0;
			foreach( var key in this.Entries )
			{
				var oldKey = this.findQueryKeys[idx];
				var newKey = key.GetValue();
				if( !PlanExpression( oldKey, newKey ) )
					this.findQuery = null;
				this.findQueryKeys[idx++] = newKey;
			}
			if( this.findQuery == null )
				this.findQuery = this.GetIndexScanner().FindKeys( FilterKeys( this.findQueryKeys ), this.RequestedOrder );
			return this.findQuery;
		}
	}

	protected override System.Collections.Generic.IEnumerator<T> EnumerateWith( KeyedQuery<T, TKey> fromNextScanner )
	{
		return fromNextScanner.Dispatch( this );
	}
	public override System.Collections.Generic.IEnumerator<T> Dispatch( EqualityPlan<T, TKey> strategy )
	{
		return strategy.Dispatch( this );
	}
	public override System.Collections.Generic.IEnumerator<T> Dispatch( KeySetPlan<T, TKey> strategy )
	{
		// Fills a set with this plan's keys; a failed Add for the other plan's key, at its first
		// appearance there, counts it as shared.
		var idx = new System.Collections.Generic.HashSet<TKey>();
		foreach( var key in this.Entries )
			idx.Add( key.GetValue() );

		var count = 0;
		var others = new System.Collections.Generic.HashSet<TKey>();
		foreach( var key in strategy.Entries )
		{
			var keyValue = key.GetValue();
			if( others.Add( keyValue ) && !idx.Add( keyValue ) )
				count++;
		}

		if( count == 0 )
			return ConcatWith( strategy );

		// For example, this {1,2,3} with other {2,3} gives count 2, which is not below the other's
		// two entries, so this plan alone is enumerated. With other {3,4}, count is 1, idx becomes
		// {1,2,3,4} and one FindKeys call covers both.
		if( this.KeyValues.Count < count )
		{
			if( strategy.KeyValues.Count >= count )
				return strategy.GetEnumerator();
		}
		else if( strategy.KeyValues.Count <= count )
			return this.GetEnumerator();

		// idx now holds every key of both plans, so one search yields every item of either plan,
		// in the order CompareOrder returns.
		return this.GetIndexScanner().FindKeys( idx, this.CompareOrder( strategy ) ).GetEnumerator();
	}
	public override System.Collections.Generic.IEnumerator<T> Dispatch( ContainsIndexQuery<T, TKey> strategy )
	{
		var idx = new System.Collections.Generic.HashSet<TKey>();
		foreach( var key in this.Entries )
			idx.Add( key.GetValue() );

		int count = 0, atLeast = 0;
		// atLeast counts the source values, repeats included, since the source need not be a set;
		// a repeated value counts as shared once.
		var others = new System.Collections.Generic.HashSet<TKey>();
		foreach( var key in strategy.Source.GetValue() )
		{
			atLeast++;
			if( others.Add( key ) && !idx.Add( key ) )
				count++;
		}

		if( count == 0 )
			return ConcatWith( strategy );

		// Further down, a source with no more values than shared keys lies wholly inside this set,
		// so this plan alone covers it.
		if( this.KeyValues.Count < count )
		{
			if( atLeast >= count )
				return strategy.GetEnumerator();
		}
		else if( atLeast <= count )
			return this.GetEnumerator();

		return this.GetIndexScanner().FindKeys( idx, this.CompareOrder( strategy ) ).GetEnumerator();
	}
	public override System.Collections.Generic.IEnumerator<T> Dispatch( RangePlan<T, TKey> strategy )
	{
		var comparand = strategy.Bound.GetValue();
		// Only keys outside the range are kept, because keys inside it are already produced by the
		// range's own enumeration.
		var newKeys = new System.Collections.Generic.List<TKey>( this.KeyValues.Count );
		foreach( var key in this.Entries )
		{
			var keyValue = key.GetValue();
			// For example, keys {1,5,9} against x < 5 keep 5 and 9 and leave 1 to the range.
			var compareResult = PlanLambda( keyValue, comparand );
			bool isCovered;
			if( strategy.Descending )
				isCovered = strategy.Inclusive ? compareResult >= 0 : compareResult > 0;
			else
				isCovered = strategy.Inclusive ? compareResult <= 0 : compareResult < 0;

			if( !isCovered )
				newKeys.Add( keyValue );
		}

		if( newKeys.Count == 0 )
			return strategy.GetEnumerator();

		return Sequence.Concat<T>( this.GetIndexScanner().FindKeys( newKeys, this.CompareOrder( strategy ) ), strategy.GetEnumerator() );
	}
	public override System.Collections.Generic.IEnumerator<T> Dispatch( BetweenPlan<T, TKey> strategy )
	{
		var rangeStart = strategy.LowerBound.GetValue();
		var rangeEnd = strategy.UpperBound.GetValue();

		var newKeys = new System.Collections.Generic.List<TKey>( this.KeyValues.Count );
		// The offsets turn strictness into integer tests: an exclusive start needs a comparison of
		// at least +1, and an exclusive end at most -1. For example, with (2,8] the key 2 compares
		// 0 with the start and is kept as uncovered.
		var inStart = strategy.LowerInclusive ? 0 : +1;
		var inEnd = strategy.UpperInclusive ? 0 : -1;
		foreach( var key in this.Entries )
		{
			var keyValue = key.GetValue();
			var isCovered = PlanLambda( keyValue, rangeStart ) >= inStart
				&& PlanLambda( keyValue, rangeEnd ) <= inEnd;

			if( !isCovered )
				newKeys.Add( keyValue );
		}

		if( newKeys.Count == 0 )
			return strategy.GetEnumerator();

		// Kept keys lie outside the range, so the two results are chained without removing
		// repeats.
		return Sequence.Concat<T>(
			this.GetIndexScanner().FindKeys( newKeys, this.CompareOrder( strategy ) ),
			strategy.GetEnumerator()
		);
	}

	public override IndexQueryBase<T> TryMerge( FilterSource<T> parentFactory, ToggleState transformation )
	{
		// Key sets merge only when merging is disabled, the same switch that EqualityPlan uses.
		if( transformation != ToggleState.Disabled )
			return base.TryMerge( parentFactory, transformation );

		var findEqualRhs = parentFactory as EqualityPlan<T, TKey>;
		// When the two can join, the equality plan's TryMerge adds its key to this set through
		// AddKeysTo and returns this set.
		if( findEqualRhs != null )
			return findEqualRhs.TryMerge( this, transformation );

		var findKeysRhs = parentFactory as KeySetPlan<T, TKey>;
		if( findKeysRhs != null && this.CanJoinKeys( findKeysRhs ) )
		{
			// The other set's keys, where they can join, are appended to this plan, which is then
			// returned in its place.
			this.AddKeys( findKeysRhs );
			return this;
		}

		return base.TryMerge( parentFactory, transformation );
	}

	private void AddKeys( KeySetPlan<T, TKey> result )
	{
		// Each key goes through AddKey, so caches are reset once per added key, and repeated
		// values stay as separate entries.
		foreach( var key in result.KeyValues )
			this.AddKey( key );
	}
}
