/*
 * Builds keyed indexes over a sequence of items and keeps them in step with an observable source.
 * BuildIndex picks the index kind: a SequenceIndex when reverseOrder is true, otherwise a
 * HashIndex, or a KeyedIndex when the source can supply item ordinals. It fills the index from the
 * initial items and only then attaches a SourceWatcher, which forwards each later change to the
 * index's ApplyChange. Each index kind creates a scanner derived from IndexBase, a binary tree of
 * key nodes whose buckets hold every item sharing a key, in a HashSet or in a Dictionary keyed by
 * ordinal. IndexBase answers lookup, range, prefix and join queries by returning lazy query or
 * enumerator objects over those nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.DataStructures;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;
using C1.LiveLinq.Listeners.Weak;

internal partial class SearchIndex<T>
{
    /// <summary>
    /// Chooses and fills the concrete index. Its callers attach change tracking only after this
    /// returns, so the index holds every initial item before any change arrives.
    /// </summary>
    private static IndexBase2<TKey> CreateIndex<TKey>(
        Function<T, TKey> keySelector, IEnumerable<T> source, bool reverseOrder, CultureInfo comparer)
    {
        // A null culture means the index compares keys with the thread's current culture at
        // creation time.
        comparer = comparer ?? CultureInfo.CurrentCulture;
        IndexBase2<TKey> index;
        // Reverse order always takes the SequenceIndex, whatever ordinal support the source has.
        if (reverseOrder) {
            index = new SequenceIndex<TKey>(keySelector, source, comparer);
        }
        else {
            // The `as` cast yields null for sources without ordinal support, and such sources get
            // a HashIndex, as do sources whose ordinals are currently unavailable.
            var ordinalProvider = source as IOrdinalProvider<T>;
            if (ordinalProvider == null || !ordinalProvider.IsOrdinalAvailable)
                index = new HashIndex<TKey>(keySelector, source, comparer);
            else
                index = new KeyedIndex<TKey>(keySelector, source, ordinalProvider, comparer);
        }
        // The index is populated here, before the caller binds it to the source.
        index.RebuildIndex();
        return index;
    }

    public static Index<T, TKey> BuildIndex<TKey>(
        IObservableSource<T> source, Function<T, TKey> keySelector, bool reverseOrder, CultureInfo comparer)
    {
        // Arguments are checked before anything is built. keySelector is checked first, so when
        // both are null the error names keySelector.
        Argument.NotNull(keySelector, "keySelector");
        Argument.NotNull(source, "source");

        var result = CreateIndex<TKey>(keySelector, source, reverseOrder, comparer);
        // Bind the source after all the initial items were inserted.
        result.Container = new SourceWatcher<TKey>(source, result);
        // The returned index is already filled and already watching the source.
        return result;
    }

    /// <summary>
    /// Connects an observable source to one index. It subscribes in its constructor and routes
    /// every change event to the index's ApplyChange.
    /// </summary>
    private class SourceWatcher<TKey> : global::IndexBase
    {
        private readonly IndexBase2<TKey> index;
        private readonly IObservableSource<T> source2;
        /// <summary>
        /// The listener manager is held for the watcher's lifetime and carries the subscription
        /// made in the constructor.
        /// </summary>
        private readonly EventWeakListenerManager listenerManager = new EventWeakListenerManager();

        public SourceWatcher(IObservableSource<T> source, IndexBase2<TKey> index)
        {
            this.index = index;
            this.source2 = source;
            // Subscribing here means changes start flowing as soon as the watcher is constructed.
            // That is why BuildIndex creates it only after the initial rebuild.
            listenerManager.OnObservableSourceChanged<T>(source, new EventHandler<SourceChangeEventArgs<T>>(OnSourceChanged));
        }

        private void OnSourceChanged(object sender, SourceChangeEventArgs<T> e)
        {
            // Every change kind except Reset must carry an item. A null item on an add, remove or
            // other change is refused before the index is touched.
            if (e.ChangeType != SourceChangeType.Reset && e.Item == null)
                throw new NotSupportedException(EMIndexing.RBIndex_NullsNotSupported);
            // The item and change kind are passed through unchanged. How each kind alters the
            // index is up to ApplyChange.
            index.ApplyChange(e.Item, e.ChangeType);
        }
    }

    private sealed class HashIndex<TKey> : IndexBase2<TKey>
    {
        public HashIndex(Function<T, TKey> keySelector, IEnumerable<T> source, CultureInfo comparer)
            : base(keySelector, false, source, comparer)
        {
        }

        /// <summary>
        /// Hash indexes create HashScanner trees whose buckets keep their items in a HashSet.
        /// </summary>
        public override IndexBase<TSubKey> CreateGroupTree<TSubKey>(IKeyedIndex<TSubKey> definition, IIndexContext context)
        {
            return new HashIndex<TSubKey>.HashScanner(definition, context);
        }

        private sealed class HashScanner : IndexBase<TKey>
        {
            public HashScanner(IKeyedIndex<TKey> definition, IIndexContext context)
                : base(definition, context)
            {
            }

            /// <summary>
            /// The item is not stored here. The bucket starts empty and AddToBucket inserts the
            /// item afterwards.
            /// </summary>
            protected override RBNodeBase<TKey> CreateBucket(TKey key, T item)
            {
                return new HashBucket(key, this);
            }

            /// <summary>
            /// Adds the specified item to the index.
            /// </summary>
            protected override void AddToBucket(IndexNode node, T item)
            {
                // Every node in this tree is created by CreateBucket above, so the cast finds a
                // HashBucket.
                var binary = node as HashBucket;
                // FirstItem is set only when the bucket is empty, so it keeps the earliest item
                // added until that item is removed.
                if (binary.Items.Count == 0)
                    binary.FirstItem = item;
                // HashSet.Add returns false when an equal item is already present. A duplicate is
                // therefore refused instead of being stored twice.
                if (!binary.Items.Add(item))
                    throw new NotSupportedException(EMIndexing.RBIndex_DuplicateItem.InvariantFormat(item));
            }

            /// <summary>
            /// Physically remove an item from this index.
            /// </summary>
            protected override bool RemoveItem(IndexNode node, T item, TKey key)
            {
                var binary = node as HashBucket;
                // An item that is not in the bucket leaves the bucket unchanged and reports false.
                if (!binary.Items.Remove(item))
                    return false;
                // When the removed item was FirstItem, an arbitrary remaining item replaces it,
                // because HashSet order is unspecified. An emptied bucket gets default(T).
                if (binary.Items.Comparer.Equals(binary.FirstItem, item))
                    binary.FirstItem = binary.Items.FirstOrDefault();
                return true;
            }

            private sealed class HashBucket : IndexNode
            {
                /// <summary>
                /// Holds all items of one key, compared with the HashSet's default equality.
                /// </summary>
                public HashSet<T> Items;
                /// <summary>
                /// The item GetSingleItem returns. It is kept by AddToBucket and RemoveItem and is
                /// default(T) once the bucket is empty.
                /// </summary>
                internal T FirstItem;

                public override IEnumerator<T> GetEnumerator()
                {
                    return Items.GetEnumerator();
                }

                public override int ItemCount
                {
                    get
                    {
                        return Items.Count;
                    }
                }

                public HashBucket(TKey key, HashScanner parent)
                    : base(key, parent)
                {
                    Items = new HashSet<T>();
                }

                /// <summary>
                /// The item set is copied by reference, so after the copy both nodes share one
                /// HashSet and changes through either are seen by both.
                /// </summary>
                public override void CopyFrom(RBNodeBase<TKey> from)
                {
                    var fromNode = from as HashBucket;
                    base.CopyFrom(from);
                    Items = fromNode.Items;
                    FirstItem = fromNode.FirstItem;
                }

                /// <summary>
                /// Returns FirstItem without touching the set. For a key with several items this is
                /// just one of them.
                /// </summary>
                public override T GetSingleItem()
                {
                    return FirstItem;
                }
            }
        }
    }

    /// <summary>
    /// Passes itself to its scanners as the IIdGetter, so their buckets can key items by the
    /// ordinal the source reports.
    /// </summary>
    private sealed class KeyedIndex<TKey> : IndexBase2<TKey>, IIdGetter
    {
        private readonly IOrdinalProvider<T> idGetter;

        public KeyedIndex(Function<T, TKey> keySelector, IEnumerable<T> source, IOrdinalProvider<T> source2, CultureInfo comparer)
            : base(keySelector, false, source, comparer)
        {
            this.idGetter = source2;
        }

        public override IndexBase<TSubKey> CreateGroupTree<TSubKey>(IKeyedIndex<TSubKey> definition, IIndexContext context)
        {
            // `this` goes in as the id getter, so every scanner of this index asks the same
            // ordinal provider.
            return new KeyedIndex<TSubKey>.KeyedScanner(definition, this, context);
        }

        /// <summary>
        /// Despite its name, it returns the item's ordinal as reported by the source's ordinal
        /// provider.
        /// </summary>
        public int CountItems(T item)
        {
            // Any failure inside the provider surfaces as InvalidOperationException, with the
            // original exception kept as the inner exception.
            try
            {
                return idGetter.GetOrdinal(item);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(EMIndexing.RBIndex_ExceptionInIdGetter, ex);
            }
        }

        private sealed class KeyedScanner : IndexBase<TKey>
        {
            private readonly IIdGetter idGetter;

            public KeyedScanner(IKeyedIndex<TKey> definition, IIdGetter idGetter, IIndexContext context)
                : base(definition, context)
            {
                this.idGetter = idGetter;
            }

            /// <summary>
            /// As with the hash buckets, the item is added by AddToBucket afterwards and not here.
            /// </summary>
            protected override RBNodeBase<TKey> CreateBucket(TKey key, T item)
            {
                return new KeyedBucket(key, this);
            }

            /// <summary>
            /// Adds the specified item to the index.
            /// </summary>
            protected override void AddToBucket(IndexNode node, T item)
            {
                // Items in a keyed bucket are stored under their ordinal. For example, an item
                // whose ordinal is 7 is stored under key 7.
                var binary = node as KeyedBucket;
                // When the bucket is empty, the new item becomes FirstItem before insertion.
                if (binary.Items.Count == 0)
                    binary.FirstItem = item;
                // The ordinal is fetched through KeyedIndex.CountItems, so provider failures
                // arrive here wrapped in InvalidOperationException.
                int memberKey = idGetter.CountItems(item);
                try
                {
                    // Dictionary.Add throws ArgumentException when the ordinal is already present.
                    // Duplicates are detected by ordinal, so two distinct items that report the
                    // same ordinal also count as duplicates.
                    binary.Items.Add(memberKey, item);
                }
                catch (ArgumentException)
                {
                    // The ArgumentException becomes NotSupportedException, the same error the hash
                    // buckets raise for duplicates.
                    throw new NotSupportedException(EMIndexing.RBIndex_DuplicateItem.InvariantFormat(item));
                }
            }

            /// <summary>
            /// Physically remove an item from this index.
            /// </summary>
            protected override bool RemoveItem(IndexNode node, T item, TKey key)
            {
                var binary = node as KeyedBucket;
                // Removal looks the item up by its current ordinal. If the ordinal differs from
                // the one used when adding, Remove finds nothing and false is returned.
                int memberKey = idGetter.CountItems(item);
                if (!binary.Items.Remove(memberKey))
                    return false;
                // FirstItem is compared with default equality. When it was the removed item, it is
                // replaced by any remaining value, or default(T) when the bucket is empty.
                if (EqualityComparer<T>.Default.Equals(binary.FirstItem, item))
                    binary.FirstItem = binary.Items.Values.FirstOrDefault();
                return true;
            }

            private sealed class KeyedBucket : IndexNode
            {
                /// <summary>
                /// Maps each item's ordinal to the item, so the number of entries is the bucket's
                /// item count.
                /// </summary>
                public Dictionary<int, T> Items;
                public T FirstItem;

                public override IEnumerator<T> GetEnumerator()
                {
                    return Items.Values.GetEnumerator();
                }

                public override int ItemCount
                {
                    get
                    {
                        return Items.Count;
                    }
                }

                public KeyedBucket(TKey key, IndexBase<TKey> treeNode)
                    : base(key, treeNode)
                {
                    Items = new Dictionary<int, T>();
                }

                /// <summary>
                /// The cast throws if the source node is not a KeyedBucket. The dictionary is
                /// shared by reference afterwards, not duplicated.
                /// </summary>
                public override void CopyFrom(RBNodeBase<TKey> from)
                {
                    var fromNode = (KeyedBucket)from;
                    base.CopyFrom(from);
                    Items = fromNode.Items;
                    FirstItem = fromNode.FirstItem;
                }

                public override T GetSingleItem()
                {
                    return FirstItem;
                }
            }
        }
    }

    private abstract partial class IndexBase<TKey> : IndexQueryBase2<TKey, T>, IJoinableScanner<T, TKey>, IIndexScanner<T, TKey>, IIndexScanner<T>, IIndexMarker, IEnumerable<T>, IEnumerable, IValidatable
    {
        /// <summary>
        /// Backing field for NodeCount. Only the private setter of NodeCount writes it.
        /// </summary>
        private int keyCount;
        public readonly IKeyedIndex<TKey> definition2;
        /// <summary>
        /// Gives ParentScanner its value. It is set once in the constructor.
        /// </summary>
        private readonly IIndexContext parent;

        /// <summary>
        /// Adds the specified item to the index.
        /// </summary>
        protected abstract void AddToBucket(IndexNode node, T item);
        /// <summary>
        /// Physically remove an item from this index.
        /// </summary>
        protected abstract bool RemoveItem(IndexNode node, T item, TKey key);

        /// <summary>
        /// Wraps the delegate and operator into a JoinSpecification and defers to the overload
        /// below.
        /// </summary>
        public IEnumerable<TResult> Join<TSource, TResult>(IIndexScanner<TSource, TKey> secondIndex, Func<T, TSource, TResult> resultSelector, JoinOperator op)
        {
            Argument.NotNull(secondIndex, "secondIndex");
            Argument.NotNull(resultSelector, "resultSelector");
            var options = new JoinSpecification<T, TSource, TResult>(resultSelector, op);
            return Join<TSource, TResult>(secondIndex, options);
        }

        /// <summary>
        /// Equality joins can merge two tree scanners directly. This happens only when keys are not
        /// strings, or when both definitions hold the very same Locale instance, since
        /// ReferenceEquals is used and equal cultures held in different instances do not qualify.
        /// </summary>
        public IOrderedSequence<TResult> Join<TSource, TResult>(IIndexScanner<TSource, TKey> secondIndex, JoinSpecification<T, TSource, TResult> options)
        {
            Order order;
            if (options.Operator == JoinOperator.Equal)
            {
                if (typeof(TKey) != typeof(string) || ReferenceEquals(definition2.Locale, secondIndex.Definition.Locale))
                {
                    // Some optimizations are possible if there's two indexes and the comparers are identical.
                    var locallyBoundCast = secondIndex as SearchIndex<TSource>.IndexBase2<TKey>;
                    // An IndexBase2 wrapper is replaced by its Tree. If that tree is not an
                    // IndexBase, the fallback below still uses the unwrapped tree.
                    if (locallyBoundCast != null)
                        secondIndex = locallyBoundCast.Tree;
                    var sortedCast = secondIndex as SearchIndex<TSource>.IndexBase<TKey>;
                    if (sortedCast != null)
                        return new IndexJoin<TSource, TResult>(this, sortedCast, options);
                }
            }
            // The requested ordering is kept only when the other index's algorithm can sort.
            // Otherwise its items are read unordered, and the join goes through the sequence
            // overload with a key function taken from that index's definition.
            order = secondIndex.Definition.Algorithm.SupportsSorting ? options.Ordering : Order.Unordered;
            return Join<TSource, TResult>(secondIndex.All(order), IndexScanExtensions.GetDefinitionFunction<TSource, TKey>(secondIndex), options);
        }

        public IEnumerable<TResult> GroupJoin<TSource, TResult>(IIndexScanner<TSource, TKey> source, Func<T, IEnumerable<TSource>, TResult> resultSelector)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(resultSelector, "resultSelector");
            var options = new JoinSpecification<T, IEnumerable<TSource>, TResult>(resultSelector);
            return GroupJoin<TSource, TResult>(source, options);
        }

        /// <summary>
        /// Only equality group joins are possible. Invalid options are rejected before the operator
        /// is checked.
        /// </summary>
        public IOrderedSequence<TResult> GroupJoin<TSource, TResult>(IIndexScanner<TSource, TKey> source, JoinSpecification<T, IEnumerable<TSource>, TResult> options)
        {
            Argument.ThrowIf(!options.IsValid, "options");
            if (options.Operator != JoinOperator.Equal)
                throw new NotSupportedException(EMIndexing.RBIndex_GroupThetaJoinNotSupported);
            if (typeof(TKey) != typeof(string) || ReferenceEquals(definition2.Locale, source.Definition.Locale))
            {
                // Some optimizations are possible if there's two indexes and the comparers are identical.
                var locallyBoundCast = source as SearchIndex<TSource>.IndexBase2<TKey>;
                // Unlike Join, an IndexBase2 wrapper here leads straight to a GroupJoinQuery over
                // its Tree, without checking the tree's type.
                if (locallyBoundCast != null)
                    return new GroupJoinQuery<TSource, TResult>(this, locallyBoundCast.Tree, options);
                var sortedCast = source as SearchIndex<TSource>.IndexBase<TKey>;
                if (sortedCast != null)
                    return new GroupJoinQuery<TSource, TResult>(this, sortedCast, options);
            }
            // Fallback for unrelated scanners or differing string locales. It reads the other
            // index in the requested order, without the sort-support check Join performs.
            return GroupJoin<TSource, TResult>(source.All(options.Ordering), IndexScanExtensions.GetDefinitionFunction<TSource, TKey>(source), options);
        }

        public IEnumerable<TResult> GroupJoin<TSource, TResult>(IEnumerable<TSource> outer, Func<TSource, TKey> keySelector, Func<T, IEnumerable<TSource>, TResult> resultSelector)
        {
            // The error for a null outer sequence names "source", not "outer".
            Argument.NotNull(outer, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            // The Func is converted to the library's Function type before reaching the overload
            // below, which builds a lazy GroupJoinSequence.
            return GroupJoin<TSource, TResult>(outer, Lambda.ToFunc<TSource, TKey>(keySelector), new JoinSpecification<T, IEnumerable<TSource>, TResult>(resultSelector));
        }

        public IOrderedSequence<TResult> GroupJoin<TSource, TResult>(IEnumerable<TSource> outer, Function<TSource, TKey> keySelector, JoinSpecification<T, IEnumerable<TSource>, TResult> options)
        {
            return new GroupJoinSequence<TSource, TResult>(outer, keySelector, this, options);
        }

        /// <summary>
        /// Returns the tree's nodes in in-order (left, node, right) order, using an explicit stack
        /// instead of recursion. The array is sized by Count, the number of keys, and an empty tree
        /// returns the shared EmptyNodes array.
        /// </summary>
        protected IndexNode[] GetBuckets()
        {
            if (Root2 == null)
                return EmptyNodes;

            IndexNode[] destinationArray = new IndexNode[Count];
            Stack<IndexNode> stack = new Stack<IndexNode>();
            int nextIndex;
            IndexNode node = (IndexNode)Root2;
            while (node != null)
            {
                // Pushes the left spine, so the leftmost node ends up on top of the stack.
                stack.Push(node);
                node = (IndexNode)node.Left;
            }
            nextIndex = 0;
            // With root B, left child A and right child C, the stack starts as [B, A]. Popping A
            // gives [A], popping B pushes C, and popping C gives [A, B, C].
            while (stack.Count > 0)
            {
                var pop = stack.Pop();
                destinationArray[nextIndex++] = pop;
                // After a node is visited, the left spine of its right subtree is pushed, so its
                // successors come next.
                pop = (IndexNode)pop.Right;
                while (pop != null)
                {
                    stack.Push(pop);
                    pop = (IndexNode)pop.Left;
                }
            }
            return destinationArray;
        }

        public IEnumerable<TResult> Join<TSource, TResult>(IEnumerable<TSource> outer, Func<TSource, TKey> keySelector, Func<T, TSource, TResult> resultSelector, JoinOperator op)
        {
            Argument.NotNull(outer, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            var newOptions = new JoinSpecification<T, TSource, TResult>(resultSelector, op);
            return Join<TSource, TResult>(outer, Lambda.ToFunc<TSource, TKey>(keySelector), newOptions);
        }

        /// <summary>
        /// Equality joins use GroupSelector. Any other operator goes to RangeJoinSource, which
        /// receives the key selector cast back to Func.
        /// </summary>
        public IOrderedSequence<TResult> Join<TSource, TResult>(IEnumerable<TSource> outer, Function<TSource, TKey> keySelector, JoinSpecification<T, TSource, TResult> options)
        {
            if (options.Operator == JoinOperator.Equal)
            {
                return new GroupSelector<TSource, TResult>(outer, keySelector, this, options);
            }
            return new RangeJoinSource<TSource, TResult>(this, outer, (Func<TSource, TKey>)keySelector, options);
        }

        public IEnumerable<TResult> GroupJoin<TSource, TResult>(IEnumerable<TSource> outer, Func<TSource, TKey> keySelector, Func<IEnumerable<T>, TSource, TResult> resultSelector)
        {
            Argument.NotNull(outer, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            return GroupJoin<TSource, TResult>(outer, Lambda.ToFunc<TSource, TKey>(keySelector), new JoinSpecification<IEnumerable<T>, TSource, TResult>(resultSelector));
        }

        /// <summary>
        /// The result selector here receives the group of index items first and the outer element
        /// second, the reverse of the GroupJoin overloads above.
        /// </summary>
        public IOrderedSequence<TResult> GroupJoin<TSource, TResult>(IEnumerable<TSource> outer, Function<TSource, TKey> keySelector, JoinSpecification<IEnumerable<T>, TSource, TResult> options)
        {
            if (options.Operator != JoinOperator.Equal)
                throw new NotSupportedException(EMIndexing.RBIndex_GroupThetaJoinNotSupported);
            return new KeyQuery<TSource, TResult>(outer, keySelector, this, options);
        }

        /// <summary>
        /// The untyped interface members convert object keys with ConvertTo&lt;TKey&gt; and forward
        /// to the typed methods. Range lookups pass no key filter.
        /// </summary>
        IndexQuery<T> IIndexScanner<T>.Find(object key)
        {
            return Find(IndexedQueryExtensions.ConvertTo<TKey>(key));
        }

        IndexQuery<T> IIndexScanner<T>.FindKeys(IEnumerable keys, Order order)
        {
            Argument.NotNull(keys, "keys");
            return FindKeys(IndexedQueryExtensions.AsTypedSequence<TKey>(keys), order);
        }

        IndexQuery<T> IIndexScanner<T>.FindGreater(object key, bool orEqual, Order order)
        {
            return FindGreater(IndexedQueryExtensions.ConvertTo<TKey>(key), orEqual, null, order);
        }

        IndexQuery<T> IIndexScanner<T>.FindLess(object key, bool orEqual, Order order)
        {
            return FindLess(IndexedQueryExtensions.ConvertTo<TKey>(key), orEqual, null, order);
        }

        IndexQuery<T> IIndexScanner<T>.FindBetween(object lowerKey, bool lowerOrEqual, object upperKey, bool upperOrEqual, Order order)
        {
            return FindBetween(IndexedQueryExtensions.ConvertTo<TKey>(lowerKey), lowerOrEqual, IndexedQueryExtensions.ConvertTo<TKey>(upperKey), upperOrEqual, null, order);
        }

        /// <summary>
        /// The cast runs each time the returned function is called, so a key of the wrong type
        /// fails during the join, not when the function is built.
        /// </summary>
        private static Func<TSource, TKey> ToKeyFunc<TSource>(Func<TSource, object> keySelector)
        {
            return x => (TKey)keySelector(x);
        }

        IEnumerable<TResult> IIndexScanner<T>.Join<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, object> keySelector, Func<T, TSource, TResult> resultSelector, JoinOperator op)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            return Join<TSource, TResult>(source, ToKeyFunc<TSource>(keySelector), resultSelector, op);
        }

        IEnumerable<TResult> IIndexScanner<T>.Join<TSource, TResult>(IIndexScanner<TSource> secondIndex, Func<T, TSource, TResult> resultSelector, JoinOperator op)
        {
            Argument.NotNull(resultSelector, "resultSelector");
            Argument.NotNull(secondIndex, "source");
            // The explicit cast throws InvalidCastException when the other index has a different
            // key type.
            var nonInterface2 = (IIndexScanner<TSource, TKey>)secondIndex;
            return Join<TSource, TResult>(nonInterface2, resultSelector, op);
        }

        IEnumerable<TResult> IIndexScanner<T>.GroupJoin<TSource, TResult>(IIndexScanner<TSource> secondIndex, Func<T, IEnumerable<TSource>, TResult> resultSelector)
        {
            Argument.NotNull(secondIndex, "source");
            Argument.NotNull(resultSelector, "resultSelector");
            var nonInterface2 = (IIndexScanner<TSource, TKey>)secondIndex;
            return GroupJoin<TSource, TResult>(nonInterface2, resultSelector);
        }

        /// <summary>
        /// This overload's result selector takes the group of index items first. It routes to the
        /// GroupJoin that builds a KeyQuery.
        /// </summary>
        IEnumerable<TResult> IIndexScanner<T>.GroupJoin<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, object> keySelector, Func<IEnumerable<T>, TSource, TResult> resultSelector)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            return GroupJoin<TSource, TResult>(source, ToKeyFunc<TSource>(keySelector), resultSelector);
        }

        /// <summary>
        /// This overload's result selector takes the index item first, so it routes to the
        /// GroupJoinSequence overload instead.
        /// </summary>
        IEnumerable<TResult> IIndexScanner<T>.GroupJoin<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, object> keySelector, Func<T, IEnumerable<TSource>, TResult> resultSelector)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(resultSelector, "resultSelector");
            return GroupJoin<TSource, TResult>(source, ToKeyFunc<TSource>(keySelector), resultSelector);
        }

        /// <summary>
        /// True exactly when some node holds this key. The key's items are never enumerated.
        /// </summary>
        bool IIndexScanner<T>.ContainsKey(object key)
        {
            return FindNode(IndexedQueryExtensions.ConvertTo<TKey>(key)) != null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The enumerator is constructed with the value 0 and then given this index as owner
            // before it is returned.
            var enumerator = new IndexEnumerator(0);
            enumerator.owner = this;
            return enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Every query method passes through here, so each IndexQueryImpl pairs this index with a
        /// lazy node sequence and its order.
        /// </summary>
        private IndexQuery<T, TKey> CreateQuery(IEnumerable<RBNodeBase<TKey>> nodes, Order order)
        {
            return new IndexQueryImpl(this, nodes, order);
        }

        /// <summary>
        /// Enumerate all nodes of this index. The order of the items is specified by the <paramref name="order"/> parameter of this method.
        /// </summary>
        public IndexQuery<T, TKey> All(Order order)
        {
            return CreateQuery(NodesInOrder(order), order);
        }

        IndexQuery<T> IIndexScanner<T>.All(Order order)
        {
            return All(order);
        }

        /// <summary>
        /// Enumerate keys of this index. The order of the keys is specified by the <paramref name="order"/> parameter of this method.
        /// </summary>
        public IEnumerable<TKey> Keys(Order order)
        {
            // The keys are produced lazily by KeyEnumerable, which is handed this index and the
            // requested order.
            var keys = new KeyEnumerable(-2);
            keys.owner = this;
            keys.SortDirection = order;
            return keys;
        }

        public IndexQuery<T, TKey> Find(TKey key)
        {
            // Returns a FindQuery that holds this index and the key; nothing is looked up here.
            return new FindQuery(this, key);
        }

        /// <summary>
        /// Find an item with a specified key. If there is more than one item with such key, the first item is returned.
        /// </summary>
        public T FindItem(TKey key)
        {
            // A missing key yields default(T), just as a found key whose bucket's single item is
            // default(T) would. Otherwise the item comes from the bucket's GetSingleItem.
            var node = FindNode(key) as IndexNode;
            if (node == null)
                return default(T);
            return node.GetSingleItem();
        }

        public IndexQuery<T, TKey> FindKeys(IEnumerable<TKey> keys, Order order)
        {
            Argument.NotNull(keys, "keys");
            // The keys sequence is handed to KeyNodeEnumerator as is and is read only when the
            // query is enumerated.
            return CreateQuery(GetKeyNodes(keys, order), order);
        }

        public IEnumerable<RBNodeBase<TKey>> GetKeyNodes(IEnumerable<TKey> keys, Order order)
        {
            var nodes = new KeyNodeEnumerator(-2);
            nodes.Owner = this;
            nodes.SourceKeys = keys;
            nodes.SortOrder = order;
            return nodes;
        }

        public IndexQuery<T, string> FindStartingWith(string value, Func<string, bool> valueFilter, Order order)
        {
            Argument.NotNull(value, "value");
            // The cast goes through object because TKey is generic. Indexes whose keys are not
            // strings throw InvalidOperationException here.
            var indexCasted = (object)this as IndexBase<string> ??
                throw new InvalidOperationException(EMIndexing.RBIndex_KeyIsNotString);
            return indexCasted.CreateQuery(PrefixNodes(indexCasted, value, valueFilter, order), order);
        }

        private static IEnumerable<RBNodeBase<string>> PrefixNodes(IndexBase<string> index, string value, Func<string, bool> valueFilter, Order order)
        {
            // Any order outside the three defined values throws ArgumentOutOfRangeException when
            // the query is built, not when it is enumerated.
            switch (order)
            {
                case Order.Unordered:
                    return UnorderedPrefix(index, value, valueFilter);
                case Order.Ascending:
                    return AscendingPrefix(index, value, valueFilter);
                case Order.Descending:
                    return DescendingPrefix(index, value, valueFilter);
                default:
                    throw new ArgumentOutOfRangeException("order");
            }
        }

        private static IEnumerable<RBNodeBase<string>> AscendingPrefix(IndexBase<string> index, string value, Func<string, bool> valueFilter)
        {
            var nodes = new AscendingPrefixEnumerator(-2);
            nodes.Tree = index;
            nodes.Value = value;
            nodes.Predicate = valueFilter;
            return nodes;
        }

        private static IEnumerable<RBNodeBase<string>> DescendingPrefix(IndexBase<string> index, string value, Func<string, bool> valueFilter)
        {
            var nodes = new DescendingPrefixEnumerator(-2);
            nodes.Tree = index;
            nodes.Value = value;
            nodes.Predicate = valueFilter;
            return nodes;
        }

        private static IEnumerable<RBNodeBase<string>> UnorderedPrefix(IndexBase<string> index, string value, Func<string, bool> valueFilter)
        {
            var nodes = new PrefixStackEnumerable(-2);
            nodes.SourceTree = index;
            nodes.SearchValue = value;
            nodes.KeyPredicate = valueFilter;
            return nodes;
        }

        /// <summary>
        /// Yields 0 when the node key begins with value, ignoring case. For example, key "Apple"
        /// with value "ap" gives 0. Otherwise the sign comes from a case-sensitive culture
        /// comparison of key and value.
        /// </summary>
        private static int ComparePrefix(CompareInfo comparer, RBNodeBase<string> node, string value)
        {
            if (comparer.IsPrefix(node.Key, value, CompareOptions.IgnoreCase))
                return 0;
            return comparer.Compare(node.Key, value);
        }

        /// <summary>
        /// All three range methods build their node sequence lazily through Tail, Head or Between
        /// and share CreateQuery. A null valueFilter is what the untyped interface passes.
        /// </summary>
        public IndexQuery<T, TKey> FindGreater(TKey value, bool orEqual, Func<TKey, bool> valueFilter, Order order)
        {
            return CreateQuery(Tail(value, orEqual, valueFilter, order), order);
        }

        public IndexQuery<T, TKey> FindLess(TKey value, bool orEqual, Func<TKey, bool> valueFilter, Order order)
        {
            return CreateQuery(Head(value, orEqual, valueFilter, order), order);
        }

        public IndexQuery<T, TKey> FindBetween(TKey lowerValue, bool lowerOrEqual, TKey upperValue, bool upperOrEqual, Func<TKey, bool> valueFilter, Order order)
        {
            return CreateQuery(Between(lowerValue, lowerOrEqual, upperValue, upperOrEqual, valueFilter, order), order);
        }

        public T GetItem()
        {
            // Reads the single item from the root node's bucket, so the result depends on which
            // key sits at the root.
            return (Root2 as IndexNode).GetSingleItem();
        }

        /// <summary>
        /// Read-only from outside this class.
        /// </summary>
        public int NodeCount
        {
            get { return keyCount; }
            private set { keyCount = value; }
        }

        IIndexScanner<T> IIndexScanner<T>.ParentScanner
        {
            get { return parent.Scanner; }
        }

        public IndexDefinition<T> Definition
        {
            get { return definition2 as IndexDefinition<T>; }
        }

        int IIndexScanner<T>.KeyCount
        {
            // Reports Count, the number of distinct keys held by the tree, not the number of
            // items.
            get { return Count; }
        }

        private static IEqualityComparer<TKey> DefaultKeyComparer
        {
            get { return EqualityComparer<TKey>.Default; }
        }

        /// <summary>
        /// Counts items, not keys. An index with two keys holding three items each reports 6 here
        /// and 2 from Count.
        /// </summary>
        public int ItemCount
        {
            get { return entries.Count; }
        }

        /// <summary>
        /// Based on the key count, so it is true exactly when the tree holds no nodes.
        /// </summary>
        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        /// <summary>
        /// Maps each item to its key. Because items are the dictionary keys, an item appears in it
        /// at most once.
        /// </summary>
        private Dictionary<T, TKey> entries = new Dictionary<T, TKey>();

        /// <summary>
        /// The definition's key comparer goes to the base class, which orders and matches keys with
        /// it.
        /// </summary>
        protected IndexBase(IKeyedIndex<TKey> definition, IIndexContext parent) : base(definition.KeyComparer)
        {
            this.definition2 = definition;
            this.parent = parent;
        }
    }
}
