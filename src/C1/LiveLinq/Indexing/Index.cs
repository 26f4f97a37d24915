using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;

using C1.LiveLinq.Indexing.Search;
using System.Globalization;

namespace C1.LiveLinq.Indexing
{
    /// <summary>
    /// This is an abstact class that serves for implemetation of an index.
    /// </summary>
    /// <typeparam name="T">The type of the items in the collection.</typeparam>
    public abstract class Index<T> : IndexDefinition<T>, IIndexScanner<T>
    {
        #region Abstract methods are to be implemented by a descendant

        internal abstract void Rebuild();
        /// <summary>
        /// The public ItemCount reports this count, so it must cover every indexed item, not just
        /// the distinct keys.
        /// </summary>
        internal abstract int EntryCount { get; }
        public abstract int KeyCount { get; }

        internal abstract IndexQuery<T> QueryAll(Order order);
        internal abstract bool HasKey(Object key);
        internal abstract IndexQuery<T> FindByKey(Object key);
        internal abstract IndexQuery<T> FindByKeys(IEnumerable keys, Order order);

        internal abstract IEnumerable<TResult> JoinCore<TInner, TResult>(IEnumerable<TInner> source, Func<TInner, object> keySelector, Func<T, TInner, TResult> resultSelector, JoinOperator op);
        internal abstract IEnumerable<TResult> JoinCore<TInner, TResult>(IIndexScanner<TInner> source, Func<T, TInner, TResult> resultSelector, JoinOperator op);
        internal abstract IEnumerable<TResult> GroupJoinCore<TInner, TResult>(IIndexScanner<TInner> source, Func<T, IEnumerable<TInner>, TResult> resultSelector);
        /// <summary>
        /// In this group join the grouping runs from the inner side. Each inner item receives the
        /// sequence of index items whose key matches its selected key. If an inner item yields key
        /// 5 and three indexed items have key 5, the selector is called with those three items and
        /// that inner item.
        /// </summary>
        internal abstract IEnumerable<TResult> GroupJoinCore<TInner, TResult>(IEnumerable<TInner> source, Func<TInner, object> keySelector, Func<IEnumerable<T>, TInner, TResult> resultSelector);
        /// <summary>
        /// This overload is the mirror of the one above. Each index item receives the inner items
        /// whose selected key equals its own key.
        /// </summary>
        internal abstract IEnumerable<TResult> GroupJoinCore<TInner, TResult>(IEnumerable<TInner> source, Func<TInner, object> keySelector, Func<T, IEnumerable<TInner>, TResult> resultSelector);

        #endregion

        #region Internals
        /// <summary>
        /// Because the constructor is internal, only types in this assembly can derive from
        /// Index&lt;T&gt;. The selector, uniqueness flag and culture are kept by
        /// IndexDefinition&lt;T&gt;.
        /// </summary>
        internal Index(LambdaExpression keySelector, bool isUnique, CultureInfo culture) : base(keySelector, isUnique, culture) { }
        /// <summary>
        /// An Index is always a root scanner, so it reports no parent. A non-null parent is what
        /// distinguishes a subindex scanner from an index.
        /// </summary>
        IIndexScanner<T> IIndexScanner<T>.ParentScanner { get { return null; } }
        /// <summary>
        /// The index doubles as its own definition because it derives from
        /// IndexDefinition&lt;T&gt;. Key selector, uniqueness and culture are therefore read from
        /// this object.
        /// </summary>
        IndexDefinition<T> IIndexScanner<T>.Definition { get { return this; } }
        #endregion

        #region IIndexScanner<T> Members

