#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

#endregion

namespace C1.LiveLinq.Indexing
{
  /// <summary>
  /// Provides methods for searching an <see cref="Index{T,TKey}">index</see> containing entries
  /// of a certain type <typeparamref name="T" /> with keys of a certain type <typeparamref name="TKey" />.
  /// </summary>
  /// <typeparam name="T">The entry type whose keys in an index are searched.</typeparam>
  /// <typeparam name="TKey">The type of keys in the index.</typeparam>
  public abstract class Index<T, TKey> : Index<T>,
    IJoinableScanner<T, TKey>,
    IIndexScanner<T, TKey>
  {
    /// <summary>
    /// Typed key selector for this index; the untyped base only keeps its expression, so typed
    /// lookups such as GetKeyFunction read this field.
    /// </summary>
    internal readonly Function<T, TKey> KeyFunction;

    #region Scanner Methods

    /// <summary>
    /// When implemented by inheriting classes, provides a
    /// query expression that gets all entries in an index, 
    /// sorted by key.
    /// </summary>
    /// <param name="order">Indicates whether the matches
    /// should be sorted by key in ascending or descending 
    /// order; or is undefined.</param>
    /// <returns>Returns an indexed query object 
    /// whose enumeration produces all entries in the index 
    /// associated with keys matched by the query.
    /// </returns>
    public abstract IndexQuery<T, TKey> All( Order order );

    /// <summary>
    /// When implemented by inheriting classes, indicates whether the 
    /// key is contained in the index.
    /// </summary>
    /// <param name="key">The key to search for in the index.</param>
    /// <returns>Returns <c>true</c> if index contains key, otherwise <c>false</c>.</returns>
    public abstract Boolean ContainsKey( TKey key );

    /// <summary>
    /// Returns all keys in the index, sorted by key.
    /// </summary>
    /// <param name="order">Indicates whether the matches
    /// should be sorted by key in ascending or descending 
    /// order; or is undefined.</param>
    public abstract IEnumerable<TKey> Keys( Order order );

    /// <summary>
    /// Finds all entries in the index associated with the given key.
    /// </summary>
    /// <param name="key"></param>
    /// <returns>Returns an indexed query object whose enumeration produces 
    /// all entries in the index associated with the given key, if 
    /// there are any; otherwise produces an empty sequence.
    /// </returns>
    public abstract IndexQuery<T, TKey> Find( TKey key );

    /// <summary>
    /// When implemented by derived classes, attempts to find all
    /// entries with any of the given keys.
    /// </summary>
    /// <param name="keys">The keys for which there is a match
    /// if there is at least one entry associated with such a key.
    /// </param>
    /// <param name="order">Indicates in what order the entries should be returned:
    /// <item><term><see cref="Order.Ascending">Ascending</see></term>
    /// <description>The entries are returned in ascending order of key comparison.</description></item>
    /// <item><term><see cref="Order.Descending">Descending</see></term>
    /// <description>The entries are returned in descending order of key comparison.</description></item>
    /// <item><term><see cref="Order.Undefined">Undefined</see></term>
    /// <description>The entries are returned in the order of searched keys.</description></item>
    /// </param>
    /// <returns>Returns an indexed query object whose enumeration produces 
    /// all entries in the index associated with keys if there are 
    /// any; otherwise produces an empty sequence.
    /// </returns>
    public abstract IndexQuery<T, TKey> FindKeys( IEnumerable<TKey> keys, Order order );

    /// <summary>
    /// Gets an expression tree representing the key selector used by
    /// the index.
    /// </summary>
    public Expression<Func<T, TKey>> KeySelector
    {
      get { return KeyFunction.Expression; }
    }

    /// <summary>
    /// Exposes the typed key function to the untyped base, which cannot name TKey.
    /// </summary>
    internal override Object KeyFunctionObject
    {
      get { return KeyFunction; }
    }

    /// <summary>
    /// The key expression goes to the base for KeySelector, KeyType and display, and the compiled
    /// function stays here for evaluation.
    /// </summary>
    internal Index( Function<T, TKey> keyFunction, Boolean keyIsUnique, CultureInfo locale )
      : base( keyFunction.Expression, keyIsUnique, locale )
    {
      this.KeyFunction = keyFunction;
    }

    /// <summary>
    /// The untyped scanner entry points are sealed so derived indexes only override the typed
    /// members, and both paths reach the same implementation.
    /// </summary>
    internal sealed override IndexQuery<T> QueryAll( Order order )
    {
      return All( order );
    }

    /// <summary>
    /// Untyped callers pass keys as object; every untyped entry point converts through here so
    /// conversion rules stay in one place.
    /// </summary>
    internal static TKey ConvertKey( object value )
    {
      return IndexedQueryExtensions.ConvertTo<TKey>( value );
    }

    internal sealed override Boolean HasKey( object key )
    {
      return ContainsKey( ConvertKey( key ) );
    }

    /// <summary>
    /// Finds an entry in the index associated with the given key.
    /// </summary>
    /// <remarks>
    /// This method is equivalent to <c>Find( key ).Single()</c>.
    /// </remarks>
    /// <param name="key"></param>
    /// <returns>Returns an entry in the index associated with the given key.</returns>
    /// <exception cref="InvalidOperationException">Thrown if there is
    /// no entry associated with the key in the index.</exception>
    public virtual T FindSingle( TKey key )
    {
      // Single throws when there is no match and also when a non-unique key has more than one
      // entry.
      return Find( key ).Single();
    }

    internal sealed override IndexQuery<T> FindByKey( object key )
    {
      return Find( ConvertKey( key ) );
    }

    internal sealed override IndexQuery<T> FindByKeys( System.Collections.IEnumerable keys, Order order )
    {
      // The untyped key sequence is turned into a typed sequence before the typed FindKeys runs.
      return FindKeys( IndexedQueryExtensions.AsTypedSequence<TKey>( keys ), order );
    }

    internal sealed override IndexQuery<T> FindGreaterThan( object key, bool inclusive, Order order )
    {
      // Untyped range calls pass a null key predicate, meaning no extra key filter.
      return FindGreater( ConvertKey( key ), inclusive, null, order );
    }

    /// <summary>
    /// Finds all entries larger than <paramref name="key" /> in the index.
    /// </summary>
    /// <param name="key">The key in the index that is the lower bound of entries being selected.</param>
    /// <param name="inclusive">Indicates whether or not the match is inclusive, that is whether or
    /// not <paramref name="key" /> should be included if it is present in the index.</param>
    /// <param name="keyPredicate">An optional additional filter to apply in constant time on keys in the index.</param>
    /// <param name="order">Indicates in what order the entries should be returned.</param>
    /// <returns>Returns an indexed query object whose enumeration gets entries found.</returns>
    public virtual IndexQuery<T, TKey> FindGreater( TKey key, Boolean inclusive, Func<TKey, Boolean> keyPredicate, Order order )
    {
      // The base class has no range support; an algorithm whose SupportsRangeQueries is true must
      // override FindGreater, FindLess and FindBetween.
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsRangeQueries );
    }

