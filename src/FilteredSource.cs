/*
 * Filters an enumerable with a predicate and offers no index plans, because CreatePlan returns
 * IndexCandidate<T>.Empty.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;

sealed class FilteredSource<T> : FilterSource<T>
{
	public Function<T, bool> Predicate2;
	public readonly IEnumerable<T> Source;
						 
	public override Function<T, bool> Predicate
	{
		get { return Predicate2; }
	}

	public FilteredSource( IEnumerable<T> enumerable, Function<T, bool> filter )
	{
		this.Predicate2 = filter;
		this.Source = enumerable;
	}

	public override IEnumerator<T> GetEnumerator()
	{
		// The iterator body runs on the first MoveNext, so Predicate2 is read at that point, not
		// when GetEnumerator is called.
		var match = Predicate2.AsDelegate();

		using( var enumerator = Source.GetEnumerator() )
			while( enumerator.MoveNext() )
			{
				var item = enumerator.Current;
				if( match( item ) )
					yield return item;
			}
	}

	protected override IndexCandidate<T> CreatePlan( LambdaExpression condition, bool terminal )
	{
		return IndexCandidate<T>.Empty;
	}
}
