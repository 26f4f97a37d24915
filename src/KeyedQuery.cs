/*
 * Common base for index plans keyed by TKey. Enumerating two plans together is a double dispatch:
 * EnumerateFrom calls the subclass's EnumerateWith, which calls the other plan's Dispatch overload
 * for this plan's own type. The subclasses route each pairing to the one class that combines it,
 * and any pairing left unhandled falls back to a Union of both. The base also holds the key filter
 * folded in by TryMerge, the default key comparisons and helpers for reaching the index scanner.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

abstract class KeyedQuery<T, TKey> : IndexQueryBase<T>
{
	/// <summary>
	/// A key test folded in by TryMerge; null means there is none.
	/// </summary>
	public Function<TKey, bool> KeyFilter;

	protected abstract IEnumerator<T> EnumerateWith( KeyedQuery<T, TKey> fromNextScanner );

	protected KeyedQuery( IndexCandidate<T> parentFactory, Order order )
		: base( parentFactory, order )
	{
	}


	// ReSharper disable RedundantNameQualifier

	protected static int PlanLambda( TKey a, TKey b )
	{
		// Uses Comparer<TKey>.Default, so every range and covering check depends on the ordering
		// that comparer gives the keys.
		return System.Collections.Generic.Comparer<TKey>.Default.Compare( a, b );
	}

	protected static bool PlanExpression( TKey a, TKey b )
	{
		return System.Collections.Generic.EqualityComparer<TKey>.Default.Equals( a, b );
	}

	// ReSharper restore RedundantNameQualifier


	private IEnumerator<T> concat( IEnumerable<T> enumerable )
	{
		// Union is deferred and drops repeated items under the default equality of T, so an item
		// matched by both plans appears once.
		return System.Linq.Enumerable.Union( this, enumerable ).GetEnumerator();
	}

	public sealed override IEnumerator<T> Enumerate( IndexQueryBase<T> fromNextScanner )
	{
		var scanner = fromNextScanner as KeyedQuery<T, TKey>;
		return this.EnumerateFrom( scanner );
	}

	public IEnumerator<T> EnumerateFrom( KeyedQuery<T, TKey> fromNextScanner )
	{
		// The covering checks of Dispatch do not see a folded key test, so such plans are united.
		if( this.KeyFilter != null || fromNextScanner.KeyFilter != null )
			return this.concat( fromNextScanner );
		return this.EnumerateWith( fromNextScanner );
	}

	public virtual IEnumerator<T> Dispatch( EqualityPlan<T, TKey> strategy )
	{
		return this.concat( strategy );
	}
	public virtual IEnumerator<T> Dispatch( KeySetPlan<T, TKey> strategy )
	{
		return this.concat( strategy );
	}
	public virtual IEnumerator<T> Dispatch( ContainsIndexQuery<T, TKey> strategy )
	{
		return this.concat( strategy );
	}
	public virtual IEnumerator<T> Dispatch( RangePlan<T, TKey> strategy )
	{
		return this.concat( strategy );
	}
	public virtual IEnumerator<T> Dispatch( BetweenPlan<T, TKey> strategy )
	{
		return this.concat( strategy );
	}


	/// <summary>
	/// Whether the keys of the other plan can join this plan's in one key set: both search the same
	/// index under the same parent, and neither holds a folded key test, as a set has one for all its keys.
	/// </summary>
	protected bool CanJoinKeys( KeyedQuery<T, TKey> other )
	{
		return ReferenceEquals( other.IndexSource.definition, this.IndexSource.definition ) && ReferenceEquals( other.IndexSource.items, this.IndexSource.items ) && other.KeyFilter == null && this.KeyFilter == null;
	}

	protected IEnumerable<TKey> FilterKeys( IEnumerable<TKey> keys )
	{
		return KeyFilter == null ? keys : System.Linq.Enumerable.Where( keys, KeyFilter.AsDelegate() );
	}

	protected IIndexScanner<T, TKey> GetIndexScanner()
	{
		// The factory is invoked on every call, and the as cast yields null when the scanner is
		// not typed for TKey.
		return this.IndexSource.scannerFactory.Invoke() as IIndexScanner<T, TKey>;
	}

	public static KeyAccessor<TKey> ToConstant( System.Linq.Expressions.Expression expression )
	{
		return expression.ToConst<TKey>();
	}

	public sealed override Type KeyType
	{
		get
		{
			return typeof( TKey );
		}
	}

	public override IndexQueryBase<T> TryMerge( FilterSource<T> parentFactory, ToggleState transformation )
	{
		// Key tests are folded in only when merging is enabled.
		if( transformation != ToggleState.Enabled )
			return base.TryMerge( parentFactory, transformation );

		// The result of InvertSubstitution is used as a key test below; when it is null, the base
		// merge is used instead.
		var accessorLambda = Lambda.InvertSubstitution( (System.Linq.Expressions.LambdaExpression)parentFactory.Predicate.Expression, this.IndexSource.definition.KeySelector );
		if( accessorLambda == null )
			return base.TryMerge( parentFactory, transformation );

		this.KeyFilter = this.KeyFilter.AndAlso( accessorLambda as System.Linq.Expressions.Expression<Func<TKey, bool>> );

		// This plan, now holding both tests, is returned to stand in place of the merged source.
		return this;
	}
}
