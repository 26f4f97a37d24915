/*
 * Keeps keyed nodes in a red-black tree and answers ordered queries over them: point lookups,
 * top-down removal, head, tail and range scans in unordered, ascending or descending order, and
 * merge walks that pair this tree's nodes with another tree's nodes or with a sorted sequence of
 * items. The queries read the shared Root2 field and compare keys with the one Comparer given to
 * the constructor, even when a second tree is the other input. The scans and joins are lazy
 * iterators, so the work happens only as results are pulled, against the tree as it is at that
 * time. Ordered walks use tree walkers that move between in-order neighbours, while the unordered
 * scans use explicit stacks instead of recursion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.DataStructures;
using C1.LiveLinq.Expressions;

/// <summary>
/// A red-black tree of keyed nodes that supports removal, range scans and
/// ordered merge and join walks against other trees or sorted sequences.
/// </summary>
internal abstract class RedBlackTree2<T> : NodeTraversal<T>.IRootHolder
{
    /// <summary>
    /// Root of the tree, null when empty; most queries test it first and then yield nothing, or
    /// only the other input's items when that input must all appear.
    /// </summary>
    public RBNodeBase<T> Root2;
    /// <summary>
    /// Number of nodes; RemoveNode decrements it only when a node is actually unlinked and Clear
    /// resets it, and nothing in this class increments it.
    /// </summary>
    public int Count;
    /// <summary>
    /// Orders keys for every comparison in this class, including comparisons against nodes of a
    /// second tree passed to the tree-to-tree methods.
    /// </summary>
    public readonly IComparer<T> Comparer;

    /// <summary>
    /// Returns a lazily evaluated set of nodes whose keys lie between the two bounds, each end
    /// inclusive or exclusive, optionally filtered by predicate on the key; the order picks which
    /// enumerable class walks the tree, and any other enum value throws.
    /// </summary>
    public IEnumerable<RBNodeBase<T>> Between(T lowerBound, bool lowerInclusive, T upperBound, bool upperInclusive, Func<T, bool> predicate, Order order)
    {
        switch (order)
        {
            case Order.Unordered:
                return new UnorderedRangeEnumerable(this, lowerBound, lowerInclusive, upperBound, upperInclusive, predicate);
            case Order.Ascending:
                return new AscendingRangeEnumerable(this, lowerBound, lowerInclusive, upperBound, upperInclusive, predicate);
            case Order.Descending:
                return new DescendingRangeEnumerable(this, lowerBound, lowerInclusive, upperBound, upperInclusive, predicate);
            default:
                throw ExceptionFactory.CreateUnexpectedEnumException(order);
        }
    }

    /// <summary>
    /// Compares the keys under two enumerators with this tree's comparer; both must already be
    /// positioned on an element.
    /// </summary>
    private int CompareCurrentKeys(IEnumerator<RBNodeBase<T>> a, IEnumerator<RBNodeBase<T>> b)
    {
        return Comparer.Compare(a.Current.Key, b.Current.Key);
    }

    /// <summary>
    /// Merge walk over both trees in the same direction that yields a pair for each key present in
    /// both; the side whose key comes earlier in the walk is the one advanced. For ascending trees
    /// {1,3,5} and {3,5,7}: 1 is skipped, 3 and 5 are paired, then the walk stops when the first
    /// tree runs out.
    /// </summary>
    public IEnumerable<NodePair> Intersect(RedBlackTree2<T> tree2, bool ascending)
    {
        if (Root2 == null || tree2.Root2 == null)
        {
            yield break;
        }

        Order order = ascending ? Order.Ascending : Order.Descending;
        // Descending walks see keys in falling order, so flipping the sign keeps "this side comes
        // earlier" meaning cmp < 0 for both directions.
        int direction = ascending ? 1 : -1;

        using (var first = NodesInOrder(order).GetEnumerator())
        using (var second = tree2.NodesInOrder(order).GetEnumerator())
        {
            // Both enumerators must have an element before any comparison; this is also what ends
            // the walk when either side runs out.
            bool hasMore = first.MoveNext() && second.MoveNext();
            while (hasMore)
            {
                int cmp = direction * CompareCurrentKeys(first, second);
                if (cmp < 0)
                {
                    hasMore = first.MoveNext();
                    continue;
                }
                if (cmp > 0)
                {
                    hasMore = second.MoveNext();
                    continue;
                }
                // A matched pair whose key is null is not reported, but both sides still advance
                // past it.
                if (first.Current.Key != null)
                {
                    yield return new NodePair
                    {
                        Left = first.Current,
                        Right = second.Current
                    };
                }
                // After a match both sides move on together, so each node appears in at most one
                // pair.
                hasMore = first.MoveNext() && second.MoveNext();
            }
        }
    }

    /// <summary>
    /// Yields every node of this tree exactly once, in the requested order, with Right set to the
    /// node of tree2 that has an equal key when there is one; nodes found only in tree2 are never
    /// produced, and an empty first tree yields nothing. For ascending {1,3,5} against {3,4}: (1,
    /// none), (3, 3), then 4 only moves tree2, whose end sends (5, none) out through the final
    /// drain.
    /// </summary>
    public IEnumerable<NodePair> Union(RedBlackTree2<T> tree2, bool ascending)
    {
        if (Root2 == null)
        {
            yield break;
        }

        Order order = ascending ? Order.Ascending : Order.Descending;
        int direction = ascending ? 1 : -1;

        // With tree2 empty there is nothing to pair, so each node goes out alone.
        if (tree2.Root2 == null)
        {
            foreach (var node in NodesInOrder(order))
            {
                yield return new NodePair
                {
                    Left = node
                };
            }
            yield break;
        }

        using (var first = NodesInOrder(order).GetEnumerator())
        using (var second = tree2.NodesInOrder(order).GetEnumerator())
        {
            // Both trees are non-empty here, so these first moves succeed and their results need
            // no check.
            first.MoveNext();
            second.MoveNext();

            while (true)
            {
                // cmp < 0 means this tree's node has no partner and is reported alone; cmp == 0
                // reports a pair; cmp > 0 only moves tree2.
                int cmp = direction * CompareCurrentKeys(first, second);

                if (cmp < 0)
                {
                    yield return new NodePair
                    {
                        Left = first.Current
                    };
                    if (!first.MoveNext())
                    {
                        yield break;
                    }
                    continue;
                }

                // On a match Right stays null for a null key; this tree moves first, and control
                // then falls through so tree2 also takes one step, the same step taken when cmp >
                // 0.
                if (cmp == 0)
                {
                    yield return new NodePair
                    {
                        Left = first.Current,
                        Right = first.Current.Key != null ? second.Current : null
                    };
                    if (!first.MoveNext())
                    {
                        yield break;
                    }
                }

                // When tree2 runs out, first.Current has not been reported yet, so the drain below
                // starts with it and then continues through the rest of this tree.
                if (!second.MoveNext())
                {
                    break;
                }
            }

            do
            {
                yield return new NodePair
                {
                    Left = first.Current
                };
            }
            while (first.MoveNext());
        }
    }

    /// <summary>
    /// Compares the cursor's current node key with a plain key using this tree's comparer.
    /// </summary>
    private int CompareCurrentKey(IEnumerator<RBNodeBase<T>> a, T key)
    {
        return Comparer.Compare(a.Current.Key, key);
    }

    /// <summary>
    /// Joins the tree with a sequence of items whose keys come from keySelector, yielding one
    /// result per item that has a node with an equal key. If Sequence.IsOrderedSequence does not
    /// confirm the source is already sorted by that key in the requested direction, the source is
    /// sorted with this tree's comparer projected through the selector, because the walks below
    /// need item keys that never move backwards.
    /// </summary>
    public IEnumerable<KeyedNode<TSource>> InnerProjectedJoin<TSource>(IEnumerable<TSource> source, Function<TSource, T> keySelector, bool ascending)
    {
        if (!Sequence.IsOrderedSequence<TSource, T>(source, keySelector.Expression, ascending))
        {
            IComparer<TSource> project = ComparerExtensions.Project<TSource, T>(Comparer, keySelector.AsDelegate(), ascending);
            source = Sequence.OrderBy(source, project);
        }
        // The direction picked here must agree with the sort above: the ascending walk only moves
        // the cursor forward and the descending walk only backward.
        if (!ascending)
        {
            return InnerProjectedJoinDescending(source, keySelector.AsDelegate());
        }
        return InnerProjectedJoinAscending(source, keySelector.AsDelegate());
    }

    /// <summary>
    /// Merge walk between a tree cursor and the sorted source. The cursor never moves backwards and
    /// stays put after a match, so several items with the same key all pair with one node. Example
    /// with tree {2,4,6} and item keys [4,4,5,6]: both 4s pair with node 4; for 5 the cursor steps
    /// to 6, which is above 5, so item 5 is dropped; the last item pairs with 6.
    /// </summary>
    private IEnumerable<KeyedNode<TSource>> InnerProjectedJoinAscending<TSource>(IEnumerable<TSource> orderedSource, Func<TSource, T> keySelector)
    {
        if (Root2 == null)
        {
            yield break;
        }

        // GetCursor builds a walker on the root with this tree's comparer; disposing the iterator
        // disposes both the cursor and the source enumerator.
        using (var cursor = GetCursor())
        using (var enumerator = orderedSource.GetEnumerator())
        {
            // An empty source gives no results, and no key is ever selected.
            if (!enumerator.MoveNext())
            {
                yield break;
            }

            // Stepping left from the root while its key is above the first item key lands near
            // that key without scanning from the minimum; since only left steps are taken, every
            // node at or above the first key lies at or after the landing node in order. If the
            // left edge ends first, the cursor still sits above the key and the loop below
            // advances the items instead.
            T firstKey = keySelector(enumerator.Current);
            while (Comparer.Compare(cursor.Current.Key, firstKey) > 0)
            {
                if (!cursor.GoLeft())
                {
                    break;
                }
            }

            do
            {
                T currentKey = keySelector(enumerator.Current);
                int cmp;
                // Until the keys agree, the lagging side moves: a cursor key below the item key
                // sends the cursor to its in-order successor, and a cursor key above it drops the
                // item and takes the next one. Running out on either side ends the join, as no
                // later pair is possible.
                while ((cmp = CompareCurrentKey(cursor, currentKey)) != 0)
                {
                    if (cmp < 0)
                    {
                        if (!cursor.MoveNext())
                        {
                            yield break;
                        }
                    }
                    else
                    {
                        if (!enumerator.MoveNext())
                        {
                            yield break;
                        }
                        currentKey = keySelector(enumerator.Current);
                    }
                }

                // A matched node with a null key is not reported.
                if (cursor.Current.Key != null)
                {
                    yield return new KeyedNode<TSource>
                    {
                        Node = cursor.Current,
                        Value = enumerator.Current
                    };
                }
            }
            while (enumerator.MoveNext());
        }
    }

    /// <summary>
    /// Mirror of the ascending walk for items sorted by falling key: the cursor steps right from
    /// the root while below the first item key, then moves only to in-order predecessors. A cursor
    /// key below the item key means the item has no partner, so the item side advances; a key above
    /// it moves the cursor back.
    /// </summary>
    private IEnumerable<KeyedNode<TSource>> InnerProjectedJoinDescending<TSource>(IEnumerable<TSource> orderedSource, Func<TSource, T> keySelector)
    {
        if (Root2 == null)
        {
            yield break;
        }

        using (var cursor = GetCursor())
        using (var enumerator = orderedSource.GetEnumerator())
        {
            if (!enumerator.MoveNext())
            {
                yield break;
            }

            T firstKey = keySelector(enumerator.Current);
            while (CompareCurrentKey(cursor, firstKey) < 0)
            {
                if (!cursor.GoRight())
                {
                    break;
                }
            }

            do
            {
                T currentKey = keySelector(enumerator.Current);
                int cmp;
                while ((cmp = CompareCurrentKey(cursor, currentKey)) != 0)
                {
                    if (cmp < 0)
                    {
                        if (!enumerator.MoveNext())
                        {
                            yield break;
                        }
                        currentKey = keySelector(enumerator.Current);
                    }
                    else if (!cursor.MovePrevious())
                    {
                        yield break;
                    }
                }

                if (cursor.Current.Key != null)
                {
                    yield return new KeyedNode<TSource>
                    {
                        Node = cursor.Current,
                        Value = enumerator.Current
                    };
                }
            }
            while (enumerator.MoveNext());
        }
    }

    /// <summary>
    /// Like InnerProjectedJoin, including the sort when the source's order is not confirmed, but
    /// every source item is yielded exactly once, with Node holding the tree node of equal key or
    /// left null when there is none.
    /// </summary>
    public IEnumerable<KeyedNode<TSource>> OuterProjectedJoin<TSource>(IEnumerable<TSource> source, Function<TSource, T> keySelector, bool ascending)
    {
        if (!Sequence.IsOrderedSequence<TSource, T>(source, keySelector.Expression, ascending))
        {
            IComparer<TSource> project = ComparerExtensions.Project<TSource, T>(Comparer, keySelector.AsDelegate(), ascending);
            source = Sequence.OrderBy(source, project);
        }
        if (!ascending)
        {
            return OuterProjectedJoinDescending(source, keySelector.AsDelegate());
        }
        return OuterProjectedJoinAscending(source, keySelector.AsDelegate());
    }

    /// <summary>
    /// With an empty tree each item goes out with no node. Otherwise the cursor only moves forward
    /// and stays on a matched node, so equal item keys share one node. Example with tree {2,4} and
    /// item keys [1,4,4,9]: 1 is below the cursor's 2 and comes out alone, both 4s get node 4, and
    /// seeking 9 runs the cursor off the end, which sets treeExhausted.
    /// </summary>
    private IEnumerable<KeyedNode<TSource>> OuterProjectedJoinAscending<TSource>(IEnumerable<TSource> orderedSource, Func<TSource, T> keySelector)
    {
        if (Root2 == null)
        {
            foreach (var item in orderedSource)
            {
                yield return new KeyedNode<TSource>
                {
                    Value = item
                };
            }
            yield break;
        }

        using (var cursor = GetCursor())
        using (var enumerator = orderedSource.GetEnumerator())
        {
            if (!enumerator.MoveNext())
            {
                yield break;
            }

            T firstKey = keySelector(enumerator.Current);
            while (Comparer.Compare(cursor.Current.Key, firstKey) > 0)
            {
                if (!cursor.GoLeft())
                {
                    break;
                }
            }

            // Set when the cursor passes the last node while seeking an item's key; that item has
            // not been yielded yet, so the drain after the loop yields it first and then every
            // remaining item, all without nodes.
            bool treeExhausted = false;
            do
            {
                T currentKey = keySelector(enumerator.Current);
                // A cursor key below the item key pushes the cursor forward until it reaches or
                // passes the item key; if the tree ends first, no later item can match either.
                int cmp = CompareCurrentKey(cursor, currentKey);
                if (cmp < 0)
                {
                    while (cursor.MoveNext())
                    {
                        cmp = CompareCurrentKey(cursor, currentKey);
                        if (cmp >= 0)
                        {
                            break;
                        }
                    }
                    if (cmp < 0)
                    {
                        treeExhausted = true;
                        break;
                    }
                }

                // An item whose key is null is yielded without a node even when a node compares
                // equal.
                if (cmp == 0)
                {
                    yield return new KeyedNode<TSource>
                    {
                        Value = enumerator.Current,
                        Node = currentKey != null ? cursor.Current : null
                    };
                }
                else
                {
                    // A cursor key above the item key means no node has this key, so the item goes
                    // out alone and the cursor waits for a later item.
                    yield return new KeyedNode<TSource>
                    {
                        Value = enumerator.Current
                    };
                }
            }
            while (enumerator.MoveNext());

            if (treeExhausted)
            {
                do
                {
                    yield return new KeyedNode<TSource>
                    {
                        Value = enumerator.Current
                    };
                }
                while (enumerator.MoveNext());
            }
        }
    }

    /// <summary>
    /// Mirror for falling item keys: the cursor steps right from the root while below the first
    /// key, moves only to predecessors, and runs off the front of the tree when an item key is
    /// below every remaining node, which triggers the same drain of unmatched items.
    /// </summary>
    private IEnumerable<KeyedNode<TSource>> OuterProjectedJoinDescending<TSource>(IEnumerable<TSource> orderedSource, Func<TSource, T> keySelector)
    {
        if (Root2 == null)
        {
            foreach (var item in orderedSource)
            {
                yield return new KeyedNode<TSource>
                {
                    Value = item
                };
            }
            yield break;
        }

        using (var cursor = GetCursor())
        using (var enumerator = orderedSource.GetEnumerator())
        {
            if (!enumerator.MoveNext())
            {
                yield break;
            }

            T firstKey = keySelector(enumerator.Current);
            while (CompareCurrentKey(cursor, firstKey) < 0)
            {
                if (!cursor.GoRight())
                {
                    break;
                }
            }

            bool treeExhausted = false;
            do
            {
                T currentKey = keySelector(enumerator.Current);
                int cmp = CompareCurrentKey(cursor, currentKey);
                if (cmp > 0)
                {
                    while (cursor.MovePrevious())
                    {
                        cmp = CompareCurrentKey(cursor, currentKey);
                        if (cmp <= 0)
                        {
                            break;
                        }
                    }
                    if (cmp > 0)
                    {
                        treeExhausted = true;
                        break;
                    }
                }

                if (cmp == 0)
                {
                    yield return new KeyedNode<TSource>
                    {
                        Value = enumerator.Current,
                        Node = currentKey != null ? cursor.Current : null
                    };
                }
                else
                {
                    yield return new KeyedNode<TSource>
                    {
                        Value = enumerator.Current
                    };
                }
            }
            while (enumerator.MoveNext());

            if (treeExhausted)
            {
                do
                {
                    yield return new KeyedNode<TSource>
                    {
                        Value = enumerator.Current
                    };
                }
                while (enumerator.MoveNext());
            }
        }
    }

    /// <summary>
    /// Lets the NodeTraversal walks used by NodesInOrder read the current root through the
    /// IRootHolder interface.
    /// </summary>
    RBNodeBase<T> NodeTraversal<T>.IRootHolder.Root
    {
        get
        {
            return Root2;
        }
    }

    /// <summary>
    /// Stores the comparer that orders every key, after checking it with Argument.NotNull.
    /// </summary>
    protected RedBlackTree2(IComparer<T> keyComparer)
    {
        Argument.NotNull(keyComparer, "keyComparer");
        Comparer = keyComparer;
    }

    /// <summary>
    /// Top-down removal of the node with the given key; the node is only removed
    /// when <paramref name="shouldRemove"/> accepts it.
    /// </summary>
    public RBNodeBase<T> RemoveNode(T key, Func<RBNodeBase<T>, bool> shouldRemove)
    {
        // An empty tree has nothing to remove, and the predicate is not called.
        if (Root2 == null)
        {
            return null;
        }

        // A temporary head node whose right child is the root lets a rotation at the root be
        // stored through a child link like any other; the real root is read back from head.Right
        // at the end. The indexer takes true for the right child and false for the left, as the
        // start with dir = true reaching Root2 shows.
        RBNodeBase<T> head = new GroupEntry<T, int>(default(T), 0) { Right = Root2 };
        RBNodeBase<T> q = head;
        RBNodeBase<T> parent = null;
        RBNodeBase<T> found = null;
        bool dir = true;
        // Stays null until a node with an equal key is met, then holds the predicate's answer for
        // that node.
        bool? remove = null;

        // Walks down one level per pass until the next child is missing, so q ends on a node with
        // at most one child; after an equal key the walk turns left and then keeps going right, so
        // q becomes the largest key below the match when one exists, or the match itself. The
        // recoloring and rotations in each pass push red down the path, so nothing needs to climb
        // back up after the unlink.
        while (q[dir] != null)
        {
            bool last = dir;
            RBNodeBase<T> grandparent = parent;
            parent = q;
            q = q[dir];
            // An equal key records the match and asks the predicate once; dir = cmp < 0 sends the
            // walk right past smaller keys and left otherwise.
            int cmp = Comparer.Compare(q.Key, key);
            if (cmp == 0)
            {
                found = q;
                remove = shouldRemove(found);
            }
            dir = cmp < 0;

            // Rebalancing happens only when q and the child about to be entered are both black; a
            // red q or red next child needs nothing here.
            if (IsBlack(q) && IsBlack(q[dir]))
            {
                // When q's other child is red, a rotation at q lifts it into q's place, the result
                // is stored in q's parent on the side q came from, and parent then points at the
                // lifted node, the new parent of q.
                if (IsRed(q[!dir]))
                {
                    parent = parent[last] = q.SingleRotation(dir);
                }
                else if (IsBlack(q[dir]))
                {
                    // The sibling is parent's other child; when it is missing, as on the first
                    // pass where parent is the head node with no left child, nothing is changed.
                    RBNodeBase<T> sibling = parent[!last];
                    if (sibling != null)
                    {
                        // A sibling with two black children allows a plain color flip: q and the
                        // sibling turn red and parent black, with no change of shape.
                        if (IsBlack(sibling.Left) && IsBlack(sibling.Right))
                        {
                            parent.Color = NodeColor.Black;
                            sibling.Color = NodeColor.Red;
                            q.Color = NodeColor.Red;
                        }
                        else
                        {
                            // Otherwise the sibling has a red child and parent is rotated; dir2 is
                            // the side of grandparent holding parent, so the rotated subtree
                            // replaces parent there. A red near child (sibling[last]) needs a
                            // double rotation, a red far child a single one.
                            bool dir2 = ReferenceEquals(grandparent.Right, parent);
                            if (IsRed(sibling[last]))
                            {
                                grandparent[dir2] = parent.DoubleRotation(last);
                            }
                            else if (IsRed(sibling[!last]))
                            {
                                grandparent[dir2] = parent.SingleRotation(last);
                            }
                            // After either rotation the new subtree root and q turn red, and both
                            // children of the new root turn black.
                            q.Color = grandparent[dir2].Color = NodeColor.Red;
                            grandparent[dir2].Left.Color = NodeColor.Black;
                            grandparent[dir2].Right.Color = NodeColor.Black;
                        }
                    }
                }
            }
        }

        // Unlinking happens only for a match the predicate accepted; the rotations and recoloring
        // above have taken place either way. found is updated from q through CopyFrom, then q
        // itself is cut out.
        if (found != null && remove == true)
        {
            found.CopyFrom(q);
            // q has at most one child here; q[q.Left == null] picks the right child when there is
            // no left one, else the left child, and that child (or null) takes q's place in its
            // parent.
            parent[ReferenceEquals(parent.Right, q)] = q[q.Left == null];
        }

        // Example: removing 5 from a tree holding only 5 matches at the first step, turns left
        // into a null child, unlinks the node from the head and leaves Root2 null.
        Root2 = head.Right;
        // The root is made black afterwards, including after a rotation at the top.
        if (Root2 != null)
        {
            Root2.Color = NodeColor.Black;
        }

        // Count drops and the matched node is returned only when the predicate accepted it;
        // otherwise null, the same as for a missing key.
        if (remove == true)
        {
            Count--;
            return found;
        }
        return null;
    }

    /// <summary>
    /// Removes the node with this key without asking; true when one was found and unlinked.
    /// </summary>
    public bool Remove(T key)
    {
        return RemoveNode(key, x => true) != null;
    }

    public void Clear()
    {
        Root2 = null;
        Count = 0;
    }

    public bool ContainsKey(T key)
    {
        return FindNode(key) != null;
    }

    /// <summary>
    /// Null children count as black, so missing children need no special case in the balance
    /// checks.
    /// </summary>
    protected static bool IsRed(RBNodeBase<T> node)
    {
        return node != null && node.Color == NodeColor.Red;
    }

    protected static bool IsBlack(RBNodeBase<T> node)
    {
        return node == null || node.Color == NodeColor.Black;
    }

    /// <summary>
    /// Returns null for an empty tree; otherwise the search is done by the root node's Find with
    /// this tree's comparer.
    /// </summary>
    public RBNodeBase<T> FindNode(T key)
    {
        if (Root2 == null)
        {
            return null;
        }
        return Root2.Find(key, Comparer);
    }

    /// <summary>
    /// Nodes whose key is below limit, or equal to it when inclusive, filtered by keyPredicate when
    /// one is given; each order uses its own walk, and any other enum value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public IEnumerable<RBNodeBase<T>> Head(T limit, bool inclusive, Func<T, bool> keyPredicate, Order order)
    {
        switch (order)
        {
            case Order.Unordered:
                return HeadUnordered(limit, inclusive, keyPredicate);
            case Order.Ascending:
                return HeadAscending(limit, inclusive, keyPredicate);
            case Order.Descending:
                return HeadDescending(limit, inclusive, keyPredicate);
            default:
                throw new ArgumentOutOfRangeException("order");
        }
    }

    /// <summary>
    /// Stack walk pruned by the limit: a node below the limit qualifies together with its whole
    /// left subtree, which holds only smaller keys and is listed without comparisons, while its
    /// right subtree goes back on the stack. A node at or above the limit is reported only when
    /// equal with inclusive set, and only its left subtree can hold more matches.
    /// </summary>
    private IEnumerable<RBNodeBase<T>> HeadUnordered(T limit, bool inclusive, Func<T, bool> keyPredicate)
    {
        if (Root2 == null)
        {
            yield break;
        }

        var stack = new Stack<RBNodeBase<T>>();
        stack.Push(Root2);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            int cmp = Comparer.Compare(node.Key, limit);
            if (cmp < 0)
            {
                if (keyPredicate == null || keyPredicate(node.Key))
                {
                    yield return node;
                }
                if (node.Left != null)
                {
                    foreach (var child in node.Left.Nodes())
                    {
                        if (keyPredicate == null || keyPredicate(child.Key))
                        {
                            yield return child;
                        }
                    }
                }
                if (node.Right != null)
                {
                    stack.Push(node.Right);
                }
            }
            else
            {
                if (cmp == 0 && inclusive && (keyPredicate == null || keyPredicate(node.Key)))
                {
                    yield return node;
                }
                if (node.Left != null)
                {
                    stack.Push(node.Left);
                }
            }
        }
    }

    /// <summary>
    /// Starts at the smallest key and walks forward, stopping at the first key past the limit; the
    /// predicate filters results but never stops the walk.
    /// </summary>
    private IEnumerable<RBNodeBase<T>> HeadAscending(T limit, bool inclusive, Func<T, bool> keyPredicate)
    {
        if (Root2 == null)
        {
            yield break;
        }

        using (var walker = new TreeWalker<T>(Root2))
        {
            walker.MoveToMin();
            do
            {
                int cmp = Comparer.Compare(walker.Current.Key, limit);
                if (cmp > 0 || cmp == 0 && !inclusive)
                {
                    break;
                }
                if (keyPredicate == null || keyPredicate(walker.Current.Key))
                {
                    yield return walker.Current;
                }
            }
            while (walker.MoveNext());
        }
    }

    /// <summary>
    /// First searches for limit, stopping at an equal key or a missing child, so the landing node
    /// is the limit itself, the largest key below it, or the smallest key above it. Only the last
    /// case and an excluded equal key are skipped, and every predecessor is below the limit, so the
    /// backward walk needs no comparisons. For {10,20,30} rooted at 20 with limit 25, the search
    /// ends on 30, which is skipped, and 20 then 10 follow.
    /// </summary>
    private IEnumerable<RBNodeBase<T>> HeadDescending(T limit, bool inclusive, Func<T, bool> keyPredicate)
    {
        if (Root2 == null)
        {
            yield break;
        }

        using (var walker = new TreeWalker<T>(Root2))
        {
            int cmp;
            while (true)
            {
                cmp = Comparer.Compare(walker.Current.Key, limit);
                if (cmp < 0)
                {
                    if (!walker.GoRight())
                    {
                        break;
                    }
                }
                else if (cmp == 0 || !walker.GoLeft())
                {
                    break;
                }
            }

            if (cmp < 0 || cmp == 0 && inclusive)
            {
                if (keyPredicate == null || keyPredicate(walker.Current.Key))
                {
                    yield return walker.Current;
                }
            }

            while (walker.MovePrevious())
            {
                if (keyPredicate == null || keyPredicate(walker.Current.Key))
                {
                    yield return walker.Current;
                }
            }
        }
    }

    /// <summary>
    /// Mirror of Head: keys above limit, or equal to it when inclusive; the unordered case walks
    /// with a stack, the ordered ones with a tree walker, and an unknown order throws.
    /// </summary>
    public IEnumerable<RBNodeBase<T>> Tail(T limit, bool inclusive, Func<T, bool> keyPredicate, Order order)
    {
        switch (order)
        {
            case Order.Unordered:
                return TailUnordered(limit, inclusive, keyPredicate);
            case Order.Ascending:
                return TailAscending(limit, inclusive, keyPredicate);
            case Order.Descending:
                return TailDescending(limit, inclusive, keyPredicate);
            default:
                throw ExceptionFactory.CreateUnexpectedEnumException(order);
        }
    }

    /// <summary>
    /// A node above the limit qualifies together with its whole right subtree, which holds only
    /// larger keys, and its left subtree is pushed to be checked. At or below the limit, only an
    /// equal key with inclusive set is reported, and only the right subtree is searched further.
    /// </summary>
    private IEnumerable<RBNodeBase<T>> TailUnordered(T limit, bool inclusive, Func<T, bool> keyPredicate)
    {
        if (Root2 == null)
        {
            yield break;
        }

        var stack = new Stack<RBNodeBase<T>>();
        stack.Push(Root2);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            int cmp = Comparer.Compare(node.Key, limit);
            if (cmp > 0)
            {
                if (keyPredicate == null || keyPredicate(node.Key))
                {
                    yield return node;
                }
                if (node.Right != null)
                {
                    foreach (var child in node.Right.Nodes())
                    {
                        if (keyPredicate == null || keyPredicate(child.Key))
                        {
                            yield return child;
                        }
                    }
                }
                if (node.Left != null)
                {
                    stack.Push(node.Left);
                }
            }
            else
            {
                if (cmp == 0 && inclusive && (keyPredicate == null || keyPredicate(node.Key)))
                {
                    yield return node;
                }
                if (node.Right != null)
                {
                    stack.Push(node.Right);
                }
            }
        }
    }

    /// <summary>
    /// Same search as HeadDescending; a landing node below the limit, or an excluded equal key, is
    /// skipped, and every later node in order is above the limit and needs no comparison.
    /// </summary>
    private IEnumerable<RBNodeBase<T>> TailAscending(T limit, bool inclusive, Func<T, bool> keyPredicate)
    {
        if (Root2 == null)
        {
            yield break;
        }

        using (var walker = new TreeWalker<T>(Root2))
        {
            int cmp;
            while (true)
            {
                cmp = Comparer.Compare(walker.Current.Key, limit);
                if (cmp < 0)
                {
                    if (!walker.GoRight())
                    {
                        break;
                    }
                }
                else if (cmp == 0 || !walker.GoLeft())
                {
                    break;
                }
            }

            if (cmp > 0 || cmp == 0 && inclusive)
            {
                if (keyPredicate == null || keyPredicate(walker.Current.Key))
                {
                    yield return walker.Current;
                }
            }

            while (walker.MoveNext())
            {
                if (keyPredicate == null || keyPredicate(walker.Current.Key))
                {
                    yield return walker.Current;
                }
            }
        }
    }

    /// <summary>
    /// Starts at the largest key and walks backward until a key falls below the limit, or equals it
    /// with inclusive off.
    /// </summary>
    private IEnumerable<RBNodeBase<T>> TailDescending(T limit, bool inclusive, Func<T, bool> keyPredicate)
    {
        if (Root2 == null)
        {
            yield break;
        }

        using (var walker = new TreeWalker<T>(Root2))
        {
            walker.MoveToMax();
            do
            {
                int cmp = Comparer.Compare(walker.Current.Key, limit);
                if (cmp < 0 || cmp == 0 && !inclusive)
                {
                    break;
                }
                if (keyPredicate == null || keyPredicate(walker.Current.Key))
                {
                    yield return walker.Current;
                }
            }
            while (walker.MovePrevious());
        }
    }

    /// <summary>
    /// Same as NodesInOrder(Order.Unordered), a pre-order walk.
    /// </summary>
    public IEnumerable<RBNodeBase<T>> Nodes()
    {
        return NodesInOrder(Order.Unordered);
    }

    /// <summary>
    /// Maps the order to a NodeTraversal walk over this tree through IRootHolder: pre-order,
    /// in-order or reverse in-order; unknown values throw.
    /// </summary>
    public IEnumerable<RBNodeBase<T>> NodesInOrder(Order order)
    {
        switch (order)
        {
            case Order.Unordered:
                return NodeTraversal<T>.PreOrder(this);
            case Order.Ascending:
                return NodeTraversal<T>.InOrder(this);
            case Order.Descending:
                return NodeTraversal<T>.ReverseOrder(this);
            default:
                throw new ArgumentOutOfRangeException("order");
        }
    }

    /// <summary>
    /// An empty tree gives an empty string; otherwise the root prints itself through a
    /// TreeTextWriter over a StringWriter, and the text is read only after the tree writer's using
    /// block has ended.
    /// </summary>
    public override string ToString()
    {
        if (Root2 == null)
        {
            return string.Empty;
        }
        var writer = new StringWriter();
        using (var treeWriter = new TreeTextWriter(writer))
        {
            Root2.Print(treeWriter, null);
        }
        return writer.ToString();
    }

    /// <summary>
    /// Pairs nodes of this tree with nodes of inner that have equal keys, in ascending or
    /// descending key order; keys of both trees are compared with this tree's comparer.
    /// </summary>
    public IEnumerable<NodePair> InnerJoin(RedBlackTree2<T> inner, bool ascending)
    {
        if (!ascending)
        {
            return InnerJoinDescending(inner);
        }
        return InnerJoinAscending(inner);
    }

    /// <summary>
    /// Moves two cursors forward together: on a mismatch, the cursor with the smaller key is
    /// advanced toward the other's key through AdvanceTo, and a false result ends the join. Matches
    /// with a null key are not reported.
    /// </summary>
    private IEnumerable<NodePair> InnerJoinAscending(RedBlackTree2<T> inner)
    {
        if (Root2 == null || inner.Root2 == null)
        {
            yield break;
        }

        using (var outerCursor = GetCursor())
        using (var innerCursor = inner.GetCursor())
        {
            outerCursor.MoveToMin();
            // Stepping left while the inner key is above the outer minimum brings the inner cursor
            // near that minimum; when the inner root is already below it, AdvanceTo in the loop
            // does the rest.
            while (Comparer.Compare(outerCursor.Current.Key, innerCursor.Current.Key) < 0)
            {
                if (!innerCursor.GoLeft())
                {
                    break;
                }
            }

            while (true)
            {
                int cmp = CompareCurrentKeys(outerCursor, innerCursor);
                if (cmp > 0)
                {
                    if (!innerCursor.AdvanceTo(outerCursor.Current.Key))
                    {
                        yield break;
                    }
                    continue;
                }
                if (cmp < 0)
                {
                    if (!outerCursor.AdvanceTo(innerCursor.Current.Key))
                    {
                        yield break;
                    }
                    continue;
                }

                if (outerCursor.Current.Key != null)
                {
                    yield return new NodePair
                    {
                        Left = outerCursor.Current,
                        Right = innerCursor.Current
                    };
                }

                // After a match the outer cursor takes one step and the inner one is advanced to
                // the new outer key; failure of either ends the join.
                if (!outerCursor.MoveNext() || !innerCursor.AdvanceTo(outerCursor.Current.Key))
                {
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Mirror walk toward smaller keys: the outer cursor starts at its maximum, the inner steps
    /// right while below it, and RetreatTo moves whichever cursor has the larger key back toward
    /// the other; a false result from MovePrevious or RetreatTo ends the join.
    /// </summary>
    private IEnumerable<NodePair> InnerJoinDescending(RedBlackTree2<T> inner)
    {
        if (Root2 == null || inner.Root2 == null)
        {
            yield break;
        }

        using (var outerCursor = GetCursor())
        using (var innerCursor = inner.GetCursor())
        {
            outerCursor.MoveToMax();
            while (Comparer.Compare(outerCursor.Current.Key, innerCursor.Current.Key) > 0)
            {
                if (!innerCursor.GoRight())
                {
                    break;
                }
            }

            while (true)
            {
                int cmp = CompareCurrentKeys(outerCursor, innerCursor);
                if (cmp > 0)
                {
                    if (!outerCursor.RetreatTo(innerCursor.Current.Key))
                    {
                        yield break;
                    }
                    continue;
                }
                if (cmp < 0)
                {
                    if (!innerCursor.RetreatTo(outerCursor.Current.Key))
                    {
                        yield break;
                    }
                    continue;
                }

                if (outerCursor.Current.Key != null)
                {
                    yield return new NodePair
                    {
                        Left = outerCursor.Current,
                        Right = innerCursor.Current
                    };
                }

                if (!outerCursor.MovePrevious() || !innerCursor.RetreatTo(outerCursor.Current.Key))
                {
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Every node of this tree appears once, in the requested order, with Right set to the inner
    /// node of equal key when there is one; inner nodes without a partner are not produced, and an
    /// empty outer tree yields nothing.
    /// </summary>
    public IEnumerable<NodePair> LeftOuterJoin(RedBlackTree2<T> inner, bool ascending)
    {
        if (!ascending)
        {
            return LeftOuterJoinDescending(inner);
        }
        return LeftOuterJoinAscending(inner);
    }

    /// <summary>
    /// An outer key below the inner key goes out alone; a match goes out as a pair, with Right
    /// empty for a null key. After a match, or when the inner key is behind the outer one, the
    /// inner cursor is advanced to the current outer key. When that advance fails, the outer node
    /// in hand has not been reported, so the drain loop starts with it.
    /// </summary>
    private IEnumerable<NodePair> LeftOuterJoinAscending(RedBlackTree2<T> inner)
    {
        if (Root2 == null)
        {
            yield break;
        }

        if (inner.Root2 == null)
        {
            foreach (var node in NodesInOrder(Order.Ascending))
            {
                yield return new NodePair
                {
                    Left = node
                };
            }
            yield break;
        }

        using (var outerCursor = GetCursor())
        using (var innerCursor = inner.GetCursor())
        {
            outerCursor.MoveToMin();
            while (Comparer.Compare(outerCursor.Current.Key, innerCursor.Current.Key) < 0)
            {
                if (!innerCursor.GoLeft())
                {
                    break;
                }
            }

            while (true)
            {
                int cmp = CompareCurrentKeys(outerCursor, innerCursor);
                if (cmp < 0)
                {
                    yield return new NodePair
                    {
                        Left = outerCursor.Current
                    };
                    if (!outerCursor.MoveNext())
                    {
                        yield break;
                    }
                    continue;
                }

                if (cmp == 0)
                {
                    yield return new NodePair
                    {
                        Left = outerCursor.Current,
                        Right = outerCursor.Current.Key != null ? innerCursor.Current : null
                    };
                    if (!outerCursor.MoveNext())
                    {
                        yield break;
                    }
                }

                if (!innerCursor.AdvanceTo(outerCursor.Current.Key))
                {
                    break;
                }
            }

            do
            {
                yield return new NodePair
                {
                    Left = outerCursor.Current
                };
            }
            while (outerCursor.MoveNext());
        }
    }

    /// <summary>
    /// Descending mirror: starts from the outer maximum, sends an outer key above the inner one out
    /// alone, and moves with MovePrevious and RetreatTo; the final drain also begins with the outer
    /// node not yet reported.
    /// </summary>
    private IEnumerable<NodePair> LeftOuterJoinDescending(RedBlackTree2<T> inner)
    {
        if (Root2 == null)
        {
            yield break;
        }

        if (inner.Root2 == null)
        {
            foreach (var node in NodesInOrder(Order.Descending))
            {
                yield return new NodePair
                {
                    Left = node
                };
            }
            yield break;
        }

        using (var outerCursor = GetCursor())
        using (var innerCursor = inner.GetCursor())
        {
            outerCursor.MoveToMax();
            while (Comparer.Compare(outerCursor.Current.Key, innerCursor.Current.Key) > 0)
            {
                if (!innerCursor.GoRight())
                {
                    break;
                }
            }

            while (true)
            {
                int cmp = CompareCurrentKeys(outerCursor, innerCursor);
                if (cmp > 0)
                {
                    yield return new NodePair
                    {
                        Left = outerCursor.Current
                    };
                    if (!outerCursor.MovePrevious())
                    {
                        yield break;
                    }
                    continue;
                }

                if (cmp == 0)
                {
                    yield return new NodePair
                    {
                        Left = outerCursor.Current,
                        Right = outerCursor.Current.Key != null ? innerCursor.Current : null
                    };
                    if (!outerCursor.MovePrevious())
                    {
                        yield break;
                    }
                }

                if (!innerCursor.RetreatTo(outerCursor.Current.Key))
                {
                    break;
                }
            }

            do
            {
                yield return new NodePair
                {
                    Left = outerCursor.Current
                };
            }
            while (outerCursor.MovePrevious());
        }
    }

    /// <summary>
    /// Creates a walker on the current root with this tree's comparer, which the tree-to-tree joins
    /// rely on for AdvanceTo and RetreatTo; the scans build walkers without a comparer and compare
    /// keys themselves.
    /// </summary>
    public TreeWalker<T> GetCursor()
    {
        return new TreeWalker<T>(Root2, Comparer);
    }

    /// <summary>
    /// Shared part of the Between results: keeps the tree and the query arguments and decides at
    /// each GetEnumerator call whether the range is empty, a single key, or a real range handed to
    /// the subclass walk, so each enumeration sees the tree as it is then.
    /// </summary>
    private abstract class RangeEnumerableBase : IEnumerable<RBNodeBase<T>>
    {
        protected readonly RedBlackTree2<T> Tree;
        protected readonly T LowerBound;
        protected readonly bool LowerInclusive;
        protected readonly T UpperBound;
        protected readonly bool UpperInclusive;
        protected readonly Func<T, bool> Predicate;

        /// <summary>
        /// One shared empty enumerator serves every empty result.
        /// </summary>
        private static readonly IEnumerator<RBNodeBase<T>> Empty = EmptyEnumerator<RBNodeBase<T>>.Instance;

        /// <summary>
        /// Called only for a non-empty tree when the lower bound compares strictly below the upper
        /// bound.
        /// </summary>
        protected abstract IEnumerator<RBNodeBase<T>> CreateEnumerator();

        protected RangeEnumerableBase(RedBlackTree2<T> tree, T lowerBound, bool lowerInclusive, T upperBound, bool upperInclusive, Func<T, bool> predicate)
        {
            Tree = tree;
            Predicate = predicate;
            LowerBound = lowerBound;
            UpperBound = upperBound;
            LowerInclusive = lowerInclusive;
            UpperInclusive = upperInclusive;
        }

        public IEnumerator<RBNodeBase<T>> GetEnumerator()
        {
            if (Tree.Root2 == null)
            {
                return Empty;
            }
            // Bounds in the wrong order give an empty range; equal bounds name one key, present
            // only if both ends are inclusive, the key is in the tree and the predicate keeps it.
            int cmp = Tree.Comparer.Compare(LowerBound, UpperBound);
            if (cmp > 0)
            {
                return Empty;
            }
            if (cmp < 0)
            {
                return CreateEnumerator();
            }
            if (!LowerInclusive || !UpperInclusive)
            {
                return Empty;
            }
            RBNodeBase<T> node = Tree.FindNode(LowerBound);
            if (node == null || (Predicate != null && !Predicate(node.Key)))
            {
                return Empty;
            }
            return new SingleItemEnumerator<RBNodeBase<T>>(node);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    private class UnorderedRangeEnumerable : RangeEnumerableBase
    {
        public UnorderedRangeEnumerable(RedBlackTree2<T> tree, T lowerBound, bool lowerInclusive, T upperBound, bool upperInclusive, Func<T, bool> predicate)
            : base(tree, lowerBound, lowerInclusive, upperBound, upperInclusive, predicate)
        {
        }

        /// <summary>
        /// Two-stack walk. The pending stack places nodes against the lower bound; once a node
        /// above it is found, its right subtree holds only keys above the lower bound, so that
        /// subtree is walked with the aboveLower stack, checking only the upper bound. There, a
        /// node below the upper bound has a left subtree wholly inside the range, listed without
        /// comparisons. aboveLower is created on first need and drained fully before pending
        /// continues.
        /// </summary>
        protected override IEnumerator<RBNodeBase<T>> CreateEnumerator()
        {
            var pending = new Stack<RBNodeBase<T>>();
            Stack<RBNodeBase<T>> aboveLower = null;
            pending.Push(Tree.Root2);
            // Compare(key, UpperBound) < upperLimit means below the bound when exclusive (limit 0)
            // and at or below it when inclusive (limit 1), since comparer results are integers.
            int upperLimit = UpperInclusive ? 1 : 0;

            while (pending.Count > 0)
            {
                var node = pending.Pop();
                int cmp = Tree.Comparer.Compare(node.Key, LowerBound);
                // A node above the lower bound is still checked against the upper bound; its left
                // child may hold keys above the lower bound too, so it goes back on pending.
                if (cmp > 0)
                {
                    if (Tree.Comparer.Compare(node.Key, UpperBound) < upperLimit && (Predicate == null || Predicate(node.Key)))
                    {
                        yield return node;
                    }
                    if (node.Left != null)
                    {
                        pending.Push(node.Left);
                    }
                    if (node.Right == null)
                    {
                        continue;
                    }

                    if (aboveLower == null)
                    {
                        aboveLower = new Stack<RBNodeBase<T>>();
                    }
                    aboveLower.Push(node.Right);

                    while (aboveLower.Count > 0)
                    {
                        var current = aboveLower.Pop();
                        cmp = Tree.Comparer.Compare(current.Key, UpperBound);
                        if (cmp < 0)
                        {
                            if (Predicate == null || Predicate(current.Key))
                            {
                                yield return current;
                            }
                            if (current.Left != null)
                            {
                                // A leaf left child is reported directly instead of starting a
                                // Nodes() enumeration for a single node.
                                if (current.Left.Left == null && current.Left.Right == null)
                                {
                                    if (Predicate == null || Predicate(current.Left.Key))
                                    {
                                        yield return current.Left;
                                    }
                                }
                                else
                                {
                                    foreach (var child in current.Left.Nodes())
                                    {
                                        if (Predicate == null || Predicate(child.Key))
                                        {
                                            yield return child;
                                        }
                                    }
                                }
                            }
                            if (current.Right != null)
                            {
                                aboveLower.Push(current.Right);
                            }
                        }
                        else
                        {
                            // At or above the upper bound only an equal key with UpperInclusive is
                            // reported, and only the left child can hold smaller keys.
                            if (cmp == 0 && UpperInclusive && (Predicate == null || Predicate(current.Key)))
                            {
                                yield return current;
                            }
                            if (current.Left != null)
                            {
                                aboveLower.Push(current.Left);
                            }
                        }
                    }
                }
                else
                {
                    // At or below the lower bound, an equal key is reported when LowerInclusive,
                    // with no upper check needed because the lower bound is already below the
                    // upper one; only the right child can hold larger keys.
                    if (cmp == 0 && LowerInclusive && (Predicate == null || Predicate(node.Key)))
                    {
                        yield return node;
                    }
                    if (node.Right != null)
                    {
                        pending.Push(node.Right);
                    }
                }
            }
        }
    }

    private class AscendingRangeEnumerable : RangeEnumerableBase
    {
        public AscendingRangeEnumerable(RedBlackTree2<T> tree, T lowerBound, bool lowerInclusive, T upperBound, bool upperInclusive, Func<T, bool> predicate)
            : base(tree, lowerBound, lowerInclusive, upperBound, upperInclusive, predicate)
        {
        }

        /// <summary>
        /// Searches for the lower bound, stopping at an equal key or a missing child, then walks
        /// forward until the upper bound is passed. For {10,20,30} rooted at 20 and the range from
        /// 15 inclusive to 30 exclusive: the search ends on 10, MoveNext reaches 20, 20 is yielded,
        /// and 30 stops the walk.
        /// </summary>
        protected override IEnumerator<RBNodeBase<T>> CreateEnumerator()
        {
            using (var walker = new TreeWalker<T>(Tree.Root2))
            {
                int cmp;
                while (true)
                {
                    cmp = Tree.Comparer.Compare(walker.Current.Key, LowerBound);
                    if (cmp < 0)
                    {
                        if (!walker.GoRight())
                        {
                            break;
                        }
                    }
                    else if (cmp == 0 || !walker.GoLeft())
                    {
                        break;
                    }
                }

                // A landing node below the bound is the largest such key and an excluded equal key
                // is out too, so one step forward reaches the first key in range; no successor
                // means the range is empty.
                if (cmp < 0 || cmp == 0 && !LowerInclusive)
                {
                    if (!walker.MoveNext())
                    {
                        yield break;
                    }
                }

                do
                {
                    cmp = Tree.Comparer.Compare(walker.Current.Key, UpperBound);
                    if (cmp > 0 || cmp == 0 && !UpperInclusive)
                    {
                        break;
                    }
                    if (Predicate == null || Predicate(walker.Current.Key))
                    {
                        yield return walker.Current;
                    }
                }
                while (walker.MoveNext());
            }
        }
    }

    private class DescendingRangeEnumerable : RangeEnumerableBase
    {
        public DescendingRangeEnumerable(RedBlackTree2<T> tree, T lowerBound, bool lowerInclusive, T upperBound, bool upperInclusive, Func<T, bool> predicate)
            : base(tree, lowerBound, lowerInclusive, upperBound, upperInclusive, predicate)
        {
        }

        /// <summary>
        /// Mirror of the ascending walk: search for the upper bound, one step back when the landing
        /// node is above it or an excluded equal key, then a backward walk until the lower bound is
        /// passed.
        /// </summary>
        protected override IEnumerator<RBNodeBase<T>> CreateEnumerator()
        {
            using (var walker = new TreeWalker<T>(Tree.Root2))
            {
                int cmp;
                while (true)
                {
                    cmp = Tree.Comparer.Compare(walker.Current.Key, UpperBound);
                    if (cmp < 0)
                    {
                        if (!walker.GoRight())
                        {
                            break;
                        }
                    }
                    else if (cmp == 0 || !walker.GoLeft())
                    {
                        break;
                    }
                }

                if (cmp > 0 || cmp == 0 && !UpperInclusive)
                {
                    if (!walker.MovePrevious())
                    {
                        yield break;
                    }
                }

                do
                {
                    cmp = Tree.Comparer.Compare(walker.Current.Key, LowerBound);
                    if (cmp < 0 || cmp == 0 && !LowerInclusive)
                    {
                        break;
                    }
                    if (Predicate == null || Predicate(walker.Current.Key))
                    {
                        yield return walker.Current;
                    }
                }
                while (walker.MovePrevious());
            }
        }
    }

    /// <summary>
    /// One result of Intersect, Union or the tree-to-tree joins: Left is the node from this tree,
    /// Right the node of equal key from the other tree, or null when there is none.
    /// </summary>
    public struct NodePair
    {
        public RBNodeBase<T> Left;
        public RBNodeBase<T> Right;

        /// <summary>
        /// Equal when both fields are equal under object.Equals, so nodes compare as their own
        /// Equals defines.
        /// </summary>
        public bool IsEqualTo(NodePair other)
        {
            return object.Equals(other.Left, Left) && object.Equals(other.Right, Right);
        }

        public override bool Equals(object obj)
        {
            // Only a boxed NodePair can be equal; any other type, and null, gives false.
            if (obj == null || obj.GetType() != typeof(NodePair))
            {
                return false;
            }
            return IsEqualTo((NodePair)obj);
        }

        public override int GetHashCode()
        {
            // Combines both node hashes, with a missing node counting as 0; multiplying the first
            // by 397 makes (A, B) and (B, A) usually hash differently.
            return ((Left != null ? Left.GetHashCode() : 0) * 397) ^ (Right != null ? Right.GetHashCode() : 0);
        }
    }

    /// <summary>
    /// One result of the projected joins: Value is the source item and Node the tree node with an
    /// equal key, or null when the item has no match.
    /// </summary>
    public struct KeyedNode<TValue>
    {
        public RBNodeBase<T> Node;
        public TValue Value;

        public bool IsEqualTo(KeyedNode<TValue> other)
        {
            return object.Equals(other.Node, Node) && object.Equals(other.Value, Value);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(KeyedNode<TValue>))
            {
                return false;
            }
            return IsEqualTo((KeyedNode<TValue>)obj);
        }

        public override int GetHashCode()
        {
            // Same mixing as NodePair, with a null Value hashing to 0.
            return ((Node != null ? Node.GetHashCode() : 0) * 397) ^ (Value == null ? 0 : Value.GetHashCode());
        }
    }

    public struct NodeWithItems<TItem>
    {
        public RBNodeBase<T> Node;
        public IEnumerable<TItem> Items;
    }
}