        /// <summary>
        /// Gets a number of items in this index.
        /// </summary>
        public int ItemCount { get { return this.EntryCount; } }
        /// <summary>
        /// Returns all the items in this index.
        /// </summary>
        /// <param name="order">Order of the results.</param>
        /// <returns></returns>
        IndexQuery<T> IIndexScanner<T>.All(Order order)
        {
            // The interface member All maps to QueryAll, so descendants implement one method for
            // both the interface path and internal callers.
            return this.QueryAll(order);
        }
        /// <summary>
        /// Determines whether the index contains a specified union of selector values.
        /// </summary>
        /// <param name="key">An object of any type that is either equal to FieldInfo, subtype of IEnumerable or an anonymous type.</param>
        public bool ContainsKey(Object key)
        {
            return this.HasKey(key);
        }
        /// <summary>
        /// Finds items in the index that are indexed by the <paramref name="key"/>.
        /// </summary>
        /// <param name="key">A key to look for.</param>
        public IndexQuery<T> Find(Object key)
        {
            return this.FindByKey(key);
        }
        /// <summary>
        /// Finds items that correspond to the specified <paramref name="keys"/>.
        /// </summary>
        /// <param name="keys">Keys for search.</param>
        /// <param name="order">Order of the results (not applicabblle to LiveLinq.Algorithm.Hash).</param>
        public IndexQuery<T> FindKeys(IEnumerable keys, Order order)
        {
            // The keys argument is validated before it reaches FindByKeys. Descendants can
            // therefore assume a non-null sequence, though it may be empty.
            Argument.NotNull(keys, "keys");
            return this.FindByKeys(keys, order);
        }
        /// <summary>
        /// Find all items with keys greater than the <paramref name="key"/>.
        /// </summary>
        /// <param name="key">A key value.</param>
        /// <param name="inclusive">If <c>true</c>, key value must be greater than or equal to the <paramref name="key"/>,
        /// otherwise it must be greater only.</param>
        /// <param name="order">Order of the results.</param>
        /// <returns></returns>
        public IndexQuery<T> FindGreater(Object key, Boolean inclusive, Order order)
        {
            return this.FindGreaterThan(key, inclusive, order);
        }
        internal virtual IndexQuery<T> FindGreaterThan(Object key, Boolean inclusive, Order order)
        {
            // This is the default for algorithms without ordered keys. Only a descendant that
            // overrides this hook supports FindGreater; on any other index the call throws instead
            // of falling back to a scan.
            throw ExceptionFactory.CreateNotSupportedException(Algorithm.SupportsRangeQueries);
        }
        /// <summary>
        /// Find all items with keys less than the <paramref name="key"/>.
        /// </summary>
        /// <param name="key">A key value.</param>
        /// <param name="inclusive">If <c>true</c>, key value must be less than or equal to the <paramref name="key"/>,
        /// otherwise it must be less only.</param>
        /// <param name="order">Order of the results.</param>
        /// <returns></returns>
        public IndexQuery<T> FindLess(Object key, Boolean inclusive, Order order)
        {
            return this.FindLessThan(key, inclusive, order);
        }
        internal virtual IndexQuery<T> FindLessThan(Object key, Boolean inclusive, Order order)
        {
            // This default has the same rule as FindGreaterThan: FindLess throws unless a
            // descendant overrides this method.
            throw ExceptionFactory.CreateNotSupportedException(Algorithm.SupportsRangeQueries);
        }
        /// <summary>
        /// Find all items with the key between two specified.
        /// </summary>
        /// <param name="min">A minumum key value.</param>
        /// <param name="minInclusive">If <c>true</c>, key value must be greater or equal to the <paramref name="min"/>,
        /// otherwise it must be greater only.</param>
        /// <param name="max">A maximum key value.</param>
        /// <param name="maxInclusive">If <c>true</c>, key value must be less or equal to the <paramref name="max"/>,
        /// otherwise it must be less only.</param>
        /// <param name="order">Order of the results.</param>
        /// <returns></returns>
        public IndexQuery<T> FindBetween(Object min, Boolean minInclusive, Object max, Boolean maxInclusive, Order order)
        {
            return this.FindInRange(min, minInclusive, max, maxInclusive, order);
        }
        internal virtual IndexQuery<T> FindInRange(Object min, Boolean minInclusive, Object max, Boolean maxInclusive, Order order)
        {
            // This default has the same rule as FindGreaterThan: FindBetween throws unless a
            // descendant overrides this method.
            throw ExceptionFactory.CreateNotSupportedException(Algorithm.SupportsRangeQueries);
        }
        /// <summary>
        /// Searches for keys that start with the specified string. Preferred algorith: RBIndex.
        /// </summary>
        /// <param name="value">A left substring of a key.</param>
        /// <param name="keyPredicate">Matches keys for which the predicate returns true.</param>
        /// <param name="order">This parameter currently has no effect.</param>
        /// <returns>Tuples of key (string) and items; the key is a subset of <paramref name="value"/> that matched.</returns>
        public IndexQuery<T, String> FindStartingWith(String value, Func<String, Boolean> keyPredicate, Order order)
        {
            // The prefix must be non-null before it is passed on. The keyPredicate argument is
            // handed to FindByPrefix exactly as given.
            Argument.NotNull(value, "value");
            return this.FindByPrefix(value, keyPredicate, order);
        }
        internal virtual IndexQuery<T, String> FindByPrefix(String value, Func<String, Boolean> keyPredicate, Order order)
        {
            // Prefix search is reported as Algorithm.PrefixSearch, separately from range search. A
            // descendant may therefore support one without the other.
            throw ExceptionFactory.CreateNotSupportedException(Algorithm.PrefixSearch);
        }
        /// <summary>
        /// Performs join of this index with an enumeration using the <paramref name="op"/> join operator.
        /// </summary>
        /// <typeparam name="T2">Type of the inner enumeration items.</typeparam>
        /// <typeparam name="TResult">An anonymous tyoe member of which are items of the first collection and the inner item.</typeparam>
        /// <param name="source">The inner collection.</param>
        /// <param name="keySelector">Member selector evaluated on objects of the inner collection selecting keys to compare.</param>
        /// <param name="resultSelector">Member selector used to create a new anonymous object.</param>
        /// <param name="op">Join operator.</param>
        /// <returns>An enumeration of new objects.</returns>
        public IEnumerable<TResult> Join<T2, TResult>(IEnumerable<T2> source, Func<T2, Object> keySelector, Func<T, T2, TResult> resultSelector, JoinOperator op)
        {
            // All three delegates and the source are checked here, in the public entry point.
            // Every JoinCore override therefore receives non-null arguments without repeating the
            // checks.
            Argument.NotNull(source, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            return this.JoinCore<T2, TResult>(source, keySelector, resultSelector, op);
        }
        /// <summary>
        /// Performs join of two indices using the <paramref name="op"/> join operator.
        /// </summary>
        /// <typeparam name="T2">Type of the inner collection items.</typeparam>
        /// <typeparam name="TResult">An anonymous type member of which are items of the first collection and the inner item.</typeparam>
        /// <param name="source">The inner collection.</param>
        /// <param name="resultSelector">Member selector used to create a new anonymous object.</param>
        /// <param name="op">Join operator.</param>
        /// <returns>An enumeration of new objects.</returns>
        public IEnumerable<TResult> Join<T2, TResult>(IIndexScanner<T2> source, Func<T, T2, TResult> resultSelector, JoinOperator op)
        {
            // This overload takes no key selector, because the key comes from the other index's
            // scanner. Only the source and the result selector need checking.
            Argument.NotNull(source, "source");
            Argument.NotNull(resultSelector, "resultSelector");
            return this.JoinCore<T2, TResult>(source, resultSelector, op);
        }
        /// <summary>
        /// Performs group join to an index. The index must be compound.
        /// </summary>
        /// <typeparam name="T2">Type of the inner collection items.</typeparam>
        /// <typeparam name="TResult">An anonymous type member of which are items of the first collection and the inner collection.</typeparam>
        /// <param name="source">The inner B-Tree index.</param>
        /// <param name="resultSelector">Member selector used to create a new anonymous object.</param>
        /// <returns>An enumeration of new objects.</returns>
        public IEnumerable<TResult> GroupJoin<T2, TResult>(IIndexScanner<T2> source, Func<T, IEnumerable<T2>, TResult> resultSelector)
        {
            // The key comes from the inner scanner's definition, so no key selector is taken. The
            // remaining arguments are checked before GroupJoinCore runs.
            Argument.NotNull(source, "source");
            Argument.NotNull(resultSelector, "resultSelector");
            return this.GroupJoinCore<T2, TResult>(source, resultSelector);
        }
        /// <summary>
        /// Performs group join of a collection to an index.
        /// </summary>
        /// <typeparam name="T2">Type of the inner collection items.</typeparam>
        /// <typeparam name="TResult">An anonymous type member of which are items of the first collection and the inner collection.</typeparam>
        /// <param name="source">The inner collection.</param>
        /// <param name="keySelector">Key selector.</param>
        /// <param name="resultSelector">Member selector used to create a new anonymous object.</param>
        /// <returns>An enumeration of new objects.</returns>
        public IEnumerable<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, Object> keySelector, Func<IEnumerable<T>, T2, TResult> resultSelector)
        {
            // This overload groups index items under each inner item. Its arguments are checked
            // before dispatch to the matching GroupJoinCore overload.
            Argument.NotNull(source, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            return this.GroupJoinCore<T2, TResult>(source, keySelector, resultSelector);
        }
        /// <summary>
        /// Performs group join of a collection to an index.
        /// </summary>
        /// <typeparam name="T2">Type of the inner collection items.</typeparam>
        /// <typeparam name="TResult">An anonymous type member of which are items of the first collection and the inner collection.</typeparam>
        /// <param name="source">The inner collection.</param>
        /// <param name="keySelector">Key selector.</param>
        /// <param name="resultSelector">Member selector used to create a new anonymous object.</param>
        /// <returns>An enumeration of new objects.</returns>
        public IEnumerable<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, Object> keySelector, Func<T, IEnumerable<T2>, TResult> resultSelector)
        {
            // This overload groups inner items under each index item. Overload resolution picks
            // the core method by the shape of resultSelector.
            Argument.NotNull(source, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            return this.GroupJoinCore<T2, TResult>(source, keySelector, resultSelector);
        }
        #endregion
    }
}
