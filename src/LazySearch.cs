/*
 * Wraps a scanner that is fetched through a delegate each time an operation needs it, so the
 * answers follow whatever scanner the delegate returns at that moment. When the delegate returns
 * null, every operation behaves as if the index were empty: no keys, a count of zero, and empty
 * queries, groups and joins. Find, Join and GroupJoin return query objects that hold a per-scanner
 * function and reach the delegate through their owning LazySearch, so the scanner is looked up
 * when they are enumerated, not when they are created. Subindexes are wrapped in a further
 * LazySearch with the same deferred lookup.
 */
using System;
using System.Collections.Generic;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;

// Searches a scanner that is obtained on demand and may be missing
internal sealed class LazySearch<TSource, TKey> : IndexScanner<TSource, TKey>
{
    /// <summary>
    /// Called on every access and its result is not cached, so two calls within one operation chain
    /// may see different scanners.
    /// </summary>
    private readonly Func<IIndexScanner<TSource, TKey>> _getScanner;

    public LazySearch(Func<IIndexScanner<TSource, TKey>> getScanner, Subindex<TSource> subindex, IndexQuery<TSource> indexQuery)
        : base(subindex, indexQuery)
    {
        this._getScanner = getScanner;
    }

    /// <summary>
    /// A missing scanner counts as zero keys.
    /// </summary>
    public override int KeyCount
    {
        get
        {
            var scanner = _getScanner();
            if (scanner == null)
            {
                return 0;
            }

            return scanner.KeyCount;
        }
    }

    /// <summary>
    /// Returns false when the delegate gives no scanner.
    /// </summary>
    public override bool ContainsKey(TKey key)
    {
        var scanner = _getScanner();
        if (scanner == null)
        {
            return false;
        }

        return scanner.ContainsKey(key);
    }

    public override IEnumerable<TKey> Keys(Order order)
    {
        var ord = order;
        // The delegate fetches the scanner and returns either its key enumerator in the captured
        // order or an empty enumerator when there is no scanner.
        return Sequence.MakeEnumerable(delegate()
       {
           var scanner = _getScanner();
           if (scanner == null)
           {
               return EmptyEnumerator<TKey>.Instance;
           }

           return scanner.Keys(ord).GetEnumerator();
       });
    }

    /// <summary>
    /// The query only keeps the per-scanner function; no scanner is fetched until it is used.
    /// </summary>
    protected override IndexQuery<TSource, TKey> Find(Func<IIndexScanner<TSource, TKey>, IndexQuery<TSource, TKey>> subindexQuery, Order order)
    {
        return new LazySearchQuery(this, subindexQuery, order);
    }

    protected override IOrderedSequence<TResult> Join<TInner, TResult>(Func<IIndexScanner<TSource, TKey>, IEnumerable<TResult>> process, JoinSpecification<TSource, TInner, TResult> processor)
    {
        return new LazyJoinQuery<TInner, TResult>(this, process, processor);
    }

    protected override IOrderedSequence<TResult> GroupJoin<TResult>(Func<IIndexScanner<TSource, TKey>, IEnumerable<TResult>> process)
    {
        return new LazyGroupJoinQuery<TResult>(this, process);
    }

    private sealed class LazySearchQuery : ScanQuery
    {
        public LazySearchQuery(LazySearch<TSource, TKey> q, Func<IIndexScanner<TSource, TKey>, IndexQuery<TSource, TKey>> run, Order order)
            : base(q, run, order)
        {
        }

        /// <summary>
        /// The scanner is fetched when an enumerator is requested, so each enumeration can reflect
        /// a different scanner.
        /// </summary>
        public override IEnumerator<TSource> GetEnumerator()
        {
            var result = GetScanner();

            if (result == null)
            {
                return EmptyEnumerator<TSource>.Instance;
            }

            var query = queryFactory(result);
            return query.GetEnumerator();
        }

        /// <summary>
        /// Reaches the owning LazySearch's delegate, so queries and the search share one source of
        /// scanners.
        /// </summary>
        private IIndexScanner<TSource, TKey> GetScanner()
        {
            return (parent as LazySearch<TSource, TKey>)._getScanner();
        }

        public override IIndexScanner<TSource, TKey2> Subindex<TKey2>(Subindex<TSource, TKey2> definition)
        {
            Argument.NotNull(definition, "definition");
            if (!ReferenceEquals(definition.Parent, this.Definition2))
            {
                throw new ArgumentException(EMIndexing.ForeignSubindex);
            }

            // The subindex is taken over the query of the scanner current at each access.
            return new LazySearch<TSource, TKey2>(delegate()
            {
                var scanner = GetScanner();
                // A null scanner gives a null subindex scanner, which the inner LazySearch then
                // treats as an empty index.
                return scanner == null ? null : queryFactory(scanner).Subindex(definition);
            }, definition, this);
        }

        public override GroupingQuery<TKey, TSource> GroupByKey()
        {
            return new LazyGroupingEnumerable(this);
        }

        private class LazyGroupingEnumerable : ScanQuery.GroupedQuery
        {
            public LazyGroupingEnumerable(LazySearchQuery q)
                : base(q)
            {
            }

            /// <summary>
            /// Returns the groups of the current scanner's query, or none when the delegate yields
            /// no scanner.
            /// </summary>
            public override IEnumerator<IndexedGroup<TKey, TSource>> GetEnumerator()
            {
                var self = scanQuery as LazySearchQuery;
                var result = self.GetScanner();

                if (result == null)
                {
                    return EmptyEnumerator<IndexedGroup<TKey, TSource>>.Instance;
                }

                var query = self.queryFactory(result);
                var obj = query.GroupByKey();
                return obj.GetEnumerator();
            }
        }
    }

    /// <summary>
    /// Runs the stored join function on the scanner current when enumeration starts, or yields
    /// nothing when there is none.
    /// </summary>
    private sealed class LazyJoinQuery<TInner, TResult> : OrderedResults<TInner, TResult>
    {
        public LazyJoinQuery(IndexScanner<TSource, TKey> q, Func<IIndexScanner<TSource, TKey>, IEnumerable<TResult>> process, JoinSpecification<TSource, TInner, TResult> processor)
            : base(q, process, processor)
        {
        }

        private IIndexScanner<TSource, TKey> GetScanner()
        {
            return (owner as LazySearch<TSource, TKey>)._getScanner();
        }

        public override IEnumerator<TResult> GetEnumerator()
        {
            var result = this.GetScanner();

            if (result == null)
            {
                return EmptyEnumerator<TResult>.Instance;
            }

            return valueSource(result).GetEnumerator();
        }
    }

    /// <summary>
    /// Like the join query, applies the stored function to the scanner current at enumeration time,
    /// falling back to an empty result when none is available.
    /// </summary>
    private sealed class LazyGroupJoinQuery<TResult> : UnorderedResults<TResult>
    {
        public LazyGroupJoinQuery(IndexScanner<TSource, TKey> q, Func<IIndexScanner<TSource, TKey>, IEnumerable<TResult>> process)
            : base(q, process)
        {
        }

        private IIndexScanner<TSource, TKey> GetScanner()
        {
            return (owner as LazySearch<TSource, TKey>)._getScanner();
        }

        public override IEnumerator<TResult> GetEnumerator()
        {
            var result = this.GetScanner();

            if (result == null)
            {
                return EmptyEnumerator<TResult>.Instance;
            }

            return keySource(result).GetEnumerator();
        }
    }
}
