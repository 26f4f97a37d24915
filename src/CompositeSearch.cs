/*
 * Presents several index scanners as one scanner by running each operation over every non-null
 * scanner in turn and concatenating or summing the answers. KeyCount and ContainsKey go straight
 * to the wrapped scanners. Find, Join and GroupJoin return query objects that hold a per-scanner
 * function and call it for each wrapped scanner only when they are enumerated. The nested query,
 * grouping and join classes reach the scanner list through the owning CompositeSearch, so they see
 * the same set of scanners. A subindex of a composite query is itself a composite, built from the
 * matching subindex of each scanner's query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;

// Combines the results of several index scanners
internal sealed class CompositeSearch<TSource, TKey> : IndexScanner<TSource, TKey>
{
    /// <summary>
    /// Null scanners are filtered out, but the filter is deferred LINQ, so it runs again on the
    /// source sequence each time this field is enumerated.
    /// </summary>
    private readonly IEnumerable<IIndexScanner<TSource, TKey>> _scanners;

    public CompositeSearch(IEnumerable<IIndexScanner<TSource, TKey>> scanners, Subindex<TSource> subindex, IndexQuery<TSource> indexQuery)
        : base(subindex, indexQuery)
    {
        Argument.NotNull(scanners, "scanners");
        this._scanners = scanners.Where(s => s != null);
    }

    /// <summary>
    /// Sums the counts of all scanners without removing duplicates, so scanners with 3 and 5 keys
    /// give 8 even if a key appears in both.
    /// </summary>
    public override int KeyCount
    {
        get
        {
            int n = 0;

            foreach (var scanner in _scanners)
            {
                n += scanner.KeyCount;
            }

            return n;
        }
    }

    /// <summary>
    /// Stops at the first scanner that reports the key, so later scanners are not queried; with no
    /// scanners the answer is false.
    /// </summary>
    public override bool ContainsKey(TKey key)
    {
        foreach (var scanner in _scanners)
        {
            if (scanner.ContainsKey(key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields each scanner's keys in the requested order, one scanner after another, so the order
    /// holds within each scanner's run but not across the whole sequence.
    /// </summary>
    public override IEnumerable<TKey> Keys(Order order)
    {
        foreach (var scanner in _scanners)
        {
            foreach (var key in scanner.Keys(order))
            {
                yield return key;
            }
        }
    }

    /// <summary>
    /// The per-scanner query function is stored, not run; it is applied to each scanner when the
    /// returned query is enumerated or subindexed.
    /// </summary>
    protected override IndexQuery<TSource, TKey> Find(Func<IIndexScanner<TSource, TKey>, IndexQuery<TSource, TKey>> subindexQuery, Order order)
    {
        return new CompositeSearchQuery(this, subindexQuery, order);
    }

    protected override IOrderedSequence<TResult> Join<TInner, TResult>(Func<IIndexScanner<TSource, TKey>, IEnumerable<TResult>> process, JoinSpecification<TSource, TInner, TResult> processor)
    {
        return new JoinQuery<TInner, TResult>(this, process, processor);
    }

    protected override IOrderedSequence<TResult> GroupJoin<TResult>(Func<IIndexScanner<TSource, TKey>, IEnumerable<TResult>> process)
    {
        return new GroupJoinQuery<TResult>(this, process);
    }

    /// <summary>
    /// Stores the composite as its parent and the per-scanner query function, which its
    /// enumerations apply to each wrapped scanner.
    /// </summary>
    private sealed class CompositeSearchQuery : ScanQuery
    {
        public CompositeSearchQuery(CompositeSearch<TSource, TKey> q, Func<IIndexScanner<TSource, TKey>, IndexQuery<TSource, TKey>> run, Order order)
            : base(q, run, order)
        {
        }

        public override IIndexScanner<TSource, TKey2> Subindex<TKey2>(Subindex<TSource, TKey2> definition)
        {
            Argument.NotNull(definition, "definition");
            // Only subindexes whose parent is this query's own definition are accepted; any other
            // definition raises ArgumentException.
            if (!ReferenceEquals(definition.Parent, this.Definition2))
            {
                throw new ArgumentException(EMIndexing.ForeignSubindex);
            }

            // The result is a new composite with this query as its index query, so subindexes can
            // be nested to any depth.
            return new CompositeSearch<TSource, TKey2>(this.EnumerateSubindexScanners(definition), definition, this);
        }

        /// <summary>
        /// An iterator, so each scanner's query and subindex are built when the new composite
        /// enumerates its scanners, and built again on each enumeration.
        /// </summary>
        private IEnumerable<IIndexScanner<TSource, TKey2>> EnumerateSubindexScanners<TKey2>(Subindex<TSource, TKey2> definition)
        {
            var self = parent as CompositeSearch<TSource, TKey>;

            foreach (var scanner in self._scanners)
            {
                var result = queryFactory(scanner);
                yield return result.Subindex(definition);
            }
        }

        /// <summary>
        /// Concatenates the query results of each scanner in turn, with no merging or sorting
        /// across scanners.
        /// </summary>
        public override IEnumerator<TSource> GetEnumerator()
        {
            var self = parent as CompositeSearch<TSource, TKey>;

            foreach (var scanner in self._scanners)
            {
                if (scanner == null)
                {
                    continue;
                }

                foreach (var item in queryFactory(scanner))
                {
                    yield return item;
                }
            }
        }

        public override GroupingQuery<TKey, TSource> GroupByKey()
        {
            return new CompositeGroupEnumerable(this);
        }

        private class CompositeGroupEnumerable : ScanQuery.GroupedQuery
        {
            public CompositeGroupEnumerable(ScanQuery q)
                : base(q)
            {
            }

            /// <summary>
            /// Groups come from each scanner separately, so the same key can appear in one group
            /// per scanner that holds it.
            /// </summary>
            public override IEnumerator<IndexedGroup<TKey, TSource>> GetEnumerator()
            {
                var query = scanQuery as CompositeSearchQuery;
                var co = query.parent as CompositeSearch<TSource, TKey>;

                foreach (var scanner in co._scanners)
                {
                    foreach (var grouping in query.queryFactory(scanner).GroupByKey())
                    {
                        yield return grouping;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Join results are the concatenation of each scanner's join output, in scanner order.
    /// </summary>
    private sealed class JoinQuery<TInner, TResult> : OrderedResults<TInner, TResult>
    {
        public JoinQuery(CompositeSearch<TSource, TKey> q, Func<IIndexScanner<TSource, TKey>, IEnumerable<TResult>> process, JoinSpecification<TSource, TInner, TResult> processor)
            : base(q, process, processor)
        {
        }

        public override IEnumerator<TResult> GetEnumerator()
        {
            var search = owner as CompositeSearch<TSource, TKey>;

            foreach (var scanner in search._scanners)
            {
                foreach (var item in valueSource(scanner))
                {
                    yield return item;
                }
            }
        }
    }

    /// <summary>
    /// Applies the stored per-scanner function to each scanner and yields the results one scanner
    /// after another.
    /// </summary>
    private sealed class GroupJoinQuery<TResult> : UnorderedResults<TResult>
    {
        public GroupJoinQuery(CompositeSearch<TSource, TKey> q, Func<IIndexScanner<TSource, TKey>, IEnumerable<TResult>> process)
            : base(q, process)
        {
        }

        public override IEnumerator<TResult> GetEnumerator()
        {
            var search = owner as CompositeSearch<TSource, TKey>;

            foreach (var scanner in search._scanners)
            {
                foreach (var item in keySource(scanner))
                {
                    yield return item;
                }
            }
        }
    }
}