    internal sealed override IndexQuery<T> FindLessThan( object key, bool inclusive, Order order )
    {
      return FindLess( ConvertKey( key ), inclusive, null, order );
    }

    /// <summary>
    /// Finds all entries smaller than <paramref name="key" /> in the index.
    /// </summary>
    /// <param name="key">The key in the index that is the upper bound of entries being selected.</param>
    /// <param name="inclusive">Indicates whether or not the match is inclusive, that is whether or
    /// not <paramref name="key" /> should be included if it is present in the index.</param>
    /// <param name="keyPredicate">An optional additional filter to apply in constant time on keys in the index.</param>
    /// <param name="order">Indicates in what order the entries should be returned.</param>
    /// <returns>Returns an indexed query object whose enumeration gets entries found.</returns>
    public virtual IndexQuery<T, TKey> FindLess( TKey key, Boolean inclusive, Func<TKey, Boolean> keyPredicate, Order order )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsRangeQueries );
    }

    internal sealed override IndexQuery<T> FindInRange( object minKey, Boolean minInclusive, object maxKey, Boolean maxInclusive, Order order )
    {
      return FindBetween( ConvertKey( minKey ), minInclusive, ConvertKey( maxKey ), maxInclusive, null, order );
    }

    /// <summary>
    /// Finds all entries between <paramref name="min" /> and <paramref name="max" /> in the index.
    /// </summary>
    /// <param name="min">The key in the index that is the lower bound of entries being selected.</param>
    /// <param name="minInclusive">Indicates whether or not the match is inclusive, that is whether or
    /// not <paramref name="min" /> should be included if it is present in the index.</param>
    /// <param name="max">The key in the index that is the upper bound of entries being selected.</param>
    /// <param name="maxInclusive">Indicates whether or not the match is inclusive, that is whether or
    /// not <paramref name="max" /> should be included if it is present in the index.</param>
    /// <param name="keyPredicate">An optional additional filter to apply in constant time on keys in the index.</param>
    /// <param name="order">Indicates in what order the entries should be returned.</param>
    /// <returns>Returns an indexed query object whose enumeration gets entries found.</returns>
    public virtual IndexQuery<T, TKey> FindBetween( TKey min, bool minInclusive, TKey max, bool maxInclusive, Func<TKey, Boolean> keyPredicate, Order order )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsRangeQueries );
    }

    /// <summary>
    /// Adapts an object-returning selector to TKey with a plain cast, so a key of another runtime
    /// type throws InvalidCastException when the selector runs, not when the adapter is built.
    /// </summary>
    private static Func<THave, TKey> FuncObject2FuncTKey<THave>( Func<THave, object> keySelector )
    {
      // Captures the delegate in a local so the lambda holds only that delegate.
      Func<THave, object> localCopy = keySelector;
      return x => (TKey) localCopy( x );
    }

    internal sealed override IEnumerable<TResult> JoinCore<THave, TResult>( IEnumerable<THave> source, Func<THave, object> keySelector, Func<T, THave, TResult> resultSelector, JoinOperator op )
    {
      return Join( source, FuncObject2FuncTKey( keySelector ), resultSelector, op );
    }

    /// <summary>
    /// Performs a query correlating two sources using a matching function.
    /// </summary>
    /// <remarks>
    /// This case is special because the indexed query tests for matches between all pairs of keys
    /// (as is supported by indexes), unlike in <see cref="Queryable.Join{TOuter,TInner,TKey,TResult}" />
    /// which only supports equality between pairs of keys.
    /// </remarks>
    public IEnumerable<TResult> Join<T2, TResult> ( IEnumerable<T2> source, Func<T2, TKey> keySelector, Func<T, T2, TResult> resultSelector, JoinOperator op )
    {
      Argument.NotNull( source, "source" );
      Argument.NotNull( keySelector, "keySelector" );
      Argument.NotNull( resultSelector, "resultSelector" );

      // The delegate is wrapped by ToFunc into a Function so the virtual Join below can take it;
      // the result selector and operator travel together in one JoinSpecification.
      return Join( source, keySelector.ToFunc(), new JoinSpecification<T, T2, TResult>( resultSelector, op ) );
    }

    IOrderedSequence<TResult> IJoinableScanner<T, TKey>.Join<T2, TResult>( IEnumerable<T2> source, Function<T2, TKey> keyFunction, JoinSpecification<T, T2, TResult> adapter )
    {
      return Join( source, keyFunction, adapter );
    }

    /// <summary>
    /// Default for algorithms without joins; the public Join overloads pass through here and so
    /// throw NotSupported unless a derived index overrides it.
    /// </summary>
    internal virtual IOrderedSequence<TResult> Join<T2, TResult>( IEnumerable<T2> source, Function<T2, TKey> keyFunction, JoinSpecification<T, T2, TResult> adapter )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsJoin );
    }

    /// <summary>
    /// Performs a query correlating two sources using a matching function.
    /// </summary>
    /// <remarks>
    /// This case is special because the indexed query tests for matches between all pairs of keys
    /// (as is supported by indexes), unlike in <see cref="Queryable.Join{TOuter,TInner,TKey,TResult}" />
    /// which only supports equality between pairs of keys.
    /// </remarks>
    public IEnumerable<TResult> Join<T2, TResult>( IIndexScanner<T2, TKey> source, Func<T, T2, TResult> resultSelector, JoinOperator op )
    {
      Argument.NotNull( source, "source" );
      Argument.NotNull( resultSelector, "resultSelector" );

      return Join( source, new JoinSpecification<T, T2, TResult>( resultSelector, op ) );
    }

    IOrderedSequence<TResult> IJoinableScanner<T, TKey>.Join<T2, TResult>( IIndexScanner<T2, TKey> source, JoinSpecification<T, T2, TResult> adapter )
    {
      return Join( source, adapter );
    }

    internal virtual IOrderedSequence<TResult> Join<T2, TResult>( IIndexScanner<T2, TKey> source, JoinSpecification<T, T2, TResult> adapter )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsJoin );
    }

    internal sealed override IEnumerable<TResult> JoinCore<TInner, TResult>( IIndexScanner<TInner> source, Func<T, TInner, TResult> join, JoinOperator op )
    {
      // The cast assumes the inner scanner has the same key type; any other key type throws
      // InvalidCastException here.
      return Join( (IIndexScanner<TInner, TKey>) source, new JoinSpecification<T, TInner, TResult>( join, op ) );
    }

    /// <summary>
    /// The source is the keyed index whose entries are grouped under each entry of this index.
    /// </summary>
    internal virtual IOrderedSequence<TResult> GroupJoin<TInner, TResult>( IIndexScanner<TInner, TKey> source, JoinSpecification<T, IEnumerable<TInner>, TResult> adapter )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsGroupJoin );
    }

    IOrderedSequence<TResult> IJoinableScanner<T, TKey>.GroupJoin<T2, TResult>( IIndexScanner<T2, TKey> keyedSource, JoinSpecification<T, IEnumerable<T2>, TResult> adapter )
    {
      return GroupJoin( keyedSource, adapter );
    }

    /// <summary>
    /// Performs a query joining the entries of the current index to an index query per entry.
    /// </summary>
    public IEnumerable<TResult> GroupJoin<T2, TResult>( IIndexScanner<T2, TKey> source, Func<T, IEnumerable<T2>, TResult> resultSelector )
    {
      Argument.NotNull( source, "source" );
      Argument.NotNull( resultSelector, "resultSelector" );

      return GroupJoin( source, new JoinSpecification<T, IEnumerable<T2>, TResult>( resultSelector ) );
    }

    // Reference: http://msdn.microsoft.com/en-us/library/bb535054.aspx
    internal sealed override IEnumerable<TResult> GroupJoinCore<THave, TResult>( IIndexScanner<THave> source, Func<T, IEnumerable<THave>, TResult> resultSelector )
    {
      Argument.NotNull( source, "source" );

      // Like the untyped Join, this cast requires the source to share TKey.
      var source2 = (IIndexScanner<THave, TKey>) source;
      return GroupJoin( source2, resultSelector );
    }

    /// <summary>
    /// This overload groups entries of this index under each source item, so the grouped side is
    /// IEnumerable of T.
    /// </summary>
    internal virtual IOrderedSequence<TResult> GroupJoin<T2, TResult>( IEnumerable<T2> source, Function<T2, TKey> keyFunction, JoinSpecification<IEnumerable<T>, T2, TResult> adapter )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsGroupJoin );
    }

    IOrderedSequence<TResult> IJoinableScanner<T, TKey>.GroupJoin<T2, TResult>( IEnumerable<T2> unkeyedSource, Function<T2, TKey> keyFunction, JoinSpecification<IEnumerable<T>, T2, TResult> adapter )
    {
      return GroupJoin( unkeyedSource, keyFunction, adapter );
    }

    /// <summary>
    /// Performs a query joining the entries of the current index to an index query per entry.
    /// </summary>
    public IEnumerable<TResult> GroupJoin<T2, TResult>( IEnumerable<T2> source, Func<T2, TKey> keySelector, Func<IEnumerable<T>, T2, TResult> resultSelector )
    {
      Argument.NotNull( source, "source" );
      Argument.NotNull( keySelector, "keySelector" );
      Argument.NotNull( resultSelector, "resultSelector" );

      return GroupJoin( source, keySelector.ToFunc(), new JoinSpecification<IEnumerable<T>, T2, TResult>( resultSelector ) );
    }

    internal sealed override IEnumerable<TResult> GroupJoinCore<THave, TResult>( IEnumerable<THave> inner, Func<THave, object> innerKeyFunc, Func<IEnumerable<T>, THave, TResult> resultSelector )
    {
      return GroupJoin( inner, FuncObject2FuncTKey( innerKeyFunc ), resultSelector );
    }

    /// <summary>
    /// This overload groups source items under each entry of this index, the reverse of the
    /// overload above.
    /// </summary>
    internal virtual IOrderedSequence<TResult> GroupJoin<T2, TResult>( IEnumerable<T2> source, Function<T2, TKey> keyFunction, JoinSpecification<T, IEnumerable<T2>, TResult> adapter )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsGroupJoin );
    }

    IOrderedSequence<TResult> IJoinableScanner<T, TKey>.GroupJoin<T2, TResult>( IEnumerable<T2> source, Function<T2, TKey> keyFunction, JoinSpecification<T, IEnumerable<T2>, TResult> adapter )
    {
      return GroupJoin( source, keyFunction, adapter );
    }

    /// <summary>
    /// Performs a query joining the entries of the current index to an index query per entry.
    /// </summary>
    public IEnumerable<TResult> GroupJoin<T2, TResult>( IEnumerable<T2> source, Func<T2, TKey> keySelector, Func<T, IEnumerable<T2>, TResult> resultSelector )
    {
      Argument.NotNull( source, "source" );
      Argument.NotNull( keySelector, "keySelector" );
      Argument.NotNull( resultSelector, "resultSelector" );

      return GroupJoin( source, keySelector.ToFunc(), new JoinSpecification<T, IEnumerable<T2>, TResult>( resultSelector ) );
    }

    internal override IEnumerable<TResult> GroupJoinCore<THave, TResult>( IEnumerable<THave> source,
      Func<THave, object> keySelector, Func<T, IEnumerable<THave>, TResult> resultSelector )
    {
      return GroupJoin( source, FuncObject2FuncTKey( keySelector ), resultSelector );
    }

    #endregion
  }
}
