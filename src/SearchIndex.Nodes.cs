/*
 * Provides the node type of a red-black-tree index and the queries that read its nodes. Each
 * IndexNode holds the items that share one key and exposes them as an IndexedGroup through its
 * NodeGroup. It can also own one subindex tree per subindex definition, looked up by the
 * definition's Depth. GroupSelector and KeyQuery join a sequence of inner values against the
 * index, either by calling FindNode for each inner key or, when an ordering is requested, through
 * key/node pairs that the owner index produces. FindQuery reads the single node for one key and
 * offers that node's subindexes and a grouping of at most one group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using C1;
using C1.LiveLinq;
using C1.LiveLinq.DataStructures;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;

internal partial class SearchIndex<T>
{
    private abstract partial class IndexBase<TKey> : IndexQueryBase2<TKey, T>, IJoinableScanner<T, TKey>, IIndexScanner<T, TKey>, IIndexScanner<T>, IIndexMarker, IEnumerable<T>, IEnumerable, IValidatable
    {
        #region ** GroupSelector

        private sealed partial class GroupSelector<TInner, TResult> : JoinEnumerableBase<T, TInner, TResult>
        {
            /// <summary>
            /// Applies the join's result selector to every item of each node, paired with that
            /// pair's inner value, in the order the source supplies the pairs. A node holding
            /// exactly one item is read through GetSingleItem instead of its enumerator.
            /// </summary>
            private IEnumerable<TResult> EnumerateOrdered(IEnumerable<RedBlackTree2<TKey>.KeyedNode<TInner>> source)
            {
                var selector = joinSpec.ResultSelector.AsDelegate();

                foreach (var pair in source)
                {
                    var node = pair.Node as IndexNode;
                    if (node.ItemCount == 1)
                    {
                        yield return selector(node.GetSingleItem(), pair.Value);
                    }
                    else
                    {
                        foreach (var item in node)
                        {
                            yield return selector(item, pair.Value);
                        }
                    }
                }
            }

            /// <summary>
            /// Looks up the node for each inner value's key, in source4 order. An inner value whose
            /// key is null or has no node produces no results, so unmatched inner values drop out.
            /// </summary>
            private IEnumerable<TResult> EnumerateUnordered()
            {
                var keyFunc = keySelector.AsDelegate();

                foreach (var inner in source4)
                {
                    TKey key = keyFunc(inner);
                    // Null keys are skipped here, so FindNode is never called with a null key.
                    if (key == null)
                        continue;

                    var node = (IndexNode)owner.FindNode(key);
                    if (node != null)
                    {
                        // Yields one result per item in the node; for example, a node with three
                        // items gives three results for this inner value.
                        foreach (var item in node)
                        {
                            yield return SelectResult(item, inner);
                        }
                    }
                }
            }
        }

        #endregion

        #region ** KeyQuery

        /// <summary>
        /// Pairs each inner value with the whole item collection stored at its key, so the result
        /// selector receives the group as the outer argument and each inner value yields one
        /// result.
        /// </summary>
        private sealed class KeyQuery<TInner, TResult> : JoinEnumerableBase<IEnumerable<T>, TInner, TResult>
        {
            #region ** fields

            private readonly IEnumerable<TInner> keys2;

            private readonly Function<TInner, TKey> keyFunction;

            /// <summary>
            /// Chosen once in the constructor; GetEnumerator only enumerates this sequence.
            /// </summary>
            private readonly IEnumerable<TResult> results;

            #endregion

            #region ** ctor

            public KeyQuery(IEnumerable<TInner> a, Function<TInner, TKey> b, IndexBase<TKey> c, JoinSpecification<IEnumerable<T>, TInner, TResult> d)
                : base(c, d)
            {
                keys2 = a;
                keyFunction = b;

                // With no ordering, the keys are looked up one by one in keys2 order. Otherwise
                // OuterProjectedJoin is used, and its flag is true only for Ascending.
                if (joinSpec.Ordering == C1.LiveLinq.Order.None)
                    results = YieldResults();
                else
                    results = BuildResults();
            }

            #endregion

            #region ** key selectors

            /// <summary>
            /// No outer key function is needed, because the outer side is the item collection found
            /// by the inner key.
            /// </summary>
            public override Function<IEnumerable<T>, TKey> OuterKeySelector
            {
                get { return null; }
            }

            public override Function<TInner, TKey> InnerKeySelector
            {
                get { return keyFunction; }
            }

            #endregion

            #region ** fold

            public override IEnumerator<TResult> GetEnumerator()
            {
                return results.GetEnumerator();
            }

            private IEnumerable<TResult> BuildResults()
            {
                return IterateResults(owner.OuterProjectedJoin<TInner>(keys2, keyFunction, joinSpec.Ordering == C1.LiveLinq.Order.Ascending));
            }

            private IEnumerable<TResult> IterateResults(IEnumerable<RedBlackTree2<TKey>.KeyedNode<TInner>> a)
            {
                foreach (var m in a)
                {
                    // When the cast gives null, the SelectResult override below substitutes an
                    // empty sequence.
                    yield return this.SelectResult(m.Node as IndexNode, m.Value);
                }
            }

            /// <summary>
            /// This is an iterator, so its lookups run each time the results are enumerated, not in
            /// the constructor.
            /// </summary>
            public IEnumerable<TResult> YieldResults()
            {
                var extractorDelegate = keyFunction.AsDelegate();

                foreach (var k in keys2)
                {
                    // FindNode returns null when no node has this key. The inner value still
                    // yields a result, with an empty collection, unlike the unordered path of
                    // GroupSelector.
                    var node = (IndexNode)owner.FindNode(extractorDelegate(k));

                    yield return this.SelectResult(node, k);
                }
            }

            /// <summary>
            /// Replaces a missing group with an empty sequence, so the result selector never
            /// receives null.
            /// </summary>
            protected override TResult SelectResult(IEnumerable<T> a, TInner b)
            {
                return base.SelectResult(a ?? Enumerable.Empty<T>(), b);
            }
            #endregion
        }

        #endregion

        #region ** IndexNode

        /// <summary>
        /// A tree node for one key. Its subclasses supply ItemCount, GetSingleItem and the
        /// enumerator.
        /// </summary>
        internal abstract class IndexNode : RBNodeBase<TKey>, IEnumerable<T>, IEnumerable, IIndexContext, IValidatable
        {
            /// <summary>
            /// Created once in the constructor, so AsGroup returns the same group instance on every
            /// call.
            /// </summary>
            private readonly NodeGroup nodeGroup;
            /// <summary>
            /// Entries are read back by a subindex definition's Depth, so a tree's position in this
            /// list must match that Depth. The list is null while no subindex has been defined or
            /// attached.
            /// </summary>
            public List<IIndexMarker> SubindexNodes;

            #region ** ctor

            protected IndexNode(TKey key, IndexBase<TKey> index)
                : base(key)
            {
                // The group needs the index to find the parent group that it chains to.
                nodeGroup = new NodeGroup(this, index);
                var definition = index.definition2;
                // Subindex trees are built eagerly only when the index defines subindexes; otherwise
                // SubindexNodes stays null until AttachSubindex adds one.
                if (definition.DefinesSubindexes)
                {
                    SubindexNodes = new List<IIndexMarker>(definition.Subindexes.Count);
                    foreach (ISubindexLink link in definition.Subindexes)
                    {
                        // One tree is added per link, in definition order, and that order gives
                        // each tree its Depth position.
                        SubindexNodes.Add(link.CreateTree(this));
                    }
                }
            }

            #endregion

            #region ** object model

            /// <summary>
            /// A value of 1 lets callers use GetSingleItem instead of enumerating the node.
            /// </summary>
            public abstract int ItemCount { get; }

            public IndexedGroup<TKey, T> AsGroup()
            {
                return nodeGroup;
            }

            IndexedGroup<T> IIndexContext.GetIndexedGroup()
            {
                return this.AsGroup();
            }

            IIndexScanner<T> IIndexContext.Scanner
            {
                get { return nodeGroup.Scanner2; }
            }

            public IndexDefinition<T> Definition
            {
                get { return nodeGroup.Scanner2.Definition; }
            }

            ISubindexHost IIndexContext.OwnerIndex
            {
                get { return nodeGroup.Scanner2.definition2; }
            }

            public bool IsEmpty2
            {
                get { return this.ItemCount == 0; }
            }

            public bool HasSubindexes
            {
                get { return SubindexNodes != null && SubindexNodes.Count > 0; }
            }
            #endregion

            #region ** Validation

            /// <summary>
            /// Calls to this method are dropped when the DEBUG symbol is not defined.
            /// </summary>
            [Conditional ("DEBUG")]
            internal virtual void Validate()
            {
                if (this.HasSubindexes)
                {
                    var k = SubindexNodes[0].ItemCount;
                }
            }

            void IValidatable.Validate()
            {
            }

            #endregion

            #region ** IEnumerable<T>

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            public abstract T GetSingleItem();

            public abstract IEnumerator<T> GetEnumerator();

            #endregion

            #region ** subindexes

            /// <summary>
            /// Builds a tree for the new subindex and replays every current item into it as an Add,
            /// so the tree starts in step with the node. The tree is then appended, so its position
            /// is the list's previous count.
            /// </summary>
            public void AttachSubindex<TKey2>(RedBlackSubindex<TKey2> a)
            {
                var tree = a.CreateTree((IIndexContext)this);

                // populate subindex with the current values of the parent index
                foreach (var s in (IEnumerable<T>)this)
                {
                    tree.ApplyChange(s, SourceChangeType.Add);
                }

                // Created here when the index defined no subindexes at construction time.
                if (SubindexNodes == null)
                    SubindexNodes = new List<IIndexMarker>();

                SubindexNodes.Add(tree);
            }

            /// <summary>
            /// After the base copy, this node refers to the same subindex list object as the other
            /// node, so later changes to the list are visible through both nodes.
            /// </summary>
            public override void CopyFrom(RBNodeBase<TKey> a)
            {
                var other = (IndexNode)a;
                base.CopyFrom(a);
                SubindexNodes = other.SubindexNodes;
            }
            #endregion

            #region ** helper class

            private class NodeGroup : IndexedGroup<TKey, T>
            {
                private readonly IndexNode owner;
                public readonly IndexBase<TKey> Scanner2;

                public NodeGroup(IndexNode parent, IndexBase<TKey> idx)
                    : base(ParentGroupOf(idx))
                {
                    owner = parent;
                    this.Scanner2 = idx;
                }

                /// <summary>
                /// For a root index (no parent), this returns null. Otherwise it returns the parent
                /// index's group, which chains nested groups.
                /// </summary>
                private static IndexedGroup<T> ParentGroupOf(IndexBase<TKey> idx)
                {
                    if (idx.parent == null)
                        return null;
                    return idx.parent.GetIndexedGroup();
                }

                public override TKey Key { get { return owner.Key; } }

                /// <summary>
                /// The single-item path ends with yield break, so the item is not yielded a second
                /// time by the loop.
                /// </summary>
                public override IEnumerator<T> GetEnumerator()
                {
                    if (owner.ItemCount == 1)
                    {
                        yield return owner.GetSingleItem();
                        yield break;
                    }

                    foreach (var n in owner)
                        yield return n;
                }

                /// <summary>
                /// The dead-subindex check and the lookup in SubindexNodes sit inside the lambda
                /// given to CreateLazyScanner, not in this method body.
                /// </summary>
                public override IIndexScanner<T, TKey2> Subindex<TKey2>(Subindex<T, TKey2> a)
                {
                    var definition = a;
                    Argument.NotNull(definition, "definition");

                    return IndexScanExtensions.CreateLazyScanner<T, TKey2>(() =>
                        {
                            if (((Subindex<T>)definition).IsDead)
                                throw new InvalidOperationException(
                                    EMIndexing.RBIndex_SubindexIsDead.InvariantFormat(definition.Selector));

                            return owner.SubindexNodes[definition.Depth] as IIndexScanner<T, TKey2>;
                        },
                        definition,
                        this);
                }

                internal override IIndexScanner<T, TKey> ParentScanner
                {
                    get { return this.Scanner2; }
                }
            }
            #endregion
        }

        #endregion

        #region ** FindQuery

        private sealed partial class FindQuery : IndexQueryBase<TKey>
        {
            #region ** fields
            private readonly TKey key;
            /// <summary>
            /// Filled on the first read of Order and reused after that.
            /// </summary>
            private OrderSpec<T> cachedOrder;
            #endregion

            #region ** ctor

            public FindQuery(IndexBase<TKey> a, TKey b)
                : base(a)
            {
                key = b;
            }

            #endregion

            #region ** implementation
            public override IEnumerator<T> GetEnumerator()
            {
                // There are three cases: no node gives an empty enumerator, one item gives a
                // single-item enumerator, and anything else uses the node's own enumerator.
                var node = Tree.FindNode(key) as IndexNode;
                if (node == null)
                {
                    return EmptyEnumerator<T>.Instance;
                }
                if (node.ItemCount == 1)
                {
                    return new SingleItemEnumerator<T>(node.GetSingleItem());
                }
                return node.GetEnumerator();
            }

            internal override OrderSpec<T> Order
            {
                get
                {
                    if (cachedOrder == null)
                    {
                        // Built once from the index definition's key function object.
                        cachedOrder = OrderSpec<T>.FromFunction<TKey>(Tree.definition2.KeyFunctionObject, true);
                    }
                    return cachedOrder;
                }
            }
            #endregion

            #region ** subindexes
            public override IIndexScanner<T, TKey2> Subindex<TKey2>(Subindex<T, TKey2> a)
            {
                Argument.NotNull(a, "definition");
                // A reference comparison: a subindex whose parent is not this index's definition
                // is rejected with ArgumentException.
                if ((object)a.Parent != (object)Tree.Definition)
                    throw new ArgumentException(EMIndexing.ForeignSubindex);
                return IndexScanExtensions.CreateCompositeScanner<T, TKey2>(SubindexScanners<TKey2>(a), a, this);
            }

            /// <summary>
            /// Yields no scanner when the key has no node and one scanner otherwise. For a missing
            /// key, the composite scanner therefore wraps an empty sequence.
            /// </summary>
            private IEnumerable<IIndexScanner<T, TKey2>> SubindexScanners<TKey2>(Subindex<T, TKey2> definition)
            {
                var node = (IndexNode)Tree.FindNode(key);
                if (node == null)
                    yield break;

                var sub = node.SubindexNodes[definition.Depth] as IIndexScanner<T, TKey2>;
                // The as cast gives null when the tree at that Depth is not a scanner keyed by
                // TKey2, and that case is reported as an InvalidCastException.
                if (sub == null)
                    throw new InvalidCastException(EMIndexing.RBIndex_InvalidSubindexKeyType);

                yield return sub;
            }
            #endregion

            #region ** helper class
            /// <summary>
            /// A query for one key can have at most one group.
            /// </summary>
            public override GroupingQuery<TKey, T> GroupByKey()
            {
                return new KeyGroupingQuery(this);
            }

            private sealed class KeyGroupingQuery : GroupingQuery<TKey, T>, IEnumerable
            {
                #region ** fields

                private readonly FindQuery scanner;
                private OrderSpec<IndexedGroup<TKey, T>> groupOrder;
                #endregion

                #region ** ctor

                public KeyGroupingQuery(FindQuery a)
                {
                    this.scanner = a;
                }

                #endregion

                #region ** IEnumerable<IndexedGroup<TKey, T>>

                internal override IndexQuery<T, TKey> UnderlyingQuery
                {
                    get { return scanner; }
                }

                internal override OrderSpec<IndexedGroup<TKey, T>> Order
                {
                    get
                    {
                        return groupOrder ?? (groupOrder = OrderSpec<IndexedGroup<TKey, T>>.FromExpression<TKey>(
                                            x => x.Key,
                                            true)); 
                    }
                }

                /// <summary>
                /// Yields nothing when the key is absent; otherwise it yields the node's own group.
                /// </summary>
                public override IEnumerator<IndexedGroup<TKey, T>> GetEnumerator()
                {
                    var tree = scanner.Tree.FindNode(scanner.key) as IndexNode;
                    if (tree != null)
                        yield return tree.AsGroup();
                }

                System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
                {
                    return this.GetEnumerator();
                }

                #endregion
            }
            #endregion
        }

        #endregion
    }
}
