/*
 * Filter sources built on index scans. IndexScanSource enumerates an underlying source unchanged
 * and plans which of that source's indexes can serve a predicate. PrefixFilter is a string-keyed
 * query that matches keys starting with a value read at query time. OrFilter joins two keyed
 * queries into one disjunctive filter that has no index plan of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

internal sealed class IndexScanSource<T> : FilterSource<T>
{
    private readonly SourceBase<T> _scanSource;

    /// <summary>
    /// No predicate of its own; all items of the scanned source pass through.
    /// </summary>
    public override Function<T, bool> Predicate
    {
        get
        {
            return null;
        }
    }

    public IndexScanSource(SourceBase<T> scanSource)
    {
        this._scanSource = scanSource;
    }

    public override IEnumerator<T> GetEnumerator()
    {
        return _scanSource.GetEnumerator();
    }

    /// <summary>
    /// An existing index matching the predicate is preferred. If there is none, and ordered results
    /// are requested on an already-indexed source, a default index is created and flagged as
    /// created. With no index at all, the empty candidate is returned.
    /// </summary>
    protected override IndexCandidate<T> CreatePlan(LambdaExpression predicate, bool orderResult)
    {
        bool created = false;
        IIndexScanner<T> index = _scanSource.Indexes.Find(predicate);

        if (index == null && orderResult && _scanSource.Indexes.IsIndexed)
        {
            index = _scanSource.Indexes.FindOrCreateDefault(predicate);
            created = true;
        }

        if (index == null)
        {
            return IndexCandidate<T>.Empty;
        }

        return new IndexCandidate<T>(() => index, index.Definition, _scanSource, created, _scanSource.Indexes);
    }
}

internal class PrefixFilter<T> : KeyedQuery<T, string>
{
    private readonly KeyAccessor<string> _left;
    private string _innerOther;
    private IndexQuery<T> _innerQuery;
    private Function<T, bool> _innerPredicate;

    public PrefixFilter(IndexCandidate<T> scanPlan, KeyAccessor<string> left, Order order)
        : base(scanPlan, order)
    {
        this._left = left;
    }

    /// <summary>
    /// When two prefix filters are combined, the result is a Union of both, which drops duplicate
    /// items. Any other caller enumerates starting from this filter.
    /// </summary>
    protected override IEnumerator<T> EnumerateWith(KeyedQuery<T, string> caller)
    {
        return caller is PrefixFilter<T> ? System.Linq.Enumerable.Union(caller, this).GetEnumerator() : caller.EnumerateFrom(this);
    }

    /// <summary>
    /// The index query is cached against the last prefix value. For example, if the accessor's
    /// value changes from "ab" to "ac", the next call runs a new FindStartingWith search.
    /// </summary>
    public override IndexQuery<T> GetIndexQuery()
    {
        // if the Key has changed, create a new query
        var otherStr = _left.GetValue();
        if (this._innerQuery == null || _innerOther != otherStr)
        {
            _innerQuery = this.GetIndexScanner().FindStartingWith(otherStr, (Func<string, bool>)KeyFilter, RequestedOrder);
            _innerOther = otherStr;
        }

        return _innerQuery;
    }

    public override Function<T, bool> Predicate
    {
        get
        {
            // Built once: StartsWith with the key body as the string and the accessor's constant
            // parameter as the prefix.
            if (_innerPredicate == null)
            {
                // search for values with a given prefix
                var expr = Lambda.ExtractBody<string, string, bool>(
                    (str, value) => str.StartsWith(value), KeyBody, _left.ConstantParameter);
                _innerPredicate = CreateFunction(expr);
            }
            return _innerPredicate;
        }
    }
}

internal sealed class OrFilter<T, TKey> : FilterSource<T>
{
    /// <summary>
    /// Both sides must have the same key type, and the combined predicate reuses the first side's
    /// parameter.
    /// </summary>
    private readonly KeyedQuery<T, TKey> _first;
    private readonly KeyedQuery<T, TKey> _second;
    private Function<T, bool> _predicate;

    public OrFilter(KeyedQuery<T, TKey> first, KeyedQuery<T, TKey> second)
    {
        this._first = first;
        this._second = second;
    }

    public override Function<T, bool> Predicate
    {
        get
        {
            if (_predicate == null)
            {
                // Each side's predicate-and-key-test is joined with OrElse, so the second side is
                // tested only when the first fails.
                BinaryExpression body = Expression.OrElse(SideBody(_first), SideBody(_second));
                _predicate = new Function<T, bool>(body, _first.Predicate.Parameter);
            }
            return _predicate;
        }
    }

    // A side stands for its predicate and its key test folded by &&, put on its key.
    private static Expression SideBody(KeyedQuery<T, TKey> side)
    {
        return side.Predicate.Body.SafeAndAlso(side.KeyFilter == null ? null : side.KeyFilter.Expression.ExtractBody(side.KeyBody));
    }

    /// <summary>
    /// Enumeration is handed to the first query, which takes the second one into account.
    /// </summary>
    public override IEnumerator<T> GetEnumerator()
    {
        return _first.EnumerateFrom(_second);
    }

    /// <summary>
    /// An OR of two queries offers no index plan, so the predicate must be checked item by item.
    /// </summary>
    protected override IndexCandidate<T> CreatePlan(LambdaExpression predicate, bool orderResult)
    {
        return IndexCandidate<T>.Empty;
    }

    /// <summary>
    /// Refreshes both sides so that neither keeps stale cached state.
    /// </summary>
    public override void Refresh()
    {
        _first.Refresh();
        _second.Refresh();
    }
}
