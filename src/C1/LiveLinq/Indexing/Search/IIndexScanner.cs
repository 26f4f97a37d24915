using System;
using System.Collections;
using System.Collections.Generic;

namespace C1.LiveLinq.Indexing.Search
{
    /// <summary>
    /// Searches an index whose key type is not known to the caller; keys are passed as objects.
    /// </summary>
    /// <typeparam name="T">The type of the indexed items.</typeparam>
    public interface IIndexScanner<T>
    {
        /// <summary>Gets the definition of the searched index.</summary>
        IndexDefinition<T> Definition { get; }

        /// <summary>Gets the scanner that produced the query this scanner searches in, or null for an index.</summary>
        IIndexScanner<T> ParentScanner { get; }

        /// <summary>Gets the number of distinct keys.</summary>
        int KeyCount { get; }

        /// <summary>Returns all items in the given key order.</summary>
        IndexQuery<T> All(Order order);

        /// <summary>Tells whether some item has the key.</summary>
        bool ContainsKey(object key);

        /// <summary>Finds the items with the key.</summary>
        IndexQuery<T> Find(object key);

        /// <summary>Finds the items with any of the keys.</summary>
        IndexQuery<T> FindKeys(IEnumerable keys, Order order);

        /// <summary>Finds the items whose key is greater than (or equal to) the key.</summary>
        IndexQuery<T> FindGreater(object key, bool inclusive, Order order);

        /// <summary>Finds the items whose key is less than (or equal to) the key.</summary>
        IndexQuery<T> FindLess(object key, bool inclusive, Order order);

        /// <summary>Finds the items whose key lies between the two keys.</summary>
        IndexQuery<T> FindBetween(object min, bool minInclusive, object max, bool maxInclusive, Order order);

        /// <summary>Finds the items whose string key starts with the value.</summary>
        IndexQuery<T, string> FindStartingWith(string value, Func<string, bool> keyPredicate, Order order);

        /// <summary>Joins the items with those of another index of the same key type.</summary>
        IEnumerable<TResult> Join<T2, TResult>(IIndexScanner<T2> source, Func<T, T2, TResult> resultSelector, JoinOperator op);

        /// <summary>Joins the items with a sequence by the keys the selector gives.</summary>
        IEnumerable<TResult> Join<T2, TResult>(IEnumerable<T2> source, Func<T2, object> keySelector, Func<T, T2, TResult> resultSelector, JoinOperator op);

        /// <summary>Gives each item the items of another index with its key.</summary>
        IEnumerable<TResult> GroupJoin<T2, TResult>(IIndexScanner<T2> source, Func<T, IEnumerable<T2>, TResult> resultSelector);

        /// <summary>Gives each item of the sequence the indexed items with its key.</summary>
        IEnumerable<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, object> keySelector, Func<IEnumerable<T>, T2, TResult> resultSelector);

        /// <summary>Gives each indexed item the items of the sequence with its key.</summary>
        IEnumerable<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, object> keySelector, Func<T, IEnumerable<T2>, TResult> resultSelector);
    }

    /// <summary>
    /// Searches an index by keys of a known type.
    /// </summary>
    /// <typeparam name="T">The type of the indexed items.</typeparam>
    /// <typeparam name="TKey">The type of the keys.</typeparam>
    public interface IIndexScanner<T, TKey> : IIndexScanner<T>
    {
        /// <summary>Returns all items in the given key order.</summary>
        new IndexQuery<T, TKey> All(Order order);

        /// <summary>Tells whether some item has the key.</summary>
        bool ContainsKey(TKey key);

        /// <summary>Returns the distinct keys in the given order.</summary>
        IEnumerable<TKey> Keys(Order order);

        /// <summary>Finds the items with the key.</summary>
        IndexQuery<T, TKey> Find(TKey key);

        /// <summary>Finds the items with any of the keys.</summary>
        IndexQuery<T, TKey> FindKeys(IEnumerable<TKey> keys, Order order);

        /// <summary>Finds the items whose key is greater than (or equal to) the key.</summary>
        IndexQuery<T, TKey> FindGreater(TKey key, bool inclusive, Func<TKey, bool> keyPredicate, Order order);

        /// <summary>Finds the items whose key is less than (or equal to) the key.</summary>
        IndexQuery<T, TKey> FindLess(TKey key, bool inclusive, Func<TKey, bool> keyPredicate, Order order);

        /// <summary>Finds the items whose key lies between the two keys.</summary>
        IndexQuery<T, TKey> FindBetween(TKey min, bool minInclusive, TKey max, bool maxInclusive, Func<TKey, bool> keyPredicate, Order order);

        /// <summary>Joins the items with a sequence by the keys the selector gives.</summary>
        IEnumerable<TResult> Join<T2, TResult>(IEnumerable<T2> source, Func<T2, TKey> keySelector, Func<T, T2, TResult> resultSelector, JoinOperator op);

        /// <summary>Joins the items with those of another index.</summary>
        IEnumerable<TResult> Join<T2, TResult>(IIndexScanner<T2, TKey> source, Func<T, T2, TResult> resultSelector, JoinOperator op);

        /// <summary>Gives each item the items of another index with its key.</summary>
        IEnumerable<TResult> GroupJoin<T2, TResult>(IIndexScanner<T2, TKey> source, Func<T, IEnumerable<T2>, TResult> resultSelector);

        /// <summary>Gives each item of the sequence the indexed items with its key.</summary>
        IEnumerable<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, TKey> keySelector, Func<IEnumerable<T>, T2, TResult> resultSelector);

        /// <summary>Gives each indexed item the items of the sequence with its key.</summary>
        IEnumerable<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, TKey> keySelector, Func<T, IEnumerable<T2>, TResult> resultSelector);
    }
}
