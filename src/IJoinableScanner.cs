using System.Collections.Generic;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

/// <summary>
/// The join entry points a scanner offers to query plans, with the join spelled out by a
/// <see cref="JoinSpecification{T1,T2,TResult}"/> so the result keeps its order.
/// </summary>
internal interface IJoinableScanner<T, TKey>
{
    IOrderedSequence<TResult> Join<T2, TResult>(IEnumerable<T2> source, Function<T2, TKey> keyFunction, JoinSpecification<T, T2, TResult> adapter);

    IOrderedSequence<TResult> Join<T2, TResult>(IIndexScanner<T2, TKey> source, JoinSpecification<T, T2, TResult> adapter);

    IOrderedSequence<TResult> GroupJoin<T2, TResult>(IIndexScanner<T2, TKey> keyedSource, JoinSpecification<T, IEnumerable<T2>, TResult> adapter);

    IOrderedSequence<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> unkeyedSource, Function<T2, TKey> keyFunction, JoinSpecification<IEnumerable<T>, T2, TResult> adapter);

    IOrderedSequence<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Function<T2, TKey> keyFunction, JoinSpecification<T, IEnumerable<T2>, TResult> adapter);
}
