/*
 * Abstract base for scanners over one subindex of a parent IndexQuery, offering key lookups, range
 * and prefix searches, joins and group joins. Each typed search wraps its work in a lambda over
 * IIndexScanner<T, K> and hands it, with the requested order, to the abstract Find; joins likewise
 * build a lambda from IndexScanExtensions helpers and pass it to the abstract Join or GroupJoin.
 * The untyped IIndexScanner<T> members convert object keys to K and forward to the typed ones. The
 * nested result and query classes work out their sort order lazily by extending the parent query's
 * order with this index's key, so callers can see how results are sorted.
 */
using C1.LiveLinq.Expressions;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using static C1.Argument;
using C1.LiveLinq;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;

internal abstract class IndexScanner<T, K> : IJoinableScanner<T, K>, IIndexScanner<T, K>, IIndexScanner<T>
{
    /// <summary>
    /// The query whose items this scanner indexes; it supplies ParentScanner, the base order used
    /// by GetParentOrder, and the value returned by ScanQuery.GetParentQuery.
    /// </summary>
    private readonly IndexQuery<T> parent;

    /// <summary>
    /// The subindex becomes Definition, whose Algorithm later decides join and prefix support and
    /// whose KeyFunctionObject extends the parent order.
    /// </summary>
    protected IndexScanner(Subindex<T> subindex, IndexQuery<T> parent)
    {
        if (subindex.Algorithm == null) { }
        this.Definition = subindex;
        this.parent = parent;
    }

    /// <summary>
    /// Returns the parent query's own scanner, so callers can walk up a chain of nested scanners.
    /// </summary>
    IIndexScanner<T> IIndexScanner<T>.ParentScanner
    {
        get { return this.parent.Scanner; }
    }

    /// <summary>
    /// Gets the index definition.
    /// </summary>
    public IndexDefinition<T> Definition { get; private set; }

    public abstract int KeyCount { get; }

    public abstract IEnumerable<K> Keys(Order order);

    public abstract bool ContainsKey(K key);

