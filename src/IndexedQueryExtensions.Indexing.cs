using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;
using System;
using System.Collections.Generic;

/// <summary>Extensions that join and combine index scanners.</summary>
internal static class IndexScanExtensions
{
    /// <summary>Returns the key function of the scanner's index definition.</summary>
    internal static Function<T, TKey> GetDefinitionFunction<T, TKey>(this IIndexScanner<T, TKey> scanner)
    {
        Argument.NotNull(scanner, "scanner");
        return scanner.Definition.GetKeyFunction<TKey>();
    }

    private static IJoinableScanner<T, TKey> AsJoinable<T, TKey>(IIndexScanner<T, TKey> scanner)
    {
        // Only scanners that implement IJoinableScanner can join, so a scanner implemented by the
        // user is refused with NotSupportedException.
        IJoinableScanner<T, TKey> joinable = scanner as IJoinableScanner<T, TKey>;
        if (joinable == null)
            throw new NotSupportedException(EMIndexing.IIndexScannerIsImplementedByUser);
        return joinable;
    }

    #region Equi Joins

    /// <summary>Correlates elements of two indexed sequences based on matching keys.</summary>
    internal static IOrderedSequence<TResult> JoinScanners<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> outer, IIndexScanner<TInner, TKey> inner,
        JoinSpecification<TOuter, TInner, TResult> specification)
    {
        // The outer scanner drives the join; the inner scanner is handed to it together with the
        // result selector, join operator and order carried in the specification.
        return AsJoinable(outer).Join<TInner, TResult>(inner, specification);
    }

    /// <summary> Correlates elements of two indexed sequences based on matching keys.</summary>
    /// <param name="outer">Left-hand (probing) side</param>
    /// <param name="inner">Right-hand (indexed) side</param>
    /// <param name="resultSelector">Function to call with each iteration value, to select values for the resulting array/tuple</param>
    /// <param name="order">The order of the results.</param>
    /// <returns>Rows of results</returns>
    public static IOrderedSequence<TResult> JoinScannersWithSelector<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> outer, IIndexScanner<TInner, TKey> inner,
        Func<TOuter, TInner, TResult> resultSelector, Order order)
    {
        // The delegate is wrapped as a Function so that it can travel with the join specification;
        // the join always compares keys for equality.
        return JoinScannersOnEqual(outer, inner, Lambda.ToFunc(resultSelector), order);
    }

    /// <summary> Correlates elements of two indexed sequences based on equal keys.</summary>
    internal static IOrderedSequence<TResult> JoinScannersOnEqual<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> outer, IIndexScanner<TInner, TKey> inner,
        Function<TOuter, TInner, TResult> resultSelector, Order order)
    {
        return JoinScannersWithOperator(outer, inner, resultSelector, JoinOperator.Equal, order);
    }

    /// <summary> Correlates elements of two indexed sequences using the given join operator.</summary>
    internal static IOrderedSequence<TResult> JoinScannersWithOperator<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> outer, IIndexScanner<TInner, TKey> inner,
        Function<TOuter, TInner, TResult> resultSelector, JoinOperator joinOperator, Order order)
    {
        Argument.NotNull(outer, "outer");
        Argument.NotNull(resultSelector, "resultSelector");
        // The inner scanner is not checked here; a null inner scanner is passed on to the joinable
        // scanner.
        return JoinScanners(outer, inner, new JoinSpecification<TOuter, TInner, TResult>(resultSelector, joinOperator, order));
    }

    /// <summary> Correlates elements of an indexed sequence with a plain sequence using the given join operator.</summary>
    internal static IOrderedSequence<TResult> JoinScannerWithSequence<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> outer, IEnumerable<TInner> inner,
        Function<TInner, TKey> innerKeySelector,
        Function<TOuter, TInner, TResult> resultSelector, JoinOperator joinOperator, Order order)
    {
        Argument.NotNull(outer, "outer");
        Argument.NotNull(innerKeySelector, "innerKeySelector");
        return JoinScannerWithSequenceSpec(outer, inner, innerKeySelector, new JoinSpecification<TOuter, TInner, TResult>(resultSelector, joinOperator, order));
    }

    internal static IOrderedSequence<TResult> JoinScannerWithSequenceSpec<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> outer, IEnumerable<TInner> inner,
        Function<TInner, TKey> innerKeySelector, JoinSpecification<TOuter, TInner, TResult> specification)
    {
        Argument.NotNull(outer, "outer");
        Argument.NotNull(innerKeySelector, "innerKeySelector");
        // The inner items have no index, so their keys come from innerKeySelector, while the outer
        // keys come from the scanner's index.
        return AsJoinable(outer).Join<TInner, TResult>(inner, innerKeySelector, specification);
    }

    #endregion

    #region Group Joins

    /// <summary>Correlates elements of two indexed sequences and groups the results.</summary>
    internal static IOrderedSequence<TResult> GroupJoinScanners<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> outer, IIndexScanner<TInner, TKey> inner,
        Function<TOuter, IEnumerable<TInner>, TResult> resultSelector, Order order)
    {
        return GroupJoinScannersSpec(outer, inner, new JoinSpecification<TOuter, IEnumerable<TInner>, TResult>(resultSelector, order));
    }

    internal static IOrderedSequence<TResult> GroupJoinScannersSpec<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> outer, IIndexScanner<TInner, TKey> inner,
        JoinSpecification<TOuter, IEnumerable<TInner>, TResult> specification)
    {
        // Each outer item is paired with the inner items that have the same key, all passed at
        // once to the result selector.
        return AsJoinable(outer).GroupJoin<TInner, TResult>(inner, specification);
    }

    /// <summary>
    /// Be aware, the inner and outer is inverse to Join.
    /// </summary>
    /// <param name="scanner">Right-Hand side(RHS), the indexed one</param>
    /// <param name="outer">Left-Hand side(LHS)</param>
    /// <param name="keySelector">Selects the key of the left-hand items.</param>
    /// <param name="resultSelector">Function to call with each group, to select the result.</param>
    /// <param name="order">The order of the results.</param>
    /// <returns>Rows of results</returns>
    internal static IOrderedSequence<TResult> JoinSequenceWithScanner<TInner, TOuter, TKey, TResult>(
        this IIndexScanner<TInner, TKey> scanner, IEnumerable<TOuter> outer,
        Function<TOuter, TKey> keySelector, Function<IEnumerable<TInner>, TOuter, TResult> resultSelector, Order order)
    {
        // The arguments of resultSelector are in reverse order: first the indexed items as a
        // group, then the outer item.
        return JoinSequenceWithScannerSpec(scanner, outer, keySelector, new JoinSpecification<IEnumerable<TInner>, TOuter, TResult>(resultSelector, order));
    }

    /// <summary>
    /// Be aware, the inner and outer is inverse to Join.
    /// </summary>
    internal static IOrderedSequence<TResult> JoinSequenceWithScannerSpec<TInner, TOuter, TKey, TResult>(
        this IIndexScanner<TInner, TKey> scanner, IEnumerable<TOuter> outer,
        Function<TOuter, TKey> keySelector, JoinSpecification<IEnumerable<TInner>, TOuter, TResult> specification)
    {
        Argument.NotNull(scanner, "scanner");
        Argument.NotNull(keySelector, "keySelector");

        // The scanner is the indexed side and the plain sequence is probed against it, the other
        // way round from the equi joins above.
        return AsJoinable(scanner).GroupJoin<TOuter, TResult>(outer, keySelector, specification);
    }

    /// <summary>Correlates elements of an indexed sequence with a plain sequence and groups the results.</summary>
    internal static IOrderedSequence<TResult> GroupJoinScannerWithSequence<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> scanner, IEnumerable<TInner> inner,
        Function<TInner, TKey> keySelector,
        Function<TOuter, IEnumerable<TInner>, TResult> resultSelector, Order order)
    {
        return GroupJoinScannerWithSequenceSpec(scanner, inner, keySelector, new JoinSpecification<TOuter, IEnumerable<TInner>, TResult>(resultSelector, order));
    }

    internal static IOrderedSequence<TResult> GroupJoinScannerWithSequenceSpec<TOuter, TInner, TKey, TResult>(
        this IIndexScanner<TOuter, TKey> scanner, IEnumerable<TInner> inner, Function<TInner, TKey> keySelector,
        JoinSpecification<TOuter, IEnumerable<TInner>, TResult> specification)
    {
        // The plain inner sequence gets its keys from keySelector; the outer keys come from the
        // scanner's index.
        return AsJoinable(scanner).GroupJoin<TInner, TResult>(inner, keySelector, specification);
    }

    #endregion

    #region Search Support

    internal static IIndexScanner<T, TKey> CreateCompositeScanner<T, TKey>(this IEnumerable<IIndexScanner<T, TKey>> scanners, Subindex<T> subindex, IndexQuery<T> indexQuery)
    {
        // The scanners are combined into a single scanner over the given subindex and query.
        return new CompositeSearch<T, TKey>(scanners, subindex, indexQuery);
    }

    internal static IIndexScanner<T, TKey> CreateLazyScanner<T, TKey>(this Func<IIndexScanner<T, TKey>> scanOp, Subindex<T> subindex, IndexQuery<T> indexQuery)
    {
        // The factory is only stored here, so the inner scanner is created later by LazySearch,
        // not at this call.
        return new LazySearch<T, TKey>(scanOp, subindex, indexQuery);
    }
    #endregion
}