    /// <summary>
    /// Returns a query which finds all data items of the index and orders them by the specified
    /// order. 
    /// </summary>
    /// <param name="order">
    /// The order to order the found data items by.
    /// </param>
    /// <returns>
    /// A query which queries all data items of the index and orders them by the specified
    /// order.
    /// </returns>
    public IndexQuery<T, K> All(Order order)
    {
        // Find receives a factory over IIndexScanner<T, K> rather than a finished result;
        // ScanQuery.Clone replays such a factory against another scanner.
        return this.Find(idx => idx.All(order), order);
    }
    IndexQuery<T> IIndexScanner<T>.All(Order order)
    {
        return this.All(order);
    }
    /// <summary>
    /// Builds the order that results from this index carry. With no parent order the result is null
    /// (nothing known). An unordered parent spec is returned unchanged. Order.None gives the parent
    /// spec with ordering switched off. Otherwise the index key is appended as a tiebreaker: for a
    /// parent sorted by Name and order Descending, the result is Name, then key descending.
    /// </summary>
    private OrderSpec<T> GetParentOrder(Order order)
    {
        if (parent.Order == null) return null;
        if (!parent.Order.isOrdered) return parent.Order;
        if (order == Order.None) return parent.Order.WithOrdering(false);
        return parent.Order.ThenBy(Definition.KeyFunctionObject as Function<T, K>, order == Order.Ascending);
    }
    /// <summary>
    /// Join variant: InvertFirst on the result selector yields the function used to project the
    /// order onto join results. If it returns null, or there is no base order, the results report
    /// no order at all.
    /// </summary>
    private OrderSpec<Rn> GetParentOrder<Tn, Rn>(Order order, Function<T, Tn, Rn> thenKeyFunction)
    {
        var customKeyFunction = thenKeyFunction.InvertFirst();
        if (customKeyFunction == null) return null;
        var parentOrder = GetParentOrder(order);
        if (parentOrder == null) return null;
        return parentOrder.Project(customKeyFunction);
    }
    /// <summary>
    /// Returns a query which queries all data items having one of the specified keys and orders
    /// them by the specified order.
    /// </summary>
    /// <param name="keys">
    /// The keys of the data items that shall be returned. Must not be <c>null</c>.
    /// </param>
    /// <param name="order">
    /// The order to order the found data items by.
    /// </param>
    /// <returns>
    /// A query which queries all data items of the index having one of the specified keys and
    /// ordersthem by the specified order.
    /// </returns>
    public IndexQuery<T, K> FindKeys(IEnumerable<K> keys, Order order)
    {
        NotNull(keys, "keys");

        // The order goes both to the inner FindKeys call and to Find, so the query reports the
        // same order it was scanned in.
        return Find(x => x.FindKeys(keys, order), order);
    }
    public IndexQuery<T, K> Find(K key)
    {
        // A single-key lookup always reports Order.Ascending, because every match shares the same
        // key.
        return Find(x => x.Find(key), Order.Ascending);
    }
    /// <summary>
    /// keyPredicate filters keys inside the range. The untyped interface members pass null for it.
    /// </summary>
    public IndexQuery<T, K> FindGreater(K limit, bool inclusive, Func<K, bool> keyPredicate, Order order)
    {
        return Find(x => x.FindGreater(limit, inclusive, keyPredicate, order), order);
    }
    public IndexQuery<T, K> FindLess(K limit, bool inclusive, Func<K, bool> keyPredicate, Order order)
    {
        return Find(x => x.FindLess(limit, inclusive, keyPredicate, order), order);
    }
    public IndexQuery<T, K> FindBetween(K min, bool minInclusive, K max, bool maxInclusive, Func<K, bool> keyPredicate, Order order)
    {
        return Find(x => x.FindBetween(min, minInclusive, max, maxInclusive, keyPredicate, order), order);
    }
    /// <summary>
    /// Implementers receive the search as a factory plus the order the resulting query should
    /// report.
    /// </summary>
    protected abstract IndexQuery<T, K> Find(Func<IIndexScanner<T, K>, IndexQuery<T, K>> find, Order order);
    public IEnumerable<TResult> Join<T2, TResult>(IEnumerable<T2> source, Func<T2, K> keySelector, Func<T, T2, TResult> resultSelector, JoinOperator joinOperator)
    {
        NotNull(source, "source");
        NotNull(keySelector, "keySelector");
        NotNull(resultSelector, "resultSelector");

        var options = new JoinSpecification<T, T2, TResult>(resultSelector, joinOperator);
        // Lambda.ToFunc turns the plain delegate into the Function form that the JoinSpecification
        // overload takes.
        return Join(source, Lambda.ToFunc(keySelector), options);
    }
    public IOrderedSequence<TResult> Join<T2, TResult>(IEnumerable<T2> source, Function<T2, K> keySelector, JoinSpecification<T, T2, TResult> options)
    {
        // The scanner passed to the lambda is supplied by the concrete Join, which wraps the
        // joined sequence in an IOrderedSequence.
        return Join(scan => IndexScanExtensions.JoinScannerWithSequenceSpec<T, T2, K, TResult>(scan, source, keySelector, options), options);
    }
    protected abstract IOrderedSequence<TResult> Join<T2, TResult>(Func<IIndexScanner<T, K>, IEnumerable<TResult>> joinBy, JoinSpecification<T, T2, TResult> options);

    public IEnumerable<TResult> Join<T2, TResult>(IIndexScanner<T2, K> source, Func<T, T2, TResult> resultSelector, JoinOperator joinOperator)
    {
        NotNull(source, "source");
        NotNull(resultSelector, "resultSelector");

        var options = new JoinSpecification<T, T2, TResult>(resultSelector, joinOperator);
        return Join(source, options);
    }
    public IOrderedSequence<TResult> Join<T2, TResult>(IIndexScanner<T2, K> source, JoinSpecification<T, T2, TResult> options)
    {
        // An index-to-index join may always run unordered. It can only ask for an ordering when
        // the algorithm reports SupportsIndexJoin; otherwise it throws NotSupportedException.
        if(!Definition.Algorithm.SupportsIndexJoin && options.Ordering != Order.None) 
        {
            throw new NotSupportedException();
        }
        return Join(scan => IndexScanExtensions.JoinScanners<T, T2, K, TResult>(scan, source, options), options);
    }
    public IEnumerable<TResult> GroupJoin<T2, TResult>(IIndexScanner<T2, K> source, Func<T, IEnumerable<T2>, TResult> resultSelector)
    {
        NotNull(source, "source");
        NotNull(resultSelector, "resultSelector");

        var options = new JoinSpecification<T, IEnumerable<T2>, TResult>(resultSelector);
        return GroupJoin(source, options);
    }
    public IOrderedSequence<TResult> GroupJoin<T2, TResult>(IIndexScanner<T2, K> source, JoinSpecification<T, IEnumerable<T2>, TResult> options)
    {
        // Unlike Join, the GroupJoin overloads pass no JoinSpecification to the abstract
        // GroupJoin. Only the lambda carries the options.
        return GroupJoin(scan => IndexScanExtensions.GroupJoinScannersSpec<T, T2, K, TResult>(scan, source, options));
    }
    public IEnumerable<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, K> keySelector, Func<IEnumerable<T>, T2, TResult> resultSelector)
    {
        NotNull(source, "source");
        NotNull(keySelector, "keySelector");
        NotNull(resultSelector, "resultSelector");

        var options = new JoinSpecification<IEnumerable<T>, T2, TResult>(resultSelector);
        return GroupJoin(source, Lambda.ToFunc(keySelector), options);
    }
    public IOrderedSequence<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Function<T2, K> keySelector, JoinSpecification<IEnumerable<T>, T2, TResult> options)
    {
        // This overload groups this index's items under each outer element, so the spec's first
        // type is IEnumerable<T>.
        return GroupJoin(scan => IndexScanExtensions.JoinSequenceWithScannerSpec<T, T2, K, TResult>(scan, source, keySelector, options));
    }
    public IEnumerable<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, K> keySelector, Func<T, IEnumerable<T2>, TResult> resultSelector)
    {
        NotNull(source, "source");
        NotNull(keySelector, "keySelector");
        NotNull(resultSelector, "resultSelector");

        var options = new JoinSpecification<T, IEnumerable<T2>, TResult>(resultSelector);
        return GroupJoin(source, Lambda.ToFunc(keySelector), options);
    }
    public IOrderedSequence<TResult> GroupJoin<T2, TResult>(IEnumerable<T2> source, Function<T2, K> keySelector, JoinSpecification<T, IEnumerable<T2>, TResult> options)
    {
        // This overload is the mirror of the one above: each item of this index is paired with the
        // group of source elements that share its key.
        return GroupJoin(scan => IndexScanExtensions.GroupJoinScannerWithSequenceSpec<T, T2, K, TResult>(scan, source, keySelector, options));
    }
    protected abstract IOrderedSequence<TResult> GroupJoin<TResult>(Func<IIndexScanner<T, K>, IEnumerable<TResult>> find);

    /// <summary>
    /// Returns a query that queries data items that start with the specified <paramref name="value"/>.
    /// </summary>
    /// <param name="value">
    /// The value that stored key must start with. Must not be <c>null</c>.
    /// </param>
    /// <param name="keyPredicate">
    /// A function that tests each key to determine whether it shall be included in the results or not.
    /// </param>
    /// <param name="order">
    /// The order to order the found data items by.
    /// </param>
    public IndexQuery<T, string> FindStartingWith(string value, Func<string, bool> keyPredicate, Order order)
    {
        // A null prefix throws before any algorithm or key-type check.
        NotNull(value, "value");
        // Prefix search depends on the index algorithm; only algorithms reporting
        // PrefixSearch support it.
        if(!Definition.Algorithm.PrefixSearch)
        {
            throw new NotSupportedException();
        }
        // Prefix matching only makes sense for string keys, so other key types throw
        // InvalidOperationException even when the algorithm supports prefix search.
        if (typeof(K) != typeof(string))
        {
            throw new InvalidOperationException(EMIndexing.RBIndex_KeyIsNotString);
        }
        // Both casts go through object, because the compiler can't convert between IndexQuery<T,
        // string> and IndexQuery<T, K> for an open K. The check above makes K equal to string
        // here.
        IndexQuery<T, K> findQuery = Find(scanner => (object)scanner.FindStartingWith(value, keyPredicate, order) as IndexQuery<T, K>, order);
        return (object)findQuery as IndexQuery<T, string>;
    }

    #region explicitly implemented IIndexScanner<T>

    IndexQuery<T> IIndexScanner<T>.Find(object key)
    {
        // ConvertTo turns the untyped key into K before the typed lookup runs.
        return (this.Find(IndexedQueryExtensions.ConvertTo<K>(key)));
    }
    IndexQuery<T> IIndexScanner<T>.FindKeys(System.Collections.IEnumerable keys, Order order)
    {
        NotNull(keys, "keys");
        // The non-generic key sequence is wrapped as IEnumerable<K> so the typed FindKeys can
        // handle it.
        return FindKeys(IndexedQueryExtensions.AsTypedSequence<K>(keys), order);
    }
    IndexQuery<T> IIndexScanner<T>.FindGreater(object limit, bool inclusive, Order order)
    {
        // The untyped range members have no keyPredicate parameter, so they pass null.
        return (this.FindGreater(IndexedQueryExtensions.ConvertTo<K>(limit), inclusive, null, order));
    }
    IndexQuery<T> IIndexScanner<T>.FindLess(object limit, bool inclusive, Order order)
    {
        return (this.FindLess(IndexedQueryExtensions.ConvertTo<K>(limit), inclusive, null, order));
    }
    IndexQuery<T> IIndexScanner<T>.FindBetween(object min, bool minInclusive, object max, bool maxInclusive, Order order)
    {
        return (this.FindBetween(IndexedQueryExtensions.ConvertTo<K>(min), minInclusive, IndexedQueryExtensions.ConvertTo<K>(max), maxInclusive, null, order));
    }
    IEnumerable<TResult> IIndexScanner<T>.Join<T2, TResult>(IIndexScanner<T2> source, Func<T, T2, TResult> resultSelector, JoinOperator joinOperator)
    {
        NotNull(source, "source");
        NotNull(resultSelector, "resultSelector");

        // A direct cast: if the other scanner's key type is not K, this throws
        // InvalidCastException instead of falling back to a conversion.
        var that = (IIndexScanner<T2, K>)source;
        return this.Join(that, resultSelector, joinOperator);
    }
    /// <summary>
    /// Each key is cast from object to K. For a value-type K the boxed value must be exactly K: a
    /// boxed int does not unbox to long and throws InvalidCastException.
    /// </summary>
    private static Func<T2, K> ToKeySelector<T2>(Func<T2, object> keySelector)
    {
        return x => (K)keySelector(x);
    }
    IEnumerable<TResult> IIndexScanner<T>.Join<T2, TResult>(IEnumerable<T2> source, Func<T2, object> keySelector, Func<T, T2, TResult> resultSelector, JoinOperator joinOperator)
    {
        NotNull(source, "source");
        NotNull(keySelector, "keySelector");
        NotNull(resultSelector, "resultSelector");
        return this.Join(source, ToKeySelector<T2>(keySelector), resultSelector, joinOperator);
    }
    IEnumerable<TResult> IIndexScanner<T>.GroupJoin<T2, TResult>(IIndexScanner<T2> source, Func<T, IEnumerable<T2>, TResult> resultSelector)
    {
        NotNull(source, "source");
        NotNull(resultSelector, "resultSelector");

        // Same direct cast as the untyped Join. The key types of both scanners must match.
        var that = (IIndexScanner<T2, K>)source;
        return this.GroupJoin<T2, TResult>(that, resultSelector);
    }
    IEnumerable<TResult> IIndexScanner<T>.GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, object> keySelector, Func<IEnumerable<T>, T2, TResult> resultSelector)
    {
        NotNull(source, "source");
        NotNull(keySelector, "keySelector");
        NotNull(resultSelector, "resultSelector");
        return this.GroupJoin(source, ToKeySelector<T2>(keySelector), resultSelector);
    }
    IEnumerable<TResult> IIndexScanner<T>.GroupJoin<T2, TResult>(IEnumerable<T2> source, Func<T2, object> keySelector, Func<T, IEnumerable<T2>, TResult> resultSelector)
    {
        NotNull(source, "source");
        NotNull(keySelector, "keySelector");
        NotNull(resultSelector, "resultSelector");
        return this.GroupJoin(source, ToKeySelector<T2>(keySelector), resultSelector);
    }

    bool IIndexScanner<T>.ContainsKey(object key)
    {
        // Converts the key to K the same way the untyped Find does.
        return (this.ContainsKey(IndexedQueryExtensions.ConvertTo<K>(key)));
    }

    #endregion

    /// <summary>
    /// Results with no known ordering: Order is always null, so consumers must not assume any sort.
    /// </summary>
    protected abstract class UnorderedResults<TResult> : ResultsBase<TResult>
    {
        /// <summary>
        /// Given the scanner, this factory produces the result items. GetEnumerator in subclasses
        /// is expected to invoke it.
        /// </summary>
        protected readonly Func<IIndexScanner<T, K>, IEnumerable<TResult>> keySource;

        protected UnorderedResults(IndexScanner<T, K> owner, Func<IIndexScanner<T, K>, IEnumerable<TResult>> keySource)
            : base(owner)
        {
            this.keySource = keySource;
        }

        public override OrderSpec<TResult> Order
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Join results whose order is worked out from the parent order and the join's result selector.
    /// </summary>
    protected abstract class OrderedResults<T2, TResult> : ResultsBase<TResult>
    {
        protected readonly Func<IIndexScanner<T, K>, IEnumerable<TResult>> valueSource;
        private readonly JoinSpecification<T, T2, TResult> specification;
        private OrderSpec<TResult> order;
        private bool orderCreated;

        protected OrderedResults(IndexScanner<T, K> owner, Func<IIndexScanner<T, K>, IEnumerable<TResult>> valueSource, JoinSpecification<T, T2, TResult> specification)
            : base(owner)
        {
            this.specification = specification;
            this.valueSource = valueSource;
        }

        /// <summary>
        /// Computed on first access and cached. orderCreated is needed because null is a valid,
        /// cached answer. Only inner joins get an order, since other operators can yield rows that
        /// break the projected sort.
        /// </summary>
        public override OrderSpec<TResult> Order
        {
            get
            {
                if (!orderCreated)
                {
                    if (specification.Operator == JoinOperator.Inner)
                    {
                        order = owner.GetParentOrder(specification.Ordering, specification.ResultSelector);
                    }
                    orderCreated = true;
                }
                return order;
            }
        }
    }

    /// <summary>
    /// Shared base for join results: it keeps the owning scanner and routes the non-generic
    /// enumerator to the typed one.
    /// </summary>
    public abstract class ResultsBase<TResult> : IOrderedSequence<TResult>, IEnumerable<TResult>, System.Collections.IEnumerable
    {
        protected readonly IndexScanner<T, K> owner;

        public abstract OrderSpec<TResult> Order { get; }

        public abstract IEnumerator<TResult> GetEnumerator();

        protected ResultsBase(IndexScanner<T, K> owner)
        {
            this.owner = owner;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Query object returned by Find. It keeps the factory that produced it, so it can be rebuilt
    /// against another scanner.
    /// </summary>
    protected abstract class ScanQuery : IndexQuery<T, K>
    {
        protected readonly IndexScanner<T, K> parent;
        /// <summary>
        /// The same factory that was passed to Find. Clone invokes it again with a different
        /// scanner.
        /// </summary>
        protected Func<IIndexScanner<T, K>, IndexQuery<T, K>> queryFactory;
        private readonly Order order;
        private OrderSpec<T> parentOrder;
        private bool ordersCreated;

        public abstract override GroupingQuery<K, T> GroupByKey();

        internal override IIndexScanner<T, K> ParentScanner
        {
            get { return parent; }
        }

        /// <summary>
        /// Lazily computed from GetParentOrder with the order given at construction. The flag
        /// caches a null result too.
        /// </summary>
        internal override OrderSpec<T> Order
        {
            get
            {
                if (!ordersCreated)
                {
                    this.parentOrder = parent.GetParentOrder(order);
                    ordersCreated = true;
                }
                return parentOrder;
            }
        }

        internal override IndexQuery<T> GetParentQuery()
        {
            // Returns the scanner's parent query, not the scanner, so callers reach the query this
            // index is built on.
            return parent.parent;
        }

        internal override bool SupportsClone
        {
            get { return true; }
        }

        /// <summary>
        /// If the searcher is not an IIndexScanner&lt;T, K&gt;, the as-cast yields null and the
        /// factory is invoked with null.
        /// </summary>
        internal override IndexQuery<T> Clone(IIndexScanner<T> searcher)
        {
            var that = searcher as IIndexScanner<T, K>;
            return queryFactory.Invoke(that);
        }

        protected ScanQuery(IndexScanner<T, K> parent, Func<IIndexScanner<T, K>, IndexQuery<T, K>> queryFactory, Order order)
        {
            this.parent = parent;
            this.order = order;
            this.queryFactory = queryFactory;
        }

        /// <summary>
        /// Groups the scan's items by key. The groups carry an order only when the underlying scan
        /// has one.
        /// </summary>
        protected abstract class GroupedQuery : GroupingQuery<K, T>, System.Collections.IEnumerable
        {
            protected readonly ScanQuery scanQuery;
            private OrderSpec<IndexedGroup<K, T>> inheritedOrder;

            internal override OrderSpec<IndexedGroup<K, T>> Order
            {
                get
                {
                    // Orders the groups by Key in the scan's direction: Ascending gives an
                    // ascending sort, Descending a descending one. For Order.None it stays null
                    // and is re-checked on each access.
                    if (inheritedOrder == null && scanQuery.order != C1.LiveLinq.Order.None)
                    {
                        inheritedOrder = OrderSpec<IndexedGroup<K, T>>.FromExpression<K>(group => group.Key, scanQuery.order == C1.LiveLinq.Order.Ascending);
                    }
                    return inheritedOrder;
                }
            }

            /// <summary>
            /// Exposes the ungrouped scan query this grouping was built from.
            /// </summary>
            internal override IndexQuery<T, K> UnderlyingQuery
            {
                get
                {
                    return scanQuery;
                }
            }

            protected GroupedQuery(ScanQuery scanQuery)
            {
                this.scanQuery = scanQuery;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}

/// <summary>
/// Declares no members. Its protected constructor means only subclasses can create instances.
/// </summary>
internal abstract class IndexBase
{
    protected IndexBase()
    {
    }
}
